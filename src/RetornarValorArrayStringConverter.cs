/*
 * WPF converter that returns one entry of a row's string array, picked by the int index passed as
 * ConverterParameter.
 */
using System;
using System.Windows.Data;

namespace SQLComandoExecutator
{
    public class RetornarValorArrayStringConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // A value that is not a string[], a parameter that is not an int, or an index past the
            // end yields an empty string instead of throwing.
            if (value == null || !(value is string[]) || parameter == null || !(parameter is int))
                return string.Empty;

            var index = (int)parameter;
            var values = value as string[];
            if (values.GetUpperBound(0) < index) return string.Empty;
            return values[index];
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return string.Empty;
        }
    }
}
