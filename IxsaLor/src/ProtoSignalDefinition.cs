namespace IxsaLor
  {
  /// <summary>
  /// A signal definition fixed to the Hermes prototype coding.
  /// </summary>
  public class ProtoSignalDefinition : SignalDefinition
    {
    /// <summary>
    /// Two string terminators, id, units, decimals, the 16-bit limits, scales and offsets, and
    /// flags; the longest adds a 50-char name and a 100-char description.
    /// </summary>
    public const int MinimumCodedLength = 18;
    public const int MaximumCodedLength = MinimumCodedLength + 50 + 100;

    public ProtoSignalDefinition() : base(MessageProtocolCode.HermesPrototype)
      {
      }

    }
  }
