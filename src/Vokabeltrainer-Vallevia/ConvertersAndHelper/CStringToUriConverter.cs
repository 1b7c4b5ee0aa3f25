/*
 * Binding converter that turns a bound string into a relative or absolute Uri and hands a Uri back
 * unchanged on the way back.
 */
using System;
using Xamarin.Forms;

namespace VTA
{
    public class CStringToUriConverter : IValueConverter
    {
        public object Convert(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo language)
        {
            return new Uri((string)value, UriKind.RelativeOrAbsolute);
        }

        public object ConvertBack(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo language)
        {
            return (Uri)value;
        }
    }
}
