/*
 * Converts text to a number shifted by the shared Additional offset, and converts a number back to
 * rounded text with the offset removed.
 */
using System;
using System.Globalization;
using Xamarin.Forms;

namespace AlreRa.Forms.Converters
{
    public class String2DoubleConverter : IValueConverter
    {
        /// <summary>
        /// Static, so one offset applies to every instance of this converter.
        /// </summary>
        public static double Additional = 0;

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Null or empty text gives 0. Otherwise "12" with Additional 1 gives 13.
            return string.IsNullOrEmpty(value as string) ? 0 : double.Parse(value as string) + Additional;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // 3.6 with Additional 0 gives "4". Zero or a non-double value gives empty text.
            if (value is double dValue && !dValue.Equals(0.0))
                return (Math.Round(dValue) - Additional).ToString();
            return string.Empty;
        }
    }
}
