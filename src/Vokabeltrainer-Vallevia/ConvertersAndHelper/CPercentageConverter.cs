/*
 * Binding converter that scales a numeric bound value by a factor passed as the converter
 * parameter string.
 */
using System;
using Xamarin.Forms;

namespace VTA
{
    public class CPercentageConverter : IValueConverter
    {
        public object Convert(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo language)
        {
            double result = 0;
            double lValue = System.Convert.ToDouble(value);
            // A decimal comma is accepted: "0,5" becomes "0.5" and is parsed invariantly, so value
            // 200 gives 100. ConvertBack returns the value unscaled.
            double lParam = System.Convert.ToDouble(((string)parameter).ToString().Replace(",", "."), System.Globalization.CultureInfo.InvariantCulture);
            result = lValue * lParam;

            return result;
        }

        public object ConvertBack(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo language)
        {
            return (double)value;
        }


    }
}
