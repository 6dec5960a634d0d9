using System;
using System.Windows;
using System.Windows.Controls;

namespace GUILib.Controls
{
    /// <summary>
    /// Interaction logic for ClosableMessageBar.xaml
    /// </summary>
    public partial class ClosableMessageBar : UserControl
    {
        #region Public Events
        public event EventHandler Close;
        /// <summary>
        /// This event is static, so every subscriber is notified no matter which bar was clicked.
        /// Only the clicked bar hides itself.
        /// </summary>
        public static event EventHandler CloseAll;
        public event EventHandler Click;
        #endregion
        #region Ctor
        public ClosableMessageBar()
        {
            InitializeComponent();
        }
        #endregion
        #region Public Property
        public string Text
        {
            get
            {
                if (this.LinkUrl.Inlines.FirstInline != null)
                    return ((System.Windows.Documents.Run)this.LinkUrl.Inlines.FirstInline).Text;
                else
                    return "";
            }
            set
            {
                // Empty text is rejected, so the link can never be cleared through this property.
                if (string.IsNullOrEmpty(value))
                    throw new ArgumentException(null, "value");
                else
                {
                    this.LinkUrl.Inlines.Clear();
                    this.LinkUrl.Inlines.Add(value);
                }
            }
        }

        public string Url
        {
            get
            {
                // Reading this before Url has been set throws, because NavigateUri is still null.
                return this.LinkUrl.NavigateUri.AbsoluteUri;
            }
            set
            {
                if (string.IsNullOrEmpty(value))
                    throw new ArgumentException(null, "value");
                else if (!Uri.IsWellFormedUriString(value, UriKind.Absolute))
                    throw new ArgumentException("URI is not well formed: " + value);
                else
                    this.LinkUrl.NavigateUri = new Uri(value);
            }
        }
        #endregion
        #region Event handlers
        private void LinkUrl_Click(object sender, RoutedEventArgs e)
        {
            // just forwards the event
            EventHandler handler = this.Click;
            if (handler != null)
                handler(sender, e);
        }

        private void CloseAllLink_Click(object sender, RoutedEventArgs e)
        {
            if (MessageBox.Show((string)this.TryFindResource("MB_AreYouSureToCloseAllMessageBars"), (string)this.TryFindResource("MB_AreYouSureToCloseAllMessageBars_Caption"),
                                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;

            this.Visibility = Visibility.Collapsed;
            
            // fires event
            EventHandler handler = CloseAll;
            if (handler != null)
                handler(sender, e);
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            this.Visibility = Visibility.Collapsed;

            // fires event
            EventHandler handler = this.Close;
            if (handler != null)
                handler(sender, e);
        }
        #endregion

        #region Helper Methodes
        /// <summary>
        /// This helper function displays this messagebar control to the user, as well as registers the onCloseHandler.
        /// If isVisible equals false, the control will not be visible and the onCloseHandler will be ignored. This is
        /// useful if you want to keep a control declared in the XAML-file but will only display it when required.
        /// </summary>
        /// <param name="isVisible">true = control is visible, false = invisible</param>
        /// <param name="onCloseHandler">Handler that gets called as soon as the user clicks the 'X' button</param>
        public void Install(bool isVisible, EventHandler onCloseHandler)
        {
            // The handler is required even when isVisible is false, where it is not used.
            if (onCloseHandler == null)
                throw new ArgumentNullException("onCloseHandler");

            if (isVisible)
            {
                this.Visibility = Visibility.Visible;
                // Each visible Install adds another subscription. Installing twice runs the
                // handler twice on close.
                this.Close += onCloseHandler;
            }
            else
                this.Visibility = Visibility.Collapsed;
        }
        #endregion
    }
}
