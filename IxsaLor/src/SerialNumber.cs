/*
 * Builds and checks product serial numbers of the form CODE-C-SEQUENCE, where C is a single check
 * character. C comes from a salted SHA-256 hash of the code and the sequence. An unlock code for a
 * serial comes from a salted SHA-256 hash of the full serial string. Generate puts both together
 * for a known product. Validate splits a serial into its parts, recomputes the check character and
 * optionally the unlock code, and reports the product and sequence. ValidateInternal accepts only
 * a product code followed by a placeholder separator pattern.
 */
using System;
using System.Text;
using FrameworkExtensions;

namespace IxsaLor
{
    public static class SerialNumber
    {
        private static readonly string  HashSalt        = "HASH_SALT_PLACEHOLDER";
        /// <summary>
        /// Holds 32 characters, so any 5-bit value 0 to 31 picks exactly one.
        /// </summary>
        private static readonly string  CheckDigits     = "012346789ABCDEFGHIJKLMNPRTUVWXYZ";
        /// <summary>
        /// Holds 16 characters, so any 4-bit value 0 to 15 picks exactly one.
        /// </summary>
        private static readonly string  UnlockDigits    = "ACEFGHJKMNPRTXYZ";
        private static readonly string  KinnexCode      = "KNX";
        private static readonly string  NorthstarCode   = "NST";
        private static readonly uint    UnlockCodeLength = 5;

        // This can be called by OEMs to generate new serial numbers and unlock codes
        public static void Generate(ProductCode productCode, uint sequence, out string serial, out string unlockCode)
        {
            string  productCodeName;

            serial      = null;
            unlockCode  = null;

            switch (productCode)
            {
                case ProductCode.Kinnex:
                    productCodeName = KinnexCode;
                    break;

                case ProductCode.Northstar:
                    productCodeName = NorthstarCode;
                    break;

                default:
                    throw new InvalidOperationException("Unsupported product");
            }

            // D5 pads to at least five digits, so 42 becomes "00042". Values above 99999 simply
            // produce longer strings.
            var sequenceName = "{0:D5}".Using(sequence);
            var checkDigit = GetCheckDigit(productCodeName + sequenceName);

            serial = "{0}-{1}-{2}".Using(productCodeName, checkDigit, sequenceName);

            unlockCode = GetUnlockCode(serial, UnlockCodeLength);
        }

        private static char GetCheckDigit(string source)
        {
            byte[] bytes            = Encoding.UTF8.GetBytes(source + HashSalt);
            byte[] sha256Bytes      = Crypto.ComputeSha256(bytes);
            byte   checkDigitByte   = sha256Bytes[0];               // Pick most significant byte
                   // Example: a first hash byte of 0xB7 (183) shifted right by 3 gives 22, which
                   // selects 'N'.
                   checkDigitByte >>= 3;                            // Keep only most significant 5 bits for index into unique digits
            return CheckDigits[checkDigitByte];
        }

        /// <summary>
        /// Each output character uses the high nibble of one hash byte, so length can be at most
        /// 32, the SHA-256 byte count. Example: byte 0xB7 gives 11, which selects 'R'.
        /// </summary>
        public static string GetUnlockCode(string serial, uint length)
        {
            Diagnostics.Assert(length > 0 && length <= 32);

            string unlockCode   = string.Empty;
            byte[] hashInput    = Encoding.UTF8.GetBytes(serial + HashSalt);
            byte[] hash         = Crypto.ComputeSha256(hashInput);

            for (int i = 0; i < length; i++)
            {
                unlockCode += UnlockDigits[hash[i] >> 4];
            }

            return unlockCode;
        }

        // If productCode comes back as 'unknown' even though valid passed back as true, it
        // means the serial is valid but from a developer.
        public static bool Validate(string serial, string unlock, out ProductCode productCode, out uint sequence, bool validateSequence)
        {
            productCode = ProductCode.Unknown;
            sequence    = 0;

            try
            {
                if (serial.IsNullOrBlank()) return false;

                // Upper-casing happens here so the check character and the unlock code are
                // computed from the same normalized text that Generate produces.
                serial = serial.Trim().ToUpper();

                var components = serial.Split('-');
                if (components.Length != 3) return false;

                var productCodeName = components[0];
                var checkDigit      = components[1];
                var sequenceString  = components[2];
                if (checkDigit.Length != 1) return false;

                // Check digit covers product code and sequence number.
                if (checkDigit[0] != GetCheckDigit(productCodeName + sequenceString)) return false;

                // When validateSequence is false, sequence stays 0 and a non-numeric sequence part
                // can still pass.
                if (validateSequence)
                    if (uint.TryParse(sequenceString, out sequence) == false)
                        return false;

                // An unrecognized product code with a correct check character leaves productCode
                // as Unknown but can still return true.
                if (productCodeName == KinnexCode)
                {
                    productCode = ProductCode.Kinnex;
                }
                else if (productCodeName == NorthstarCode)
                {
                    productCode = ProductCode.Northstar;
                }

                // A null unlock skips this comparison. Otherwise the comparison ignores case on
                // the unlock side.
                if ((unlock != null) && (unlock.ToUpper() != GetUnlockCode(serial, UnlockCodeLength))) return false;

                return true;
            }
            catch (Exception exc)
            {
                // Any exception along the way is reported and turns into a false result instead of
                // reaching the caller.
                Diagnostics.Fail("Internal error validating serial number", exc);

                return false;
            }
        }

        // Internal use only - accepts a product code followed by placeholder separators (e.g. "KNX---").
        public static bool ValidateInternal(string serial, out ProductCode productCode)
        {
            productCode = ProductCode.Unknown;

            if (serial.IsNullOrBlank()) return false;

            // Matches a "---" or "-*-" anywhere in the string, but the product code must sit at
            // the very start and is compared case-sensitively.
            if (serial.Contains("---") || serial.Contains("-*-"))
            {
                if (serial.StartsWith(KinnexCode))
                {
                    productCode = ProductCode.Kinnex;
                    return true;
                }
                else if (serial.StartsWith(NorthstarCode))
                {
                    productCode = ProductCode.Northstar;
                    return true;
                }
            }

            return false;
        }
    }
}
