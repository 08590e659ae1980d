/*
 * A WPF value converter that returns "1" or "0" depending on SerialKey.VerifyKey for the bound
 * string; ConvertBack always returns an empty string.
 */
namespace UVOutliner
{
    using System;
    using System.Globalization;
    using System.Windows.Data;

    public class SerialKeyChecker : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return (SerialKey.VerifyKey((string) value) ? "1" : "0");
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return "";
        }
    }
}
