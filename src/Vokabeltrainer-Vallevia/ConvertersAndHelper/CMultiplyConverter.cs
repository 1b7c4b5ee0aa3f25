/*
 * Binding converter that scales a positive double by the factor given as the string parameter; it
 * works one way only, since ConvertBack throws.
 */
using System;
using System.Globalization;
using Xamarin.Forms;

namespace VTA
{
    public class CMultiplyConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Zero or negative input returns int 1; 2.5 with parameter "4" gives 10.0.
            if ((double)value > 0)
            {
                return (double)value * Double.Parse((string)parameter);
            }
            return 1;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
