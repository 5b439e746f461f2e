/*
 * Returns true when the bound value is the same object as the binding context of the ViewCell
 * passed as the converter parameter; converting back is not supported.
 */
using System;
using System.Globalization;
using Xamarin.Forms;

namespace AlreRa.Forms.Converters
{
    public class IsSelectedConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Object == compares references here, so an equal but distinct copy gives false, and
            // the parameter must be a ViewCell.
            return value != null && value == ((ViewCell)parameter).View.BindingContext;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
