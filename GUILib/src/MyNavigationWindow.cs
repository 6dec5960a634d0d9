/*
 * Defines a NavigationWindow subclass that exposes routed commands and a set of string, bool and
 * Visibility dependency properties. It sets itself as its own DataContext so its content and
 * template can bind to these values. The same file also holds a value converter between numeric
 * strings and grouped integer text, and two immutable EventArgs types: one carries a width and
 * height, the other carries a mouse-button set, an LBA and a timeout.
 */
using System;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Navigation;
using System.Windows.Controls;
using System.Windows.Threading;
using ATADevices;

namespace GUILib
{
    public class MyNavigationWindow : NavigationWindow
    {
        static MyNavigationWindow()
        {
            // Set static constructor for control type
            DefaultStyleKeyProperty.OverrideMetadata(
                typeof(MyNavigationWindow),
                new FrameworkPropertyMetadata(
                typeof(MyNavigationWindow)));
        }
        #region Routed Commands

        /// <summary>
        /// These RoutedCommand instances carry no behaviour of their own. Executing one routes
        /// through the element tree to a matching CommandBinding.
        /// </summary>
        public static readonly RoutedCommand
            ResetCommand = new RoutedCommand();

        public static readonly RoutedCommand
            ReIdentifyCommand = new RoutedCommand();

        public static readonly RoutedCommand
            SpinDownCommand = new RoutedCommand();

        public static readonly RoutedCommand
            ChangeDriveCommand = new RoutedCommand();

        public static readonly RoutedCommand
            SelectAnotherDriveCommand = new RoutedCommand();

        public static readonly RoutedCommand
            ChangeDiskSenseUnitCommand = new RoutedCommand();

        public static readonly RoutedCommand
            CurrentWndCommand = new RoutedCommand();

        public static readonly RoutedCommand
            TerminalWndCommand = new RoutedCommand();

        public static readonly RoutedCommand
            OnlineManualCommand = new RoutedCommand();

        public static readonly RoutedCommand
            SendFeedbackCommand = new RoutedCommand();

        public static readonly RoutedCommand
            AboutCommand = new RoutedCommand();

        public static readonly RoutedCommand
            TorvirixForumsCommand = new RoutedCommand();

        public static readonly RoutedCommand
            ActivationInfoCommand = new RoutedCommand();

        #endregion

        #region DependencyProperty

        // CurrentDevice Attached Dependency Property
        public static readonly DependencyProperty CurrentDeviceProperty =
            DependencyProperty.RegisterAttached("CurrentDevice",
                typeof(string),
                typeof(MyNavigationWindow),
                new PropertyMetadata());

        // CurrentPort Attached Dependency Property
        public static readonly DependencyProperty CurrentPortProperty =
            DependencyProperty.RegisterAttached("CurrentPort",
                typeof(string),
                typeof(MyNavigationWindow),
                new PropertyMetadata());

        // CaseNumber Attached Dependency Property
        public static readonly DependencyProperty CaseNumberProperty =
            DependencyProperty.RegisterAttached("CaseNumber",
                typeof(string),
                typeof(MyNavigationWindow),
                new PropertyMetadata());

        /// <summary>
        /// Empty PropertyMetadata leaves the default at false for these bool properties.
        /// </summary>
        public static readonly DependencyProperty IsWndCurrentVisibleProperty =
            DependencyProperty.RegisterAttached("IsWndCurrentVisible",
                typeof(bool),
                typeof(MyNavigationWindow),
                new PropertyMetadata());

        public static readonly DependencyProperty IsWndTerminalVisibleProperty =
            DependencyProperty.RegisterAttached("IsWndTerminalVisible",
                typeof(bool),
                typeof(MyNavigationWindow),
                new PropertyMetadata());

        /// <summary>
        /// The default is Visible, so bound elements show until a value is set.
        /// </summary>
        public static readonly DependencyProperty VisibilityForCurrentModeProperty =
            DependencyProperty.RegisterAttached("VisibilityForCurrentMode",
                typeof(Visibility),
                typeof(MyNavigationWindow),
                new PropertyMetadata(Visibility.Visible));

        #endregion

        #region get-set methods

        // CurrentDeviceString get-set methods

        public static void SetCurrentDevice(DependencyObject element, String value)
        {
            element.SetValue(CurrentDeviceProperty, value);
        }

        public static String GetCurrentDevice(DependencyObject element)
        {
            return (String)element.GetValue(CurrentDeviceProperty);
        }

        // CurrentPortString get-set methods

        public static void SetCurrentPort(DependencyObject element, String value)
        {
            element.SetValue(CurrentPortProperty, value);
        }

        public static String GetCurrentPort(DependencyObject element)
        {
            return (String)element.GetValue(CurrentPortProperty);
        }

        // CaseNumberString get-set methods

        public static void SetCaseNumber(DependencyObject element, String value)
        {
            element.SetValue(CaseNumberProperty, value);
        }

        public static String GetCaseNumber(DependencyObject element)
        {
            return (String)element.GetValue(CaseNumberProperty);
        }

        #endregion

        #region normal getter-setter

        /// <summary>
        /// Although registered as attached properties, these are also read and written directly on
        /// the window instance, and bindings through the DataContext read them here.
        /// </summary>
        public String CurrentDeviceString
        {
            get
            {
                return (string)GetValue(CurrentDeviceProperty);
            }

            set
            {
                SetValue(CurrentDeviceProperty, value);
            }
        }

        public String CurrentPortString
        {
            get
            {
                return (string)GetValue(CurrentPortProperty);
            }

            set
            {
                SetValue(CurrentPortProperty, value);
            }
        }

        public String CaseNumber
        {
            get
            {
                return (string)GetValue(CaseNumberProperty);
            }

            set
            {
                SetValue(CaseNumberProperty, value);
            }
        }

        public bool IsWndCurrentVisible
        {
            get
            {
                return (bool)GetValue(IsWndCurrentVisibleProperty);
            }

            set
            {
                SetValue(IsWndCurrentVisibleProperty, value);
            }
        }

        public bool IsWndTerminalVisible
        {
            get
            {
                return (bool)GetValue(IsWndTerminalVisibleProperty);
            }

            set
            {
                SetValue(IsWndTerminalVisibleProperty, value);
            }
        }

        public Visibility VisibilityForCurrentMode
        {
            get
            {
                return (Visibility)GetValue(VisibilityForCurrentModeProperty);
            }

            set
            {
                SetValue(VisibilityForCurrentModeProperty, value);
            }
        }

        #endregion


        public MyNavigationWindow()
        {
            // Makes the window itself the binding source for its content and template.
            DataContext = this;
            // Display mode snaps glyph metrics to pixels, which affects text in this window and in
            // elements that inherit the setting.
            TextOptions.SetTextFormattingMode(this, TextFormattingMode.Display);
        }
    }

    [ValueConversion(typeof(double), typeof(string))]
    public class IntToLBAConv : IValueConverter
    {
        #region IValueConverter Members

        /// <summary>
        /// Only string input is parsed; null or any non-string returns the boxed int 0, not a
        /// double. Parsing uses NumberStyles.Number with the current culture, so "1,234" gives
        /// 1234.0 under an English culture. If TryParse fails, result is left at 0.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            var v = value as string;

            if (v == null)
                return 0;
            else
                {
                    double result;
                    Double.TryParse(v, System.Globalization.NumberStyles.Number,null, out result);
                    return result; 
                }
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Expects a boxed double, otherwise the cast throws. The value is truncated toward
            // zero and formatted with group separators, e.g. 1234567.9 becomes "1,234,567".
            double d = (double)value;
            return ((Int64)d).ToString("N0");
        }

        #endregion
    }

    /// <summary>
    /// Carries a width and height, in whatever units the raiser of the event uses, and is read-only
    /// after construction.
    /// </summary>
    public class ResizeEventArgs : EventArgs
    {
        private int width;
        private int height;

        public ResizeEventArgs(int Width, int Height)
        {
            width = Width;
            height = Height;
        }

        public int Width
        {
            get { return width; }
        }

        public int Height
        {
            get { return height; }
        }
    }

    /// <summary>
    /// Carries the mouse buttons as a WinForms MouseButtons value, an Int64 LBA and a timeout in
    /// milliseconds. All three are fixed at construction.
    /// </summary>
    public class GraphRecordArgs : EventArgs
    {
        private System.Windows.Forms.MouseButtons mouseButtons;
        private Int64 lba;
        private int timeout_ms;

        public GraphRecordArgs(System.Windows.Forms.MouseButtons mb, Int64 Lba, int TimeoutMs)
        {
            mouseButtons = mb;
            lba = Lba;
            timeout_ms = TimeoutMs;
        }

        public Int64 Lba
        {
            get { return lba; }
        }

        public int TimeoutMs
        {
            get { return timeout_ms; }
        }

        public System.Windows.Forms.MouseButtons MouseButtons
        {
            get { return mouseButtons; }
        }
    }
}
