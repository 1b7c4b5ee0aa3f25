/*
 * Value converters for Xamarin.Forms bindings that turn bound text, or the resource string
 * App.GetResString finds for a key, into display text. The XAML variants replace the two-character
 * sequence backslash-n and "<br/>" with a fragment that closes the current Run, adds a LineBreak
 * and opens a new Run; CTextDataConverter uses Environment.NewLine instead. ConvertBack only casts
 * the value back to string.
 */
using System;
using Xamarin.Forms;
using System.Globalization;

namespace VTA
{
	public class CTextDataConverterXAML : IValueConverter
	{
		public object Convert(object value, Type targetType, object parameter, CultureInfo language)
		{
			String sText = (String)value;
			// Example: "a\nb" with a literal backslash becomes "a</Run><LineBreak/><Run>b".
			sText = sText.Replace("\\n", "</Run><LineBreak/><Run>");
			sText = sText.Replace("<br/>", "</Run><LineBreak/><Run>");
			return sText;
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo language)
		{
			return (string)value;
		}
	}

    public class CTextDataConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo language)
        {
            String sText = (String)value;
			sText = sText.Replace("\\n", Environment.NewLine);
			sText = sText.Replace("<br/>", Environment.NewLine);
            return sText;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo language)
        {
			return (string)value;
        }
    }


	public class CTextResConverterXAML : IValueConverter
	{
		public object Convert(object value, Type targetType, object parameter, CultureInfo language)
		{
			string sKey = (String)value;
			return App.GetResString (sKey, false).Replace ("\\n", "</Run><LineBreak/><Run>").Replace("<br/>", "</Run><LineBreak/><Run>");
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo language)
		{
			return (string)value;
		}
	}


    public class CTextResConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo language)
        {
			string sKey = (String)value;
			// Returns the resource text with no line-break replacement.
			return App.GetResString (sKey, true);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo language)
        {
			return (string)value;
        }
    }

	public class CTextResConverterFormatted : IValueConverter
	{
		/// <summary>
		/// Yields an empty string for any value.
		/// </summary>
		public object Convert(object value, Type targetType, object parameter, CultureInfo language)
		{
			return "";
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo language)
		{
			return (string)value;
		}
	}
}
