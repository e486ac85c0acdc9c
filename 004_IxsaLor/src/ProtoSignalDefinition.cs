namespace IxsaLor
  {
  /// <summary>
  /// A signal definition fixed to the Hermes prototype coding.
  /// </summary>
  public class ProtoSignalDefinition : SignalDefinition
    {
    public ProtoSignalDefinition() : base(MessageProtocolCode.HermesPrototype)
      {
      }

    }
  }
