using System;
using System.Text.RegularExpressions;

namespace FrameworkExtensions
{
	public static class Guids
	{
		private static Regex guidRegex = new Regex(
			"^[A-Fa-f0-9]{32}$|^({|\\()?[A-Fa-f0-9]{8}-([A-Fa-f0-9]{4}-){3}[A-Fa-f0-9]{12}(}|\\))?$|^({)?[0xA-Fa-f0-9]{3,10}(, {0,1}[0xA-Fa-f0-9]{3,6}){2}, {0,1}({)([0xA-Fa-f0-9]{3,4}, {0,1}){7}[0xA-Fa-f0-9]{3,4}(}})$");

		private static string Base64NonAlphaChars = "+/";
		private static string Base64MostConfusableChars = "0oO1lI2Z5Sgq";

		public static string ToBase64(Guid guid, bool noPadding)
		{
			// 16 bytes encode to 24 characters ending in "==", so 22 remain without padding.
			var encoded = Convert.ToBase64String(guid.ToByteArray());
			if (noPadding) encoded = encoded.Replace("=", "");
			return encoded;
		}

		// Creates a guid whose unpadded base64 form avoids ambiguous and/or non-alphanumeric characters as requested.
        public static Guid CreateSpecial(bool noConfusable, bool noNonAlphas)
		{
		    string ignore;
		    return CreateSpecial(noConfusable, noNonAlphas, out ignore);
		}

        public static string CreateSpecialBase64(bool noConfusable, bool noNonAlphas)
        {
            string result;
            CreateSpecial(noConfusable, noNonAlphas, out result);
            return result;
        }

        /// <summary>
        /// Retries with new random guids until the text avoids the excluded characters. With both
        /// exclusions active a large share of candidates is rejected, so this can loop many times.
        /// </summary>
        static Guid CreateSpecial(bool noConfusable, bool noNonAlphas, out string b64)
        {
			Guid result;
			do
			{
				result = Guid.NewGuid();
				b64 = ToBase64(result, true);
			}
			while ((noNonAlphas && b64.HasAnyOf(Base64NonAlphaChars)) // Only alphanumerics for ease of us in URLs
				   || (noConfusable && b64.HasAnyOf(Base64MostConfusableChars))); // Only use highly-distinguishable chars
            return result;
		}

		// Recognizes base64 encoded or hyphenated strings, not both in the same string
		public static bool TryParse(string id, bool allowBase64, out Guid guid)
		{
			guid = Guid.Empty;
			// Only 22- or 24-character strings are tried as base64. A null id throws here.
			if (allowBase64 && (id.Length == 22 || id.Length == 24))
				if (id.HasAllBase64(false))
				{
					// Puts back the padding removed by ToBase64, so 22 characters become 24.
					id = id.PadRight(24, '=');
					try
					{
						var bytes = Convert.FromBase64String(id);
						if (bytes.Length == 16)
						{
							guid = new Guid(bytes);
							return true;
						}
					}
					catch { /*Not a guid*/ }
					// A string of base64 length and characters that fails to decode is rejected
					// without falling back to the hyphenated form.
					return false;
				}
			// The pattern accepts 32 plain hex digits, hyphenated form with optional braces or
			// parentheses, or the hex-initializer form.
			if (guidRegex.IsMatch(id))
				try
				{
					guid = new Guid(id);
					return true;
				}
				catch { /*Not a guid*/ }
			return false;
		}
	}
}
