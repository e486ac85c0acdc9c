/*
 * Base for messages with no payload: encoding yields zero bytes, and decoding ignores its input
 * and reports no problem.
 */
using System.Collections.Generic;
using FrameworkExtensions;

namespace IxsaLor
{
  abstract class EmptyMessage : Message
  {
    public override int MinimumCodedLength { get { return 0; } }
    public override int MaximumCodedLength { get { return 0; } }

    public override IList<byte> Encode(MessageCodec codec)
    {
      return new byte[0];
    }

    public override IProblem Decode(IList<byte> buffer, MessageCodec codec)
    {
      return null;
    }
  }
}
