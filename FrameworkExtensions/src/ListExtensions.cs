using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace FrameworkExtensions
{
	/// <summary>
	/// Extensions for lists and sequences, most of them for byte buffers: slicing, dumps,
	/// conversion to text and a reversible obfuscation.
	/// </summary>
	public static class ListExtensions
	{
		/// <summary>
		/// Chooses what DumpBuffer shows. Several names mean the same thing so that callers can
		/// use the word they prefer.
		/// </summary>
		public enum DumpFlags
		{
			/// <summary>A column of two-digit hex values.</summary>
			Hex,
			/// <summary>Same as Hex.</summary>
			Hexadecimal,
			/// <summary>A column of the bytes as characters, '.' for those that are not printable ASCII.</summary>
			Char,
			/// <summary>Same as Char.</summary>
			Characters,
			/// <summary>Each line starts with the hex offset of its first byte.</summary>
			Offsets,
			/// <summary>Same as Offsets.</summary>
			AddressLine,
			/// <summary>Values are shown byte by byte. This is the only grouping, so it changes nothing.</summary>
			Byte,
			/// <summary>Same as Byte.</summary>
			Bytes,
			/// <summary>The result is a listing of lines. It always is, so this changes nothing.</summary>
			List,
			/// <summary>A run of lines holding the same bytes as the line before is shown as one "*" line.</summary>
			Compress,
			/// <summary>Leaves out the last line, which gives the number of bytes.</summary>
			NoFooter,
		}

		/// <summary>
		/// Copies the list into a new array, so changing the array never changes the list.
		/// </summary>
		public static T[] ToArray<T>(this IList<T> list)
		{
			if (list == null)
			{
				throw new ArgumentNullException("list");
			}

			var result = new T[list.Count];
			list.CopyTo(result, 0);
			return result;
		}

		/// <summary>
		/// True if the sequence is not null and holds at least one element.
		/// </summary>
		public static bool HasElements<T>(this IEnumerable<T> list)
		{
			return list != null && list.Any();
		}

		/// <summary>
		/// True if the sequence is null or holds no element.
		/// </summary>
		public static bool IsNullOrEmpty<T>(this IEnumerable<T> list)
		{
			return list == null || !list.Any();
		}

		/// <summary>
		/// Returns count elements from start, or all of them to the end when count is -1 (a count
		/// reaching past the end also stops at the end, and a start past the end gives an empty
		/// list). The result is a new list that the caller
		/// may change. With copy false an array is not copied: the result is a view onto it. Other
		/// lists are copied anyway, because a view would go wrong as soon as the list changes
		/// (SimulatedDevice slices its transfer buffer and then removes the sliced range).
		/// </summary>
		public static IList<T> Slice<T>(this IList<T> list, int start, int count = -1, bool copy = true)
		{
			if (list == null)
			{
				throw new ArgumentNullException("list");
			}
			if (start < 0)
			{
				throw new ArgumentOutOfRangeException("start");
			}
			if (start > list.Count)
			{
				start = list.Count;
			}
			if (count < -1)
			{
				throw new ArgumentOutOfRangeException("count");
			}

			var available = list.Count - start;
			if (count == -1 || count > available)
			{
				count = available;
			}

			var array = list as T[];
			if (!copy && array != null)
			{
				return new ArraySegment<T>(array, start, count);
			}

			var result = new List<T>(count);
			for (int i = start; i < start + count; ++i)
			{
				result.Add(list[i]);
			}
			return result;
		}

		/// <summary>
		/// Cuts the list into consecutive new lists of size elements; only the last may be
		/// shorter. An empty list gives no pieces.
		/// </summary>
		public static IList<IList<T>> SliceUp<T>(this IList<T> list, uint size)
		{
			if (list == null)
			{
				throw new ArgumentNullException("list");
			}
			if (size == 0)
			{
				throw new ArgumentOutOfRangeException("size");
			}

			var result = new List<IList<T>>();
			for (int start = 0; start < list.Count; start += (int)Math.Min(size, int.MaxValue))
			{
				result.Add(list.Slice(start, (int)Math.Min(size, int.MaxValue)));
			}
			return result;
		}

		/// <summary>
		/// Adds the first count elements of source to the list, or all of source if it holds fewer.
		/// </summary>
		public static void AddSlice<T>(this IList<T> list, IList<T> source, int count)
		{
			if (list == null)
			{
				throw new ArgumentNullException("list");
			}
			if (source == null)
			{
				return;
			}

			var end = Math.Min(count, source.Count);
			for (int i = 0; i < end; ++i)
			{
				list.Add(source[i]);
			}
		}

		/// <summary>
		/// Lines of a hex dump, width bytes a line, values separated by sep. The flags choose the
		/// columns; with no flags a line shows the offset, the hex values and the characters. If
		/// neither Hex nor Char is asked for, the hex values are shown. Unless NoFooter is given,
		/// the last line gives the number of bytes.
		/// </summary>
		public static IList<string> DumpBuffer(this IList<byte> bytes, int width = 16, string sep = " ", params DumpFlags[] flags)
		{
			if (width < 1)
			{
				throw new ArgumentOutOfRangeException("width");
			}
			if (sep == null)
			{
				sep = string.Empty;
			}
			if (flags == null || flags.Length == 0)
			{
				flags = new[] { DumpFlags.Offsets, DumpFlags.Hex, DumpFlags.Char };
			}

			var showOffsets = flags.Contains(DumpFlags.Offsets) || flags.Contains(DumpFlags.AddressLine);
			var showChars = flags.Contains(DumpFlags.Char) || flags.Contains(DumpFlags.Characters);
			var showHex = flags.Contains(DumpFlags.Hex) || flags.Contains(DumpFlags.Hexadecimal) || !showChars;
			var compress = flags.Contains(DumpFlags.Compress);
			var footer = !flags.Contains(DumpFlags.NoFooter);

			var result = new List<string>();
			var count = bytes == null ? 0 : bytes.Count;
			var offsetDigits = Math.Max(4, count.ToString("X").Length);
			var squeezed = false;

			for (int start = 0; start < count; start += width)
			{
				var end = Math.Min(start + width, count);

				if (compress && start > 0 && end - start == width && SameRange(bytes, start - width, start, width))
				{
					if (!squeezed)
					{
						result.Add("*");
						squeezed = true;
					}
					continue;
				}
				squeezed = false;

				var line = new StringBuilder();
				if (showOffsets)
				{
					line.Append(start.ToString("X" + offsetDigits));
					line.Append(": ");
				}
				if (showHex)
				{
					// A short last line is padded when a character column follows, so it lines up.
					var padTo = showChars ? start + width : end;
					for (int i = start; i < padTo; ++i)
					{
						if (i > start)
						{
							line.Append(sep);
						}
						line.Append(i < end ? bytes[i].ToString("X2") : "  ");
					}
				}
				if (showChars)
				{
					if (showHex)
					{
						line.Append("  ");
					}
					for (int i = start; i < end; ++i)
					{
						var b = bytes[i];
						line.Append(b >= 0x20 && b < 0x7f ? (char)b : '.');
					}
				}
				result.Add(line.ToString().TrimEnd());
			}

			if (footer)
			{
				result.Add(string.Format("{0} bytes", count));
			}

			return result;
		}

		/// <summary>
		/// Lines of binary digits, eight bytes a line, each byte as eight digits with the most
		/// significant bit first, e.g. 0x2D gives "00101101".
		/// </summary>
		public static IList<string> DumpBinaryDigits(this IList<byte> bytes)
		{
			const int width = 8;
			var result = new List<string>();
			if (bytes == null)
			{
				return result;
			}

			for (int start = 0; start < bytes.Count; start += width)
			{
				var end = Math.Min(start + width, bytes.Count);
				var line = new StringBuilder();
				for (int i = start; i < end; ++i)
				{
					if (i > start)
					{
						line.Append(' ');
					}
					line.Append(Convert.ToString(bytes[i], 2).PadLeft(8, '0'));
				}
				result.Add(line.ToString());
			}
			return result;
		}

		/// <summary>
		/// Swaps each pair of adjacent bytes in place: 0 with 1, 2 with 3 and so on. A last odd
		/// byte stays where it is.
		/// </summary>
		public static void SwapPairs(this IList<byte> bytes)
		{
			if (bytes == null)
			{
				return;
			}

			for (int i = 0; i + 1 < bytes.Count; i += 2)
			{
				var b = bytes[i];
				bytes[i] = bytes[i + 1];
				bytes[i + 1] = b;
			}
		}

		/// <summary>
		/// One character for each byte, with the same code (0-255), so ToBytes gives the bytes
		/// back. A null list gives an empty string.
		/// </summary>
		public static string ToCharString(this IList<byte> bytes)
		{
			if (bytes == null)
			{
				return string.Empty;
			}

			var chars = new char[bytes.Count];
			for (int i = 0; i < chars.Length; ++i)
			{
				chars[i] = (char)bytes[i];
			}
			return new string(chars);
		}

		/// <summary>
		/// The index where pattern first occurs in the bytes, or -1. An empty pattern is found at 0.
		/// </summary>
		public static int IndexOf(this IList<byte> bytes, IList<byte> pattern)
		{
			if (bytes == null || pattern == null)
			{
				return -1;
			}

			for (int start = 0; start + pattern.Count <= bytes.Count; ++start)
			{
				var i = 0;
				while (i < pattern.Count && bytes[start + i] == pattern[i])
				{
					++i;
				}
				if (i == pattern.Count)
				{
					return start;
				}
			}
			return -1;
		}

		/// <summary>
		/// Two upper-case hex digits for each byte, with nothing between them, e.g. "01A0FF".
		/// </summary>
		public static string ToHex(this IList<byte> bytes)
		{
			if (bytes == null)
			{
				return string.Empty;
			}

			var sb = new StringBuilder(bytes.Count * 2);
			foreach (var b in bytes)
			{
				sb.Append(b.ToString("X2"));
			}
			return sb.ToString();
		}

		/// <summary>
		/// Returns an obfuscated copy and leaves the bytes alone; see Obfuscate. Null gives null.
		/// </summary>
		public static IList<byte> Obfuscated(this IList<byte> bytes, uint seed)
		{
			if (bytes == null)
			{
				return null;
			}

			var result = new List<byte>(bytes);
			result.Obfuscate(seed);
			return result;
		}

		/// <summary>
		/// Hides the bytes in place by XOR with a pseudo-random sequence made from the seed. The
		/// same call with the same seed restores them. The sequence comes from a 32-bit linear
		/// congruential generator (multiplier 1664525, increment 1013904223) started at the seed;
		/// each step gives one byte, the top eight bits of the state. Null does nothing.
		/// </summary>
		public static void Obfuscate(this IList<byte> bytes, uint seed)
		{
			if (bytes == null)
			{
				return;
			}

			var state = seed;
			for (int i = 0; i < bytes.Count; ++i)
			{
				state = unchecked(state * 1664525u + 1013904223u);
				bytes[i] = (byte)(bytes[i] ^ (byte)(state >> 24));
			}
		}

		static bool SameRange(IList<byte> bytes, int first, int second, int count)
		{
			for (int i = 0; i < count; ++i)
			{
				if (bytes[first + i] != bytes[second + i])
				{
					return false;
				}
			}
			return true;
		}
	}
}
