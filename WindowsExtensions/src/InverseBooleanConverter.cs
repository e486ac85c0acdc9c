/*
 * Negates a bool for one-way bindings to bool targets.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace WindowsExtensions {
    [ValueConversion(typeof(bool), typeof(bool))]
    public class InverseBooleanConverter : IValueConverter {
        public object Convert (object value, Type targetType, object parameter, CultureInfo culture) {
            // Any target type other than bool throws, even a nullable bool.
            if (targetType != typeof(bool)) {
                throw new InvalidOperationException("The target must be a boolean");
            }
            // Unboxing throws if value is null or not a bool.
            return !(bool)value;
        }

        public object ConvertBack (object value, Type targetType, object parameter, CultureInfo culture) {
            throw new NotSupportedException();
        }
    }
}
