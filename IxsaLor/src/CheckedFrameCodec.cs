/*
 * Protects each block with a 16-bit SpinHash checksum for a byte-stream link, and can also escape
 * and delimit the result. Encode copies the block, appends the checksum low byte first, escapes it
 * if asked, and then adds delimiters. Decode reverses this: it unescapes if asked, splits off the
 * last two bytes, recomputes the hash and returns the block only when they match. Any rejected
 * frame is reported through the Problems event and Decode returns null. The isFirst flag is the
 * only state, and only Encode reads or changes it.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using FrameworkExtensions;

namespace IxsaLor
{
    public class CheckedFrameCodec : IFrameCodec, IProblemSource
    {
        public event Action<IProblem> Problems;
        
        /// <summary>
        /// Cleared by the first delimited Encode, so only the first delimited frame from an
        /// instance gets a leading delimiter; later frames rely on the trailing delimiter of the
        /// frame before them.
        /// </summary>
        private bool isFirst = true;
        
        public IList<byte> Encode(IList<byte> block, bool enscape, bool delimit)
        {
            if (block == null)
            {
                throw new ArgumentNullException("block");
            }
            
            // The block is copied into a new list, so appending checksum bytes and escaping never
            // alter the caller's list.
            List<byte> buffer = new List<byte>();

            foreach (byte b in block)
            {
                buffer.Add(b);
            }
            
            // The hash covers only the block bytes and is appended low byte first, so a checksum
            // of 0x1234 is written as 34 12.
            ushort checksum = (ushort)ChecksumExtensions.SpinHash(buffer, sizeof(ushort) * 8);
            byte low = (byte)checksum;
            byte high = (byte)(checksum >> 8);
            buffer.Add(low);
            buffer.Add(high);
            
            // Escaping runs after the checksum is appended, so checksum bytes that equal Delimiter
            // or Escape are escaped too, while delimiters added below stay unescaped.
            if (enscape)
            {
                buffer = buffer.Enscape(Delimiter, Escape, Mask);
            }
            
            if (delimit)
            {
                if (isFirst)
                {
                    buffer.Insert(0, Delimiter);
                    isFirst = false;
                }
                
                buffer.Add(Delimiter);
            }

            return buffer;
        }

        public IList<byte> Decode(IList<byte> frame, bool unscape)
        {
            if (frame == null)
            {
                throw new ArgumentNullException("frame");
            }

            List<byte> buffer;
            
            if (unscape)
            {
                buffer = frame.Unscape(Escape, Mask);
            }
            else
            {
                buffer = frame.ToList();
            }

            int length = buffer.Count;
            
            // Fewer than two bytes cannot hold the checksum; exactly two bytes means a checksum
            // with no block, accepted only as 00 00 and returned as an empty array.
            switch (buffer.Count)
            {
                case 0:
                case 1:
                    Problems.Fire(new BadFrameProblem()
                    {
                        Message = "Invalid frame length",
                        DiagnosticBytes = buffer
                    });
                    return null;
                    
                case 2:
                    if (buffer[0] == 0x00 && buffer[1] == 0x00) 
                    {
                        return new byte[0];
                    }
                    else
                    {
                        Problems.Fire(new BadFrameProblem()
                        {
                            Message = "Non-zero checksum on empty block",
                            DiagnosticBytes = buffer
                        });
                        return null;
                    }
                    
                default:
                    //
                    // First, save the inbound checksum bytes
                    //
                    byte low = buffer[length - 2];
                    byte high = buffer[length - 1];
                    
                    //
                    // Next, strip them out
                    //
                    buffer.RemoveRange(length - 2, 2);
                    
                    //
                    // Then compute the checksum of the remaining bytes
                    //
                    ushort checksum = (ushort)ChecksumExtensions.SpinHash(buffer, sizeof(ushort) * 8);

                    //
                    // Finally, check that the block is valid, and return it
                    //
                    if (low == (byte)checksum && high == (byte)(checksum >> 8))
                    {
                        return buffer;
                    }
                    else
                    {
                        // Puts the stripped checksum back so the diagnostic shows the whole frame
                        // as received after unescaping.
                        buffer.Add(low);
                        buffer.Add(high);
                        
                        Problems.Fire(new BadFrameProblem()
                        {
                            Message = "Bad checksum",
                            DiagnosticBytes = buffer
                        });
                        return null;
                    }
            }
        }

        /// <summary>
        /// These three bytes are passed to Enscape and Unscape as the delimiter, escape and mask
        /// values.
        /// </summary>
        public byte Delimiter { get { return 0xdd; } }
        public byte Escape { get { return 0xee; } }
        public byte Mask { get { return 0x20; } }
    }
}
