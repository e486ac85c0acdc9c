// A stand-in for the 32feet.NET Bluetooth API, used because no package registry here serves it.
// Configured by the BLUETOOTH_STUB_DEVICES environment variable (format in StubDevices.cs).
// A 48-bit device address. ToString gives 12 upper-case hex digits without separators.

using System;
using System.Globalization;

namespace InTheHand.Net
{
    public sealed class BluetoothAddress
    {
        private readonly ulong value;

        private BluetoothAddress(ulong value)
        {
            this.value = value;
        }

        /// <summary>
        /// Parses "00:11:22:33:44:55" (':' or '-' between the bytes) or "001122334455".
        /// </summary>
        public static BluetoothAddress Parse(string text)
        {
            if (text == null)
            {
                throw new ArgumentNullException("text");
            }

            var digits = text.Trim();
            if (digits.Length == 17)
            {
                for (int k = 2; k < 17; k += 3)
                {
                    if (digits[k] != ':' && digits[k] != '-')
                    {
                        throw new FormatException("\"" + text + "\" is not a Bluetooth address.");
                    }
                }
                digits = digits.Replace(":", "").Replace("-", "");
            }

            ulong value;
            if (digits.Length != 12 ||
                !ulong.TryParse(digits, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out value))
            {
                throw new FormatException("\"" + text + "\" is not a Bluetooth address.");
            }

            return new BluetoothAddress(value);
        }

        public override string ToString()
        {
            return value.ToString("X12", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// "00:11:22:33:44:55", the form a device without a known name uses as its name.
        /// </summary>
        internal string ToColonString()
        {
            var hex = ToString();
            return string.Join(":", hex.Substring(0, 2), hex.Substring(2, 2), hex.Substring(4, 2),
                hex.Substring(6, 2), hex.Substring(8, 2), hex.Substring(10, 2));
        }

        public override bool Equals(object obj)
        {
            var other = obj as BluetoothAddress;
            return other != null && other.value == value;
        }

        public override int GetHashCode()
        {
            return value.GetHashCode();
        }

        public static bool operator ==(BluetoothAddress a, BluetoothAddress b)
        {
            if (ReferenceEquals(a, null))
            {
                return ReferenceEquals(b, null);
            }
            return a.Equals(b);
        }

        public static bool operator !=(BluetoothAddress a, BluetoothAddress b)
        {
            return !(a == b);
        }
    }
}
