/*
 * Value converters for XAML bindings: negating a bool, upper-casing text, testing for text,
 * wrapping a Color in a SolidColorBrush, and copying doubles into a DoubleCollection. Each
 * converter keeps no state, and those whose ConvertBack throws NotSupportedException serve one-way
 * bindings only.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Xamarin.Forms;

namespace Syvatec.Forms.Converters
{
    public class NegateBooleanConverter : IValueConverter
    {
        /// <summary>
        /// Anything but a true bool, including null or a non-bool value, gives true, and
        /// ConvertBack works the same way.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => !(value is bool b && b);
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => !(value is bool b && b);
    }

    public class StringToUpperCaseStringConverter : IValueConverter
    {
        /// <summary>
        /// Null stays null, and ToUpper uses the current culture rather than the culture argument.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => value?.ToString().ToUpper();
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => value;
    }

    /// <summary>
    /// True when the value has text.
    /// </summary>
    public class NoIsNullOrEmptyConverter : IValueConverter
    {
        /// <summary>
        /// Only null and "" count as empty, so " " or "0" gives true.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => !string.IsNullOrEmpty(value?.ToString());
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
    }

    public class ColorToSolidColorBrushValueConverter : IValueConverter
    {
        /// <summary>
        /// A value that is not a Color gives null.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => value is Color c ? new SolidColorBrush(c) : null;
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => (value as SolidColorBrush)?.Color;
    }

    /// <summary>
    /// A chart series' dash pattern as the DoubleCollection a shape's StrokeDashArray takes.
    /// </summary>
    public class StrokeDashArrayToDoubleCollectionValueConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var collection = new DoubleCollection();
            // A value that is not IEnumerable<double>, such as null or an int[], gives an empty
            // collection rather than null.
            if (value is IEnumerable<double> values)
                foreach (var v in values) collection.Add(v);
            return collection;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
    }
}
