/*
 * Turns a nesting level into a left-only margin for WPF bindings, 19 units per level, so level 3
 * gives Thickness(57,0,0,0). Converting back is not supported.
 */
using System;
using System.Windows.Data;
using System.Windows;
using System.Globalization;
namespace GUILib.Controls.TreeListView
{

    public class LevelToIndentConverter : IValueConverter
    {
        private const double INDENT_SIZE = 19;

        #region IValueConverter Members

        public object Convert(object o, Type type, object parameter,
            CultureInfo culture)
        {
            if (o == null)
            {
                throw new ArgumentNullException("o");
            }

            // The value must be a boxed int, because the unboxing cast throws for any other type,
            // such as a long or a double.
            return new Thickness((int)o * INDENT_SIZE, 0, 0, 0);
        }

        public object ConvertBack(object o, Type type, object parameter,
            CultureInfo culture)
        {
            throw new NotSupportedException();
        }

        #endregion
    }
}
