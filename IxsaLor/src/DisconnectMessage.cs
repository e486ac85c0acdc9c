/*
 * Encodes and decodes the disconnect message as one flags byte holding the reset and storage-mode
 * booleans. Encode writes the byte built by the Flags getter. Decode reads one byte back through
 * the Flags setter, which spreads its bits over the two properties and always reports no problem.
 */
using System.Collections.Generic;

using FrameworkExtensions;


namespace IxsaLor
  {
  // DISCONNECT - 1B
  // -------------
  // flags
  // 
  // r = reset side
  // s = storage mode on connect
  // ------ 

  class DisconnectMessage : Message
    {
    public override MessageType MessageType => MessageType.Disconnect;

    public override int MinimumCodedLength => 1;

    public override int MaximumCodedLength => MinimumCodedLength;

    public bool AndReset { get; set; }

    public bool AndStorageMode { get; set; }

    /// <summary>
    /// Both directions list AndReset first and AndStorageMode second, so a bit written for one
    /// property is read back into the same property.
    /// </summary>
    byte Flags
      {
      get
        {
        return (byte)PrimitiveExtensions.BoolsToFlags ( AndReset, AndStorageMode );
        }

      set
        {
        ((int)value).FlagsToBools (
          b => AndReset = b,
          b => AndStorageMode = b
          );
        }
      }

    public override IList<byte> Encode ( MessageCodec codec )
      {
      var stream = codec.CreateByteStream();

      stream.WriteByte ( Flags );

      return stream.ToArray();
      }

    public override IProblem Decode ( IList<byte> buffer, MessageCodec codec )
      {
      var stream = codec.CreateByteStream ( buffer );

      Flags = stream.ReadByte();

      return null;
      }
    }
  }
