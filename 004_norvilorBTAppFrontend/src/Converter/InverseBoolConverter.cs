/*
 * Maps true to false and anything else, including null or a non-bool, to true, the same way in
 * both directions.
 */
using System;
using System.Globalization;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace norvilor.BTApp.Frontend.Converter
{
    /// <summary>
    /// Negates a bool; used in XAML as a markup extension.
    /// </summary>
    public class InverseBoolConverter : IValueConverter, IMarkupExtension
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return !(value is bool b && b);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return !(value is bool b && b);
        }

        public object ProvideValue(IServiceProvider serviceProvider)
        {
            // Returns itself, so XAML can use the converter inline without declaring a resource.
            return this;
        }
    }
}
