/*
 * Splits a byte block into numbered packets and rebuilds the block from them, checking packet
 * order, position and an XOR checksum. Enpacket and Unpacket share one layout. Each packet starts
 * with a flag byte that holds a 7-bit sequence number, with bit 7 set on every packet except the
 * last. The last packet ends with the checksum. The sequence counter is passed by reference, so
 * consecutive calls carry the numbering on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FrameworkExtensions;

namespace IxsaLor
{
	public static class HermesPacket
	{
		/// <summary>
		/// The smallest packet is a flag byte plus one more byte. Enpacket rejects a maximum below
		/// this, and Unpacket rejects any packet shorter than this.
		/// </summary>
		public static uint MinPacketLength = 2u;

		public class UnpacketResult
		{
			/// <summary>
			/// On failure Block stays null.
			/// </summary>
			public bool Success { get { return Problem == null; } }
			public List<byte> Block { get; set; }
			public IProblem Problem { get; set; }
		}

		/// <summary>
		/// Each packet holds up to maximumPacketLength bytes, flag byte included. Example with a
		/// maximum of 4 and a 3-byte block: the first packet is the flag plus all three bytes and
		/// is sent as full, and a flag-only second packet then takes the checksum.
		/// </summary>
		public static IList<IList<byte>> Enpacket(IList<byte> block, ref byte sequence, uint maximumPacketLength)
		{
			if (block == null)
			{
				throw new ArgumentNullException("block");
			}

			if (maximumPacketLength < MinPacketLength)
			{
				throw new InvalidOperationException("Max packet length is too short");
			}

			var packets = new List<IList<byte>>();
			byte checksum = 0;

			// The block fits in one packet only when flag, data and checksum together fit, that is
			// when block.Count + 2 <= maximumPacketLength.
			bool isLast = (block.Count + 1) < maximumPacketLength;
			var packet = NewPacket(ref sequence, ref checksum, isLast);

			for (int bytesProcessed = 0; bytesProcessed < block.Count; bytesProcessed++)
			{
				var oneByte = block[bytesProcessed];
				checksum ^= oneByte;
				packet.Add(oneByte);
				if (packet.Count == maximumPacketLength)
				{
					packets.Add(packet);
					// The int and uint operands are computed as long, so this difference can go
					// negative without wrapping.
					isLast = bytesProcessed > (block.Count - maximumPacketLength);
					packet = NewPacket(ref sequence, ref checksum, isLast);
				}
			}

			// This is the number of flag and data bytes across all packets. packets.Count counts
			// the packets already flushed, and the 1 is the final packet. Unpacket recomputes the
			// same value for its check.
			ushort packetLength = (ushort)(block.Count + packets.Count + 1);

			checksum ^= (byte)packetLength;
			checksum ^= (byte)((packetLength >> 8));

			packet.Add(checksum);
			packets.Add(packet);

			return packets;
		}

		/// <summary>
		/// Writes the flag byte, folds it into the running checksum and advances the caller's
		/// sequence.
		/// </summary>
		private static List<byte> NewPacket(ref byte sequence, ref byte checksum, bool isLast)
		{
			var packet = new List<byte>();

			byte flagByte = isLast ? sequence : sequence.SetBit(7);
			checksum = (byte)(checksum ^ flagByte);
			packet.Add(flagByte);
			sequence = NextSequence(sequence);

			return packet;
		}

		/// <summary>
		/// The sequence argument holds the number expected next. When it is null, the first
		/// packet's number is accepted. On success it is left one past the last packet; on failure
		/// it may already be advanced. An empty list succeeds with an empty block and skips the
		/// checksum check.
		/// </summary>
		public static UnpacketResult Unpacket(IList<IList<byte>> packets, ref byte? sequence)
		{
			var block = new List<byte>();
			byte checksum = 0;
			for (int p = 0; p < packets.Count; p++)
			{
				IList<byte> packet = packets[p];
				bool isLast = (p == (packets.Count - 1));

				if (packet.Count < MinPacketLength)
				{
					return new UnpacketResult() 
					{ 
						Problem = new PacketProblem() 
						{ 
							Message = "Packet length too short" 
						} 
					};
				}

				byte flags = packet[0];
				if (isLast)
				{
					if (flags.IsBitSet(7))
					{
						return new UnpacketResult() 
						{ 
							Problem = new PacketProblem() 
							{ 
								Message = "Expected set flag in last packet" 
							} 
						};
					}
				}
				else
				{
					if (flags.IsBitClear(7))
					{
						return new UnpacketResult()
						{ 
							Problem = new PacketProblem() 
							{ 
								Message = "Expected cleared flag in packet" 
							} 
						};
					}
				}

				checksum ^= flags;

				// Masking off the continuation bit leaves the 7-bit sequence number.
				byte seqValue = (byte)(flags & 0x7f);
				if (sequence == null)
				{
					sequence = seqValue;
				}
				else
				{
					if (seqValue != sequence.GetValueOrDefault() || sequence == null)
					{
						return new UnpacketResult() 
						{ 
							Problem =new PacketProblem() 
							{ 
								Message = "Packet is out of sequence" 
							} 
						};
					}
				}
				sequence = NextSequence(sequence.Value);

				// The last byte of the last packet is the checksum, so it is not copied into the
				// block.
				int maxIndex = isLast ? packet.Count - 1 : packet.Count;
				for (int i = 1; i < maxIndex; i++)
				{
					byte oneByte = packet[i];
					checksum ^= oneByte;
					block.Add(oneByte);
				}

				if (isLast)
				{
					// Here packets.Count already includes this last packet, which matches
					// Enpacket's count.
					ushort length = (ushort)(block.Count + packets.Count);

					checksum ^= (byte)length;
					checksum ^= (byte)((length >> 8));

					if (checksum != packet[packet.Count - 1])
					{
						return new UnpacketResult()
						{ 
							Problem = new PacketProblem()
							{ 
								Message = "Bad checksum" 
							} 
						};
					}
				}
			}

			return new UnpacketResult() { Block = block };
		}

		/// <summary>
		/// The packet must hold at least one byte. A clear bit 7 marks the final packet.
		/// </summary>
		public static bool IsLastPacket(IList<byte> packet)
		{
			return packet[0].IsBitClear(7);
		}

		/// <summary>
		/// Sequence numbers wrap from 127 to 0, so they never reach the continuation bit.
		/// </summary>
		private static byte NextSequence(byte sequence)
		{
			sequence++;
			if (sequence == 128)
			{
				sequence = 0;
			}

			return sequence;
		}
	}
}
