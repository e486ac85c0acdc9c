/*
 * Requests the start of a data transfer and writes its fields in a fixed order: transfer id,
 * buffer id, a flags byte, start, count and pitch, then an optional check value. Decode reads the
 * same order, so the two methods must change together.
 */
using System.Collections.Generic;
using FrameworkExtensions;

namespace IxsaLor
{
  class DataTransferStartRequestMessage : Message
  {
    public override MessageType MessageType { get { return MessageType.DataTransferStartRequest; } }
    public override MessageType ResponseType { get { return MessageType.DataTransferStartResponse; } }
    public byte TransferId { get; set; }
    private byte BufferId { get; set; }
    public uint Start { get; set; }
    public uint Count { get; set; }
    public ushort Pitch { get; set; }
    public uint Check { get; set; }
    public DataTransferBufferCode TransferBuffer
    {
      get { return (DataTransferBufferCode)BufferId; }
      set { BufferId = (byte)value; }
    }
    public bool IsUpload { get; set; }
    public bool IsDownload { get { return !IsUpload; } }
    public bool IsMetered { get; set; }
    public bool HasFletcher16 { get; set; }

    /// <summary>
    /// BoolsToFlags packs IsUpload, IsMetered and HasFletcher16 into one byte, and the setter
    /// unpacks them in the same order. Reordering either list changes what the byte means on the
    /// wire.
    /// </summary>
    private byte Flags
    {
      get { return (byte)new[] { IsUpload, IsMetered, HasFletcher16 }.BoolsToFlags(); }
      set { ((int)value).FlagsToBools(b => IsUpload = b, b => IsMetered = b, b => HasFletcher16 = b); }
    }

    /// <summary>
    /// The three single bytes for ids and flags, 4 + 4 for Start and Count and 2 for Pitch add up
    /// to 13.
    /// </summary>
    public override int MinimumCodedLength { get { return 13; } }
    public override int MaximumCodedLength { get { return MinimumCodedLength + 4; } }

    public override IList<byte> Encode(MessageCodec codec)
    {
      var buffer = codec.CreateByteStream();
      buffer.WriteByte(TransferId);
      buffer.WriteByte(BufferId);
      buffer.WriteByte(Flags);
      buffer.WriteUInt(Start);
      buffer.WriteUInt(Count);
      buffer.WriteUShort(Pitch);
      if (HasFletcher16) buffer.WriteUShort(Check);
      return buffer.ToArray();
    }

    public override IProblem Decode(IList<byte> buffer, MessageCodec codec)
    {
      var stream = codec.CreateByteStream(buffer);
      TransferId = stream.ReadByte();
      BufferId = stream.ReadByte();
      Flags = stream.ReadByte();
      Start = stream.ReadUInt();
      Count = stream.ReadUInt();
      Pitch = stream.ReadUShort();
      // Flags are decoded first, so HasFletcher16 is already set here and decides whether the
      // trailing check value is read.
      if (HasFletcher16) Check = stream.ReadUShort();
      return null;
    }
  }
}
