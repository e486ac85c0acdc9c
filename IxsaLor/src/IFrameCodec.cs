/*
 * Converts between byte blocks and framed byte streams, with escaping and delimiting chosen per
 * call, and exposes the delimiter, escape and mask bytes.
 */
using FrameworkExtensions;
using System;
using System.Collections.Generic;

namespace IxsaLor
{
    public interface IFrameCodec : IProblemSource
    {
        IList<Byte> Encode(IList<Byte> block, Boolean enscape, Boolean delimit);

        IList<Byte> Decode(IList<Byte> stream, Boolean unscape);

        Byte Delimiter { get; }

        Byte Escape { get; }

        Byte Mask { get; }
    }
}
