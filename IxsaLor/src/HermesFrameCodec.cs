/*
 * Frames each block as one sequence byte, the block, and one XOR checksum byte that also folds in
 * the frame length. Encode wraps the block with the next encode sequence, then optionally escapes
 * and delimits it. Decode optionally unescapes, lets Unframe check the length and checksum, and
 * then compares the sequence with the one it expects. A bad frame or a sequence gap is reported
 * through Problems and makes Decode return null. Enframe and Unframe are static and keep no state,
 * while the two sequence counters live on the instance.
 */
using System;
using System.Linq;
using System.Collections.Generic;

using FrameworkExtensions;

namespace IxsaLor
{
    public class HermesFrameCodec : IFrameCodec, IProblemSource
    {
        public event Action<IProblem> Problems;
        
        /// <summary>
        /// A frame has one sequence byte in front and one checksum byte behind, so the smallest
        /// valid frame, an empty block, is two bytes long.
        /// </summary>
        private static readonly int HeaderLength = sizeof(byte);
        private static readonly int FooterLength = sizeof(byte);
        private static readonly int EmptyFrameLength = HeaderLength + FooterLength;
        
        /// <summary>
        /// Both counters are bytes and wrap from 255 to 0; they are kept apart so one instance can
        /// both send and receive.
        /// </summary>
        private byte decodeSequence = 0x00;
        private byte encodeSequence = 0x00;
        
        public IList<byte> Encode(IList<byte> block, bool enscape, bool delimit)
        {
            // The post-increment puts the current counter value in the frame and then advances the
            // counter.
            IList<byte> frame = new List<byte>(Enframe(block, encodeSequence++));
            
            if (enscape)
            {
                frame = frame.Enscape(Delimiter, Escape, Mask);
            }
            
            if (delimit)
            {
                // The counter is 1 only right after sequence 0 was used, so a double leading
                // delimiter appears on the first frame and again each time the counter wraps back
                // to 0.
                if (encodeSequence == 1)
                {
                    frame.Insert(0, Delimiter);
                    frame.Insert(0, Delimiter);
                }
                
                frame.Add(Delimiter);
            }
            
            return frame;
        }
        
        /// <summary>
        /// Success is derived from Problem being null; Block and Sequence are filled in only by a
        /// successful Unframe.
        /// </summary>
        public class UnframeResult
        {
            public bool         Success { get { return Problem == null; } }
            public IList<byte>  Block   { get; set; }
            public byte         Sequence{ get; set; }
            public FrameProblem Problem { get; set; }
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

            var result = Unframe(frame);
            
            if (result.Success)
            {
                // A received sequence that differs from the expected one means frames were
                // skipped.
                if (decodeSequence != result.Sequence)
                {
                    // The gap is counted modulo 256, so it stays positive across a wrap: 2 - 250
                    // gives 8.
                    Problems.Fire(new MissingFrameProblem((byte)(result.Sequence - decodeSequence)));
                    // Decode resynchronises on the received sequence, but the block of this frame
                    // is dropped along with the missing ones.
                    decodeSequence = (byte)(result.Sequence + 1);
                    return null;
                }
                else
                {
                    decodeSequence++;
                    return result.Block;
                }
            }
            else
            {
                Problems.Fire(result.Problem);
                return null;
            }
        }

        public byte Delimiter { get { return 0x7e; } }
        public byte Escape { get { return 0x7d; } }
        public byte Mask { get { return 0x20; } }
        
        /// <summary>
        /// Example: sequence 05 and block 01 02 give checksum 05^01^02 = 06, then ^03 for the
        /// length = 05 (the high length byte is 00), so the frame is 05 01 02 05.
        /// </summary>
        public static IList<byte> Enframe(IList<byte> block, byte sequence)
        {
            if (block == null)
            {
                throw new ArgumentNullException("block");
            }
            
            var buffer = new byte[block.Count + EmptyFrameLength];
            
            //
            // Start with the checksum equal to the sequence
            //
            byte checksum = sequence;
            
            //
            // Prepend the sequence byte
            //
            int i = 0;
            buffer[i++] = sequence;
            
            //
            // Iterate through the block
            //    add the byte to the checksum, and copy it to the frame.
            //
            foreach (byte b in block)
            {
                checksum ^= b;
                buffer[i++] = b;
            }
            
            //
            // Then include length (so that no two different bytes, or no two 
            // different placements of the same bytes, whose XOR'ed sum is otherwise 
            // zero yield a zero sum.
            // Lowest byte first to facilitate a streaming design.
            //
            ushort length = (ushort)(HeaderLength + block.Count);
            // The length counts the sequence byte plus the block, low byte first; its high byte is
            // non-zero only for blocks of 255 bytes or more.
            checksum ^= (byte)length;
            checksum ^= (byte)(length >> 8);

            //
            // Finally, append the checksum, and return the enframed buffer.
            //
            buffer[i] = checksum;
            return buffer;
        }

        public static UnframeResult Unframe(IList<byte> frame)
        {
            // A frame under two bytes has no room for both the sequence and the checksum.
            if (frame.Count < EmptyFrameLength)
            {
                return new UnframeResult()
                {
                    Problem = new BadFrameProblem()
                    {
                        Message = "Invalid frame length",
                        DiagnosticBytes = frame
                    }
                };
            }
                    
            var block = new byte[frame.Count - EmptyFrameLength];

            byte sequence = frame[0];
            byte checksum = sequence;
            byte b;
            
            for (int i = 0; i < block.Length; i++)
            {
                b = frame[i + HeaderLength];
                checksum ^= b;
                block[i] = b;
            }
            
            // Recomputes the checksum exactly as Enframe builds it, length included, so only a
            // frame whose last byte matches is accepted.
            ushort length = (ushort)(HeaderLength + block.Length);
            checksum ^= (byte)length;
            checksum ^= (byte)(length >> 8);

            if (checksum == frame[frame.Count - 1])
            {
                return new UnframeResult() { Block = block, Sequence = sequence };
            }
            else
            {
                return new UnframeResult() 
                {
                    Problem = new BadFrameProblem()
                    {
                        Message = "Bad checksum",
                        DiagnosticBytes = frame
                    }
                };
            }
        }
    }
}
