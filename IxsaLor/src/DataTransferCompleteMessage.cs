/*
 * Ends a data transfer and carries a free-form byte payload. BufferInfo exposes the inherited
 * buffer directly, and the payload may be empty or as long as the codec maximum.
 */
using System.Collections.Generic;

namespace IxsaLor
{
  class DataTransferCompleteMessage : BufferMessage
  {
    public override MessageType MessageType { get { return MessageType.DataTransferComplete; } }
    public override int MinimumCodedLength { get { return 0; } }
    public override int MaximumCodedLength { get { return MaximumCodedMessageLength; } }

    public IList<byte> BufferInfo
    {
      get { return buffer; }
      set { buffer = value; }
    }
  }
}
