/*
 * Converts between UInt32 values and text for WPF data binding, showing either decimal or
 * "0x"-prefixed hexadecimal. The display mode lives in the isHex field: ConvertBack sets it from
 * how the user typed the number, and later Convert calls format with it. So a value typed as
 * "0x1f" is shown back in hex, while "31" switches display to decimal. Unparsable input becomes 0
 * rather than an error.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using FrameworkExtensions;

namespace WindowsExtensions
{
    public class NumericStringConverter : IValueConverter
    {
        /// <summary>
        /// Display mode, false until ConvertBack first sees an "x" or "0x" prefix; it is shared by
        /// every binding that uses this converter instance.
        /// </summary>
        bool isHex;

        //Convert UInt to String
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value == null)
            {
                return null;
            }
            // Boxed values of any other type, null included, give null rather than an exception.
            if (!(value is UInt32))
            {
                return null;
            }
            var number = (UInt32)value;


            if (isHex)
            {
                // Zero is shown as a bare "0x" so a user who has just typed the prefix keeps
                // seeing it instead of "0x0".
                if (number == 0)
                {
                    return "0x";
                }
                // The template asks for lowercase hex digits, so 255 becomes "0xff".
                return "0x{0:x}".Using(number);
            }

            return value.ToString();
        }

        //Convert String Back to UInt

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var s = value as string;
            // Empty or whitespace-only text binds as 0 and leaves the display mode unchanged.
            if (s.IsNullOrBlank())
            {
                return 0u;
            }
            s = s.Trim().ToLower();

            if (s == "x")
            {
                isHex = true;
                return 0u;
            }

            // Either prefix switches later displays to hex, even when the digits that follow are
            // rejected.
            if (s.StartsWith("x") || s.StartsWith("0x"))
            {
                isHex = true;

                if (s.StartsWith("x"))
                {
                    if (s.Length == 1)
                    {
                        return 0u;
                    }
                    s = s.Substring(1);
                }
                else
                {
                    if (s.Length == 2)
                    {
                        return 0u;
                    }
                    s = s.Substring(2);
                }

                if (!s.HasOnly("0123456789abcdef"))
                {
                    return 0u;
                }

                // More than 8 hex digits cannot fit 32 bits: "ffffffff" parses to 4294967295,
                // while "100000000" returns 0.
                if (s.Length > 8)
                {
                    return 0u;
                }

                object x;
                try
                {
                    x = System.Convert.ToUInt32(s, 16);
                }
                catch
                {
                    x = 0u;
                }
                return x;
            }

            // Text without a prefix turns display back to decimal; negative, fractional or
            // too-large input fails TryParse and gives 0.
            isHex = false;

            UInt32 u;
            if (UInt32.TryParse(s, out u))
            {
                return u;
            }
            return 0u;
        }
    }
}
