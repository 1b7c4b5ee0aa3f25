/*
 * Xamarin.Forms binding converter that returns the bound numeric value minus one, as a double.
 */
using System;
using Xamarin.Forms;

namespace VTA
{
    public class CFontSizeConverter : IValueConverter
    {
        public object Convert(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo language)
        {
            double result = 0;
            // Any convertible input works: 14 gives 13, and null becomes 0, giving -1.
            double lValue = System.Convert.ToDouble(value);
            result = lValue - 1;

            return result;
        }

        public object ConvertBack(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo language)
        {
            return (double)value;
        }


    }
}
