/*
 * WPF value converters for bindings: booleans and "has a value" tests become Visible or Collapsed,
 * booleans are negated, and integers get thousands grouping. The two visibility converters accept
 * a parameter of "invert", which flips the test before it is mapped.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace EZSearchSets.Utilities
{
    public sealed class BoolToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Anything that is not a bool, null included, counts as false, so it shows Collapsed
            // unless inverted.
            bool b = value is bool && (bool)value;
            // A parameter of "invert" turns True into Collapsed
            if (string.Equals(parameter as string, "invert", StringComparison.OrdinalIgnoreCase)) b = !b;
            return b ? Visibility.Visible : Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Any value other than Visible, such as Collapsed or Hidden, converts back to false;
            // the invert parameter is not applied in this direction.
            return value is Visibility && (Visibility)value == Visibility.Visible;
        }
    }

    public sealed class HasValueToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            bool hasValue;
            // Only null, an empty string and the int 0 count as empty. Anything else, such as a
            // double 0.0 or an empty collection, counts as a value.
            switch (value)
            {
                case null: hasValue = false; break;
                case string s: hasValue = s.Length > 0; break;
                case int i: hasValue = i != 0; break;
                default: hasValue = true; break;
            }
            if (string.Equals(parameter as string, "invert", StringComparison.OrdinalIgnoreCase)) hasValue = !hasValue;
            return hasValue ? Visibility.Visible : Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    public sealed class InverseBoolConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Non-bool input yields true; both directions use the same negation.
            return !(value is bool && (bool)value);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return !(value is bool && (bool)value);
        }
    }

    public sealed class ThousandsConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // An int such as 12345 becomes "12,345" in a culture that groups digits with commas.
            // Other types, long included, pass through unchanged.
            return value is int ? ((int)value).ToString("N0", CultureInfo.CurrentCulture) : value;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
