/*
 * Asks the device to start a firmware update for the image chosen by ImageIndex, encoded as a
 * single byte.
 */
using System.Collections.Generic;
using System.Linq;
using FrameworkExtensions;

namespace IxsaLor
{
  class FirmwareUpdateStartMessage : Message
  {
    public override MessageType MessageType { get { return MessageType.FirmwareUpdateStart; } }
    /// <summary>
    /// The single-byte payload makes the minimum and maximum length both 1, and ImageIndex is sent
    /// as is without a range check.
    /// </summary>
    public override int MinimumCodedLength { get { return 1; } }
    public override int MaximumCodedLength { get { return MinimumCodedLength; } }
    public byte ImageIndex { get; set; }

    public override IList<byte> Encode(MessageCodec codec)
    {
      var buffer = codec.CreateByteStream();
      buffer.WriteByte(ImageIndex);
      return buffer.ToArray();
    }

    public override IProblem Decode(IList<byte> buffer, MessageCodec codec)
    {
      var stream = codec.CreateByteStream(buffer);
      ImageIndex = stream.ReadByte();
      return null;
    }
  }
}
