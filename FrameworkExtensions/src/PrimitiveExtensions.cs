using System;
using System.Collections.Generic;

namespace FrameworkExtensions
{
	/// <summary>
	/// Extensions for bits, bytes and integer ranges.
	/// </summary>
	public static class PrimitiveExtensions
	{
		/// <summary>
		/// The byte with bit number bit (0 is the least significant) set.
		/// </summary>
		public static byte SetBit(this byte b, int bit)
		{
			return (byte)(b | (1 << bit));
		}

		/// <summary>
		/// The byte with bit number bit (0 is the least significant) cleared.
		/// </summary>
		public static byte ClearBit(this byte b, int bit)
		{
			return (byte)(b & ~(1 << bit));
		}

		public static bool IsBitSet(this byte b, int bit)
		{
			return (b & (1 << bit)) != 0;
		}

		public static bool IsBitClear(this byte b, int bit)
		{
			return (b & (1 << bit)) == 0;
		}

		/// <summary>
		/// Joins two bytes into a 16-bit value, hi in the upper eight bits, e.g. 0x12 and 0x34 give
		/// 0x1234.
		/// </summary>
		public static ushort ShiftIn(this byte hi, byte lo)
		{
			return (ushort)((hi << 8) | lo);
		}

		public static byte HighByte(this ushort v)
		{
			return (byte)(v >> 8);
		}

		public static byte LowByte(this ushort v)
		{
			return (byte)v;
		}

		/// <summary>
		/// Eight upper-case hex digits, e.g. 0x1A2B gives "00001A2B".
		/// </summary>
		public static string ToHex(this uint v)
		{
			return v.ToString("X8");
		}

		/// <summary>
		/// True if the value fits a two's complement integer of the given number of bits, e.g.
		/// -64 to 63 for 7 bits.
		/// </summary>
		public static bool IsWithinBitRange(this int v, int bits)
		{
			return v >= MinValueOf(bits, false) && v <= MaxValueOf(bits, false);
		}

		/// <summary>
		/// Calls the setters with the bits of flags, the first setter with bit 0, the next with
		/// bit 1 and so on. A null setter skips its bit.
		/// </summary>
		public static void FlagsToBools(this int flags, params Action<bool>[] setters)
		{
			if (setters == null)
			{
				return;
			}

			for (int bit = 0; bit < setters.Length && bit < 32; ++bit)
			{
				if (setters[bit] != null)
				{
					setters[bit]((flags & (1 << bit)) != 0);
				}
			}
		}

		/// <summary>
		/// Makes flags from the bools, the first one bit 0, the next bit 1 and so on.
		/// </summary>
		public static int BoolsToFlags(params bool[] bools)
		{
			return BoolsToFlags((IList<bool>)bools);
		}

		/// <summary>
		/// Makes flags from the bools, the first one bit 0, the next bit 1 and so on.
		/// </summary>
		public static int BoolsToFlags(this IList<bool> bools)
		{
			if (bools == null)
			{
				return 0;
			}
			if (bools.Count > 32)
			{
				throw new ArgumentOutOfRangeException("bools", "At most 32 flags fit an int");
			}

			var flags = 0;
			for (int bit = 0; bit < bools.Count; ++bit)
			{
				if (bools[bit])
				{
					flags |= 1 << bit;
				}
			}
			return flags;
		}

		/// <summary>
		/// The smallest value of an integer of the given number of bits (1 to 64): 0 if unsigned,
		/// otherwise -2^(bits-1), e.g. -32768 for 16 bits.
		/// </summary>
		public static long MinValueOf(int bits, bool unsigned)
		{
			CheckBits(bits);
			if (unsigned)
			{
				return 0;
			}
			return bits == 64 ? long.MinValue : -(1L << (bits - 1));
		}

		/// <summary>
		/// The largest value of an integer of the given number of bits (1 to 64): 2^bits - 1 if
		/// unsigned, otherwise 2^(bits-1) - 1, e.g. 65535 or 32767 for 16 bits. An unsigned 64-bit
		/// maximum does not fit a long and gives long.MaxValue.
		/// </summary>
		public static long MaxValueOf(int bits, bool unsigned)
		{
			CheckBits(bits);
			if (unsigned)
			{
				return bits >= 63 ? long.MaxValue : (1L << bits) - 1;
			}
			return bits == 64 ? long.MaxValue : (1L << (bits - 1)) - 1;
		}

		static void CheckBits(int bits)
		{
			if (bits < 1 || bits > 64)
			{
				throw new ArgumentOutOfRangeException("bits");
			}
		}
	}
}
