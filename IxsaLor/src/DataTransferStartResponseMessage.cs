/*
 * Answers a transfer start request with the transfer id and a signed length, where -1 means the
 * sender is not ready. One id byte plus four length bytes give the fixed 5-byte size.
 */
using System.Collections.Generic;
using System.Linq;
using FrameworkExtensions;

namespace IxsaLor
{
  class DataTransferStartResponseMessage : Message
  {
    public override MessageType MessageType { get { return MessageType.DataTransferStartResponse; } }
    public override bool IsResponse { get { return true; } }
    public override int MinimumCodedLength { get { return 5; } }
    public override int MaximumCodedLength { get { return MinimumCodedLength; } }

    private static readonly int NotReadyLength = -1;
    public byte TransferId { get; set; }
    public int Length { get; set; }
    /// <summary>
    /// Setting this to false does nothing; only assigning a new Length clears the not-ready state.
    /// </summary>
    public bool IsNotReadyToTransfer { get { return Length == NotReadyLength; } set { if (value) Length = NotReadyLength; } }


    public override IList<byte> Encode(MessageCodec codec)
    {
      var buffer = codec.CreateByteStream();
      buffer.WriteByte(TransferId);
      buffer.WriteInt(Length);
      return buffer.ToArray();
    }

    public override IProblem Decode(IList<byte> buffer, MessageCodec codec)
    {
      var stream = codec.CreateByteStream(buffer);
      TransferId = stream.ReadByte();
      // The unsigned value 0xFFFFFFFF casts to -1, which IsNotReadyToTransfer then reports as not
      // ready.
      Length = (int)stream.ReadUInt();
      return null;
    }
  }
}
