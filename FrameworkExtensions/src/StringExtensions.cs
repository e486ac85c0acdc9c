using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace FrameworkExtensions
{
	/// <summary>
	/// Extensions for strings: formatting, tests on the characters a string holds, and small
	/// conversions.
	/// </summary>
	public static class StringExtensions
	{
		/// <summary>
		/// string.Format with the invariant culture, e.g. "{0} of {1}".Using(1, 2) gives "1 of 2".
		/// </summary>
		public static string Using(this string format, params object[] args)
		{
			// A lone null argument arrives as a null array; it is formatted as one null value.
			return string.Format(CultureInfo.InvariantCulture, format, args ?? new object[] { null });
		}

		/// <summary>
		/// True if the string is null, empty or only white space.
		/// </summary>
		public static bool IsNullOrBlank(this string s)
		{
			return string.IsNullOrWhiteSpace(s);
		}

		/// <summary>
		/// True if the string holds something other than white space.
		/// </summary>
		public static bool IsNotNullOrBlank(this string s)
		{
			return !string.IsNullOrWhiteSpace(s);
		}

		/// <summary>
		/// True if the string holds at least one of the given characters.
		/// </summary>
		public static bool HasAnyOf(this string s, string chars)
		{
			if (s == null || chars == null)
			{
				return false;
			}

			return s.IndexOfAny(chars.ToCharArray()) >= 0;
		}

		/// <summary>
		/// True if every character of the string is one of the given characters (case matters).
		/// An empty string is true.
		/// </summary>
		public static bool HasOnly(this string s, string chars)
		{
			if (s == null)
			{
				return false;
			}

			foreach (var c in s)
			{
				if (chars == null || chars.IndexOf(c) < 0)
				{
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// True if the string is made of base64 characters: A-Z, a-z, 0-9 and '+' '/' (or '-' '_'
		/// when urlSafe), with '=' padding allowed only at the end.
		/// </summary>
		public static bool HasAllBase64(this string s, bool urlSafe)
		{
			if (s == null)
			{
				return false;
			}

			var padding = false;
			foreach (var c in s)
			{
				if (c == '=')
				{
					padding = true;
					continue;
				}
				if (padding)
				{
					return false;
				}

				var ok = (c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9')
					|| (urlSafe ? (c == '-' || c == '_') : (c == '+' || c == '/'));
				if (!ok)
				{
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// True if the string holds no control characters. Tab counts as printable. CR and LF are
		/// allowed when crlfOk, other control characters when controlsOk, and characters beyond
		/// ASCII when extendedOk. Null is false.
		/// </summary>
		public static bool HasAllPrintable(this string s, bool crlfOk = true, bool controlsOk = false, bool extendedOk = true)
		{
			if (s == null)
			{
				return false;
			}

			foreach (var c in s)
			{
				if (c == '\r' || c == '\n')
				{
					if (!crlfOk)
					{
						return false;
					}
				}
				else if (c == '\t')
				{
					continue;
				}
				else if (char.IsControl(c))
				{
					if (!controlsOk)
					{
						return false;
					}
				}
				else if (c > '\x7e' && !extendedOk)
				{
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// The same test for callers that name the options crlf and extended: CR/LF allowed when
		/// crlf, characters beyond ASCII when extended, other control characters never.
		/// </summary>
		public static bool HasAllPrintable(this string s, bool crlf, bool extended)
		{
			return s.HasAllPrintable(crlfOk: crlf, controlsOk: false, extendedOk: extended);
		}

		/// <summary>
		/// Puts sep before each capital that starts a word, e.g. "HostNotFound" gives "Host Not
		/// Found". A run of capitals is split letter by letter ("USBError" gives "U S B Error")
		/// unless keepAcronyms, which keeps it together ("USB Error").
		/// </summary>
		public static string SepInitialCaps(this string s, string sep, bool keepAcronyms = false)
		{
			if (string.IsNullOrEmpty(s) || string.IsNullOrEmpty(sep))
			{
				return s;
			}

			var sb = new StringBuilder(s.Length * 2);
			for (int i = 0; i < s.Length; ++i)
			{
				var c = s[i];
				if (i > 0 && char.IsUpper(c))
				{
					var previous = s[i - 1];
					var next = i + 1 < s.Length ? s[i + 1] : '\0';
					var split = char.IsLower(previous) || char.IsDigit(previous)
						|| (char.IsUpper(previous) && (!keepAcronyms || char.IsLower(next)));
					if (split)
					{
						sb.Append(sep);
					}
				}
				sb.Append(c);
			}
			return sb.ToString();
		}

		/// <summary>
		/// One byte for each character, with the same code, so ToCharString gives the text back.
		/// Characters above 255 become '?'.
		/// </summary>
		public static byte[] ToBytes(this string s)
		{
			if (s == null)
			{
				return new byte[0];
			}

			var result = new byte[s.Length];
			for (int i = 0; i < s.Length; ++i)
			{
				result[i] = s[i] <= '\xff' ? (byte)s[i] : (byte)'?';
			}
			return result;
		}

		/// <summary>
		/// Trims the string and, if it is then longer than max, cuts it so that with marker
		/// appended it is max characters long, e.g. "abcdefgh".TrimAndCut(5, "~") gives "abcd~".
		/// </summary>
		public static string TrimAndCut(this string s, int max, string marker)
		{
			if (s == null)
			{
				return null;
			}

			s = s.Trim();
			if (max < 0 || s.Length <= max)
			{
				return s;
			}

			marker = marker ?? string.Empty;
			if (marker.Length >= max)
			{
				return s.Substring(0, max);
			}
			return s.Substring(0, max - marker.Length) + marker;
		}

		/// <summary>
		/// Writes the string to the log.
		/// </summary>
		public static void ToLog(this string s)
		{
			Diagnostics.Log(s);
		}

		/// <summary>
		/// The first run of digits in the string as a number, e.g. "COM12" gives 12; defaultValue
		/// if there is none or it does not fit an int.
		/// </summary>
		public static int ExtractNumber(this string s, int defaultValue)
		{
			if (s == null)
			{
				return defaultValue;
			}

			var start = 0;
			while (start < s.Length && !char.IsDigit(s[start]))
			{
				++start;
			}
			var end = start;
			while (end < s.Length && char.IsDigit(s[end]))
			{
				++end;
			}

			int result;
			if (end > start && int.TryParse(s.Substring(start, end - start), NumberStyles.None, CultureInfo.InvariantCulture, out result))
			{
				return result;
			}
			return defaultValue;
		}

		/// <summary>
		/// Makes every line end (CR LF, a lone CR or a lone LF) CR LF, whatever the platform.
		/// </summary>
		public static string CleanUpEols(this string s)
		{
			if (s == null)
			{
				return null;
			}

			return s.Replace("\r\n", "\n").Replace('\r', '\n').Replace("\n", "\r\n");
		}

		/// <summary>
		/// The column delimiter of a line of delimited text: the most frequent of tab, comma and
		/// semicolon, or space if none of those occurs. Empty if the line holds none of them.
		/// </summary>
		public static char[] DetectDelimiters(this string s)
		{
			if (string.IsNullOrEmpty(s))
			{
				return new char[0];
			}

			var best = '\0';
			var bestCount = 0;
			foreach (var candidate in new[] { '\t', ',', ';' })
			{
				var count = 0;
				foreach (var c in s)
				{
					if (c == candidate)
					{
						++count;
					}
				}
				if (count > bestCount)
				{
					best = candidate;
					bestCount = count;
				}
			}

			if (bestCount > 0)
			{
				return new[] { best };
			}
			if (s.IndexOf(' ') >= 0)
			{
				return new[] { ' ' };
			}
			return new char[0];
		}

		/// <summary>
		/// The string, or an empty string for null.
		/// </summary>
		public static string EmptyIfNull(this string s)
		{
			return s ?? string.Empty;
		}

		/// <summary>
		/// Joins the lines with Environment.NewLine. Null gives an empty string.
		/// </summary>
		public static string ToLines(this IEnumerable<string> lines)
		{
			if (lines == null)
			{
				return string.Empty;
			}

			return string.Join(Environment.NewLine, lines);
		}
	}
}
