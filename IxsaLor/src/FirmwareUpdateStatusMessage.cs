/*
 * Reports firmware update progress as two bytes, first the state code and then a progress byte;
 * Encode and Decode use this same order.
 */
using System.Collections.Generic;
using System.Linq;
using FrameworkExtensions;

namespace IxsaLor
{
  class FirmwareUpdateStatusMessage : Message
  {
    public override MessageType MessageType { get { return MessageType.FirmwareUpdateStatus; } }
    public override int MinimumCodedLength { get { return 2; } }
    public override int MaximumCodedLength { get { return MinimumCodedLength; } }

    /// <summary>
    /// The stored byte is cast without a check, so a byte with no matching member yields an
    /// undefined FirmwareStateCode value instead of an error.
    /// </summary>
    public FirmwareStateCode State { get { return (FirmwareStateCode)CurrentState; } set { CurrentState = (byte)value; } }
    private byte CurrentState { get; set; }
    /// <summary>
    /// Carried as a raw byte from 0 to 255 with no range check.
    /// </summary>
    public byte Progress { get; set; }

    public override IList<byte> Encode(MessageCodec codec)
    {
      var buffer = codec.CreateByteStream();
      buffer.WriteByte(CurrentState);
      buffer.WriteByte(Progress);
      return buffer.ToArray();
    }

    public override IProblem Decode(IList<byte> buffer, MessageCodec codec)
    {
      var stream = codec.CreateByteStream(buffer);
      CurrentState = stream.ReadByte();
      Progress = stream.ReadByte();
      return null;
    }
  }
}
