/*
 * Carries one raw piece of a data transfer as a BufferMessage payload of any length from zero up
 * to the codec maximum, marked as high-frequency traffic.
 */
using System.Collections.Generic;

namespace IxsaLor
{
  class DataTransferChunkMessage : BufferMessage
  {
    public override MessageType MessageType { get { return MessageType.DataTransferChunk; } }
    public override bool IsHighFrequency { get { return true; } }
    public override int MinimumCodedLength { get { return 0; } }
    public override int MaximumCodedLength { get { return MaximumCodedMessageLength; } }

    public IList<byte> Chunk
    {
      get { return buffer; }
      set { buffer = value; }
    }
  }
}
