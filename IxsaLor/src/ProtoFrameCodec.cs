/*
 * Decodes frames made of a two-byte header, a block, and one XOR checksum byte computed over the
 * header and the block. Unlike the sequenced codec, it tracks no sequence and does not fold the
 * length into the checksum. Decode optionally unescapes, checks the minimum length, copies out the
 * block and compares checksums, reporting any failure through Problems and returning null. Encode
 * does not build frames: it reports a problem and then throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using FrameworkExtensions;

namespace IxsaLor
{
    public class ProtoFrameCodec : IFrameCodec, IProblemSource
    {
        public event Action<IProblem> Problems;
        
        private static readonly int HeaderLength = sizeof(short);
        private static readonly int FooterLength = sizeof(byte);
        private static readonly int EmptyFrameLength = HeaderLength + FooterLength;

        public IList<byte> Encode(IList<byte> block, bool enscape, bool delimit)
        {
            // The problem is raised before the exception, so listeners on Problems hear about the
            // call even if the caller catches the exception.
            Problems.Fire(new Problem() { Message = "Encoding not supported" });
            throw new NotSupportedException("Encoding not supported");
        }

        public IList<byte> Decode(IList<byte> buffer, bool unscape)
        {
            IList<byte> frame;
            
            if (unscape)
            {
                frame = buffer.Unscape(Escape, Mask);
            }
            else
            {
                frame = buffer;
            }
            
            // The minimum is three bytes: the two header bytes plus the checksum, with an empty
            // block.
            if (frame.Count < EmptyFrameLength)
            {
                Problems.Fire(new BadFrameProblem() { Message = "Frame length too short" } );
                return null;
            }
                    
            // The block is every byte between the header and the final checksum byte.
            var block = new byte[frame.Count - EmptyFrameLength];

            byte low = frame[0];
            byte high = frame[1];
            
            low.ShiftIn(high);
            
            // The checksum starts from both header bytes XORed together; for example, header 01 02
            // and block 04 give 01^02^04 = 07, so the frame 01 02 04 07 passes.
            byte checksum = (byte)(low ^ high);
            byte b;
            
            for (int i = 0; i < block.Length; i++)
            {
                b = frame[i + HeaderLength];
                checksum ^= b;
                block[i] = b;
            }

            if (checksum == frame[frame.Count - 1])
            {
                return block;
            }
            else
            {
                Problems.Fire(new BadFrameProblem()
                {
                    Message = "Bad checksum",
                    DiagnosticBytes = buffer
                });
                return null;
            }
        }

        public byte Delimiter { get { return 0x7e; } }
        public byte Escape { get { return 0x7d; } }
        public byte Mask { get { return 0x20; } }
    }
}
