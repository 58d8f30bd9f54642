using System;
using System.Globalization;
using System.Linq;
using Xamarin.Forms;

namespace norvilor.BTApp.Frontend.Converter
{
    /// <summary>
    /// Turns an enum value into the list of all values of its type, for a picker's ItemsSource.
    /// </summary>
    public class EnumToListConverter : IValueConverter
    {
        public static EnumToListConverter Instance { get; } = new EnumToListConverter();

        /// <summary>
        /// A null value has no type to list, so it gives null (an empty picker).
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value == null || !value.GetType().IsEnum)
            {
                return null;
            }
            return Enum.GetValues(value.GetType()).Cast<object>().ToList();
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
