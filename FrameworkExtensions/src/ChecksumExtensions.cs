using System;
using System.Collections.Generic;

namespace FrameworkExtensions
{
	/// <summary>
	/// Checksums and hashes of byte buffers.
	/// </summary>
	public static class ChecksumExtensions
	{
		/// <summary>
		/// The CRC-32 of the bytes (the common one of zip and Ethernet: reflected polynomial
		/// 0xEDB88320, start value and final XOR 0xFFFFFFFF), e.g. 0xCBF43926 for "123456789".
		/// </summary>
		public static uint Crc(this IList<byte> b)
		{
			if (b == null)
			{
				throw new ArgumentNullException("b");
			}

			return Crc32(b, b.Count);
		}

		/// <summary>
		/// True if the last four bytes hold the CRC-32 of the bytes before them, least significant
		/// byte first (the byte order ByteStream writes by default). Fewer than four bytes is false.
		/// </summary>
		public static bool IsValidCrc(this IList<byte> b)
		{
			if (b == null || b.Count < 4)
			{
				return false;
			}

			var n = b.Count - 4;
			var stored = (uint)b[n] | ((uint)b[n + 1] << 8) | ((uint)b[n + 2] << 16) | ((uint)b[n + 3] << 24);
			return Crc32(b, n) == stored;
		}

		/// <summary>
		/// The Fletcher-16 checksum of the bytes: two sums modulo 255, the sum of the bytes in the
		/// low byte and the sum of those sums in the high byte.
		/// </summary>
		public static ushort Fletcher16(this IList<byte> b)
		{
			if (b == null)
			{
				throw new ArgumentNullException("b");
			}

			int sum1 = 0;
			int sum2 = 0;
			foreach (var value in b)
			{
				sum1 = (sum1 + value) % 255;
				sum2 = (sum2 + sum1) % 255;
			}
			return (ushort)((sum2 << 8) | sum1);
		}

		/// <summary>
		/// A hash of the bytes of the given width (1 to 32 bits). A 32-bit state starts at 0; for
		/// each byte it is rotated left by 5 bits, XORed with the byte, multiplied by 0x01000193
		/// and increased by 0x9E3779B9. The state is then folded down to the width by XORing its
		/// bits-wide pieces together. No bytes give 0.
		/// </summary>
		public static long SpinHash(IList<byte> b, int bits)
		{
			if (b == null)
			{
				throw new ArgumentNullException("b");
			}
			if (bits < 1 || bits > 32)
			{
				throw new ArgumentOutOfRangeException("bits");
			}

			uint state = 0;
			foreach (var value in b)
			{
				state = (state << 5) | (state >> 27);
				state = unchecked((state ^ value) * 0x01000193u + 0x9E3779B9u);
			}

			if (bits == 32)
			{
				return state;
			}

			var mask = (1u << bits) - 1;
			uint result = 0;
			for (; state != 0; state >>= bits)
			{
				result ^= state & mask;
			}
			return result;
		}

		static uint Crc32(IList<byte> b, int count)
		{
			var crc = 0xFFFFFFFFu;
			for (int i = 0; i < count; ++i)
			{
				crc = CrcTable[(crc ^ b[i]) & 0xFF] ^ (crc >> 8);
			}
			return crc ^ 0xFFFFFFFFu;
		}

		static readonly uint[] CrcTable = MakeCrcTable();

		static uint[] MakeCrcTable()
		{
			var table = new uint[256];
			for (uint n = 0; n < 256; ++n)
			{
				var c = n;
				for (int k = 0; k < 8; ++k)
				{
					c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
				}
				table[n] = c;
			}
			return table;
		}
	}
}
