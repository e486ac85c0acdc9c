/*
 * Maps bool binding values to one of two values of any type. Fixed variants cover Visibility,
 * Color and Brush, and a separate converter hides a control when a double is zero.
 */
using System;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using System.Globalization;
namespace WindowsExtensions {
    public class BooleanConverter<T> : IValueConverter {
        public BooleanConverter (T trueValue, T falseValue) {
            True  = trueValue;
            False = falseValue;
        }

        public T True { get; set; }

        public T False { get; set; }

        /// <summary>
        /// Only a boxed true yields True; false, null or any non-bool value yields False.
        /// </summary>
        public virtual object Convert (
            object    value,
            Type      targetType,
            object    parameter,
            CultureInfo culture) =>
            value is bool && (bool)value ? True : False;

        /// <summary>
        /// Maps back by equality with True, so any other T, including False, gives false. When True
        /// and False are equal, both map back to true.
        /// </summary>
        public virtual object ConvertBack (
            object    value,
            Type      targetType,
            object    parameter,
            CultureInfo culture) =>
            value is T && ((T)value).Equals(True);
    }

    public class BooleanToVisibilityConverter : BooleanConverter<Visibility> {
        public BooleanToVisibilityConverter () : base (Visibility.Visible, Visibility.Collapsed) { }
    }

    public class DoubleToVisibilityConverter : IValueConverter {
        public object Convert (
            object    value,
            Type      targetType,
            object    parameter,
            CultureInfo culture) {
            if (value is double) {
                // Only an exact 0.0 collapses; a tiny nonzero value or NaN stays Visible, and a
                // non-double value returns null.
                return ((double)value == 0.0) ? Visibility.Collapsed : Visibility.Visible;
            }
            return null;
        }

        public virtual object ConvertBack (
            object    value,
            Type      targetType,
            object    parameter,
            CultureInfo culture) {
            return null;
        }
    }

    public class BooleanToColorConverter : BooleanConverter<Color> {
        public BooleanToColorConverter () : base(Colors.Black, Colors.Black) { }
    }

    public class BooleanToBrushConverter : BooleanConverter<Brush> {
        public BooleanToBrushConverter () : base (Brushes.Black, Brushes.Black) { }
    }
}
