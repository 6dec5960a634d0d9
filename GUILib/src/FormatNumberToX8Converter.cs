/*
 * One-way binding converter that shows long and ulong values as uppercase hex padded to at least
 * eight digits; other types fall back to ToString.
 */
using System;
using System.Windows.Data;

namespace GUILib
{
    public class FormatNumberToX8Converter : IValueConverter
    {
        public object Convert(object value,Type targetType,object parameter, System.Globalization.CultureInfo culture)
        {
            if( value == null )
                throw new ArgumentNullException("value");
            // Exact type match: 255L gives "000000FF" and -1L gives sixteen F digits, but an int
            // 255 gives "255".
            if (value.GetType() == typeof(long))
                return ((long)value).ToString("X8");
            if (value.GetType() == typeof(ulong))
                return ((ulong)value).ToString("X8");
            return value.ToString();
        }
        public object ConvertBack(object value,Type targetType,object parameter,System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
