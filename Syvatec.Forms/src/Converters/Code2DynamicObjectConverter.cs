using System;
using System.Collections;
using System.Globalization;
using System.Linq;
using Syvatec.Forms.Models;
using Xamarin.Forms;

namespace Syvatec.Forms.Converters
{
    /// <summary>
    /// Between a stored code and the DynamicObject of the choices (the parameter) whose "code"
    /// holds it.
    /// </summary>
    public class Code2DynamicObjectConverter : IValueConverter
    {
        protected virtual string Key => "code";

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value == null) return null;
            return (parameter as IEnumerable)?.OfType<DynamicObject>().FirstOrDefault(i => i[Key]?.ToString() == value.ToString());
        }

        /// <summary>
        /// The stored code of a choice: a DynamicObject's field, or the same field of a jsonRecord
        /// (the capture wizard's country, province, city and zip code lists); a field's own item
        /// (jsonEnumerateditem) is stored by the wizard as its 1-based position in the choices.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is jsonRecord record)
                return Key == "id" ? record.id : record.code;
            if (value is jsonEnumerateditem item)
                return ((parameter as IList)?.IndexOf(item) + 1)?.ToString();
            return (value as DynamicObject)?[Key]?.ToString();
        }
    }

    /// <summary>
    /// Between a stored id and the DynamicObject of the choices whose "id" holds it.
    /// </summary>
    public class Id2DynamicObjectConverter : Code2DynamicObjectConverter
    {
        protected override string Key => "id";
    }
}
