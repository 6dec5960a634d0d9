/*
 * Maps an IOMode to a check box state and back: only SConv_Blockx16 converts to true, and
 * converting back yields SConv_Blockx16 for true or Byte for false.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace GUILib.Converters
{
    [ValueConversion(typeof(ATADevices.IOMode), typeof(bool))]
    public class IOModeToBoolConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            ATADevices.IOMode mode = (ATADevices.IOMode)value;
            return mode == ATADevices.IOMode.SConv_Blockx16 ? true : false;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            bool boolV = System.Convert.ToBoolean(value);
            // Any other mode shows as false and comes back as Byte, so the round trip is lossy; a
            // null value converts back as false.
            return boolV ? ATADevices.IOMode.SConv_Blockx16 : ATADevices.IOMode.Byte;
        }
    }
}
