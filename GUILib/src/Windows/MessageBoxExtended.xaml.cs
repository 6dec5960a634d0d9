/*
 * Shows a modal message dialog with caller-chosen text, caption, optional system icon and buttons,
 * and returns which button closed it. Every static Show overload funnels into the full one, which
 * builds a new window, labels buttons from resources keyed "MessageBoxExtended_Button_" plus the
 * enum name, and blocks in ShowDialog. The window, the result and the close-permission flag are
 * static fields shared by all calls. CreateButton sets a fallback result and decides whether
 * closing without a button is allowed; a Win32 hook enforces that, and btn_Click records the
 * chosen button.
 */
using System;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;

namespace GUILib.Windows
{
	//
	// Extended version of the MessageBox
	// Supports various types of views for buttons
	// Supports various types of images (all the basic windows images are available)
	// Supports dynamic resize of the window (for very long messages or extra buttons)
	// Supports resource-based localization by developer
	//
	
	/// <summary>
	/// Interaction logic for MessageBoxExtended.xaml
	/// </summary>
	public partial class MessageBoxExtended : Window
	{
		#region User32 Import Constants
		private const UInt32 MF_BYCOMMAND = 0x00000000;
		private const UInt32 MF_GRAYED = 0x00000001;
		private const UInt32 MF_ENABLED = 0x00000000;
		
		private const uint SC_CLOSE = 0xF060;
		private const int WM_SHOWWINDOW = 0x00000018;
		private const int WM_CLOSE = 0x10;
		#endregion // User32 Import Constants
		#region User32 Import Functions
		[DllImport("user32.dll")]
		private static extern IntPtr GetSystemMenu(IntPtr hWnd, bool bRevert);
	
		[DllImport("user32.dll")]
		private static extern bool EnableMenuItem(IntPtr hMenu, uint uIDEnableItem, uint uEnable);
		#endregion // User32 Import Functions

		#region Static constructors
		/// <summary>
		/// __Grayed starts true only once, when the type is first used; after that each box
		/// inherits whatever value the last one left until CreateButton or btn_Click changes it.
		/// </summary>
		static MessageBoxExtended()
		{
			__Grayed = true;
		}
		#endregion // Static constructors

		#region Constructors
		public MessageBoxExtended()
		{
			InitializeComponent();
			// Show overwrites this with its defaultResult right after construction.
			__Result = MessageBoxExtendedResult.None;
		}
		#endregion // Constructors

		#region Methods
		#region ... WindowHandleSourceHook
		/// <summary>
		/// Always returns IntPtr.Zero, so its effect comes only through handled and the system
		/// menu. Setting handled on WM_CLOSE stops the window from processing the close while
		/// __Grayed is true.
		/// </summary>
		private IntPtr WindowHandleSourceHook(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
		{
			IntPtr systemMenu;

			switch ((uint)msg)
			{
				#region case WM_CLOSE:
				case WM_CLOSE:
					if (__Grayed == true)
					{
						handled = true;
					}
					break;
				#endregion // case WM_CLOSE
				#region case WM_SHOWWINDOW
				// Greys or enables the system menu Close item, and with it the title bar close
				// button, when the window is shown. Later changes to __Grayed reach only the
				// WM_CLOSE check, not the menu.
				case WM_SHOWWINDOW:
					systemMenu = GetSystemMenu(hwnd, false);
					if (systemMenu != IntPtr.Zero)
					{
						EnableMenuItem(systemMenu, SC_CLOSE, (__Grayed == true) ? MF_GRAYED : MF_ENABLED);
					}
					break;
				#endregion // case WM_SHOWWINDOW
			}
			return IntPtr.Zero;
		}
		#endregion // ... WindowHandleSourceHook
		#region ... CreateButton
		/// <summary>
		/// The first button added becomes the default and answers Enter. Its text also sets the
		/// result used if the box closes without a click: a first OK gives OK and allows closing,
		/// any Cancel gives Cancel and allows closing, and any other button greys closing unless
		/// Cancel is already the result. Trace: OK, Cancel ends with Cancel and closing allowed;
		/// Yes, No keeps defaultResult with closing greyed; OK, Yes ends with OK but greyed.
		/// </summary>
		private static System.Windows.Controls.Button CreateButton(string content)
		{
			System.Windows.Controls.Button button;

			button = new System.Windows.Controls.Button();

			button.Content = content;
			button.Margin = new Thickness(5.0);
			button.Width = 80.0;
			button.Height = 24.0;
			button.IsDefault = ((__Window.__ButtonsStackPanel.Children.Count == 0) ? true : false);
			button.Click += new RoutedEventHandler(btn_Click);

			if ((__Window.__ButtonsStackPanel.Children.Count == 0) && (content.Equals(__Window.FindResource("MessageBoxExtended_Button_OK").ToString()) == true))
			{
				__Result = MessageBoxExtendedResult.OK;
				__Grayed = false;
			}
			else if (content.Equals(__Window.FindResource("MessageBoxExtended_Button_Cancel").ToString()) == true)
			{
				__Result = MessageBoxExtendedResult.Cancel;
				__Grayed = false;
			}
			else if (__Result != MessageBoxExtendedResult.Cancel)
			{
				__Grayed = true;
			}
		
			return button;
		}
		#endregion // ... CreateButton
		#region ... CreateImage
		/// <summary>
		/// Converts a System.Drawing system icon to a WPF image by saving it as PNG into memory and
		/// decoding the first frame; None and unlisted values fall to the application icon.
		/// </summary>
		private static System.Windows.Media.ImageSource CreateImage(MessageBoxExtendedImage icon)
		{
			Icon systemIcon;
			Bitmap image;
			MemoryStream imageMemoryStream;
			PngBitmapDecoder decoder;

			switch (icon)
			{
				case MessageBoxExtendedImage.Asterisk:
					systemIcon = SystemIcons.Asterisk;
					break;
				case MessageBoxExtendedImage.Error:
					systemIcon = SystemIcons.Error;
					break;
				case MessageBoxExtendedImage.Exclamation:
					systemIcon = SystemIcons.Exclamation;
					break;
				case MessageBoxExtendedImage.Hand:
					systemIcon = SystemIcons.Hand;
					break;
				case MessageBoxExtendedImage.Information:
					systemIcon = SystemIcons.Information;
					break;
				case MessageBoxExtendedImage.Question:
					systemIcon = SystemIcons.Question;
					break;
				case MessageBoxExtendedImage.Shield:
					systemIcon = SystemIcons.Shield;
					break;
				case MessageBoxExtendedImage.Warning:
					systemIcon = SystemIcons.Warning;
					break;
				default:
					systemIcon = SystemIcons.Application;
					break;
			}

			image = systemIcon.ToBitmap();
			imageMemoryStream = new MemoryStream();
			image.Save(imageMemoryStream, System.Drawing.Imaging.ImageFormat.Png);
			// The bitmap is no longer needed once its PNG bytes are in the stream.
			image.Dispose();
			imageMemoryStream.Seek(0, SeekOrigin.Begin);
			// OnLoad decodes the image now, so the stream can be released.
			decoder = new PngBitmapDecoder(imageMemoryStream, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
			imageMemoryStream.Dispose();
			return decoder.Frames[0];
		}
		#endregion // ... CreateImage
		#region ... OnSourceInitialized
		/// <summary>
		/// The hook can only be attached once the HWND exists; attaching it here, before the window
		/// is shown, lets it receive the first WM_SHOWWINDOW.
		/// </summary>
		protected override void OnSourceInitialized(EventArgs e)
		{
			base.OnSourceInitialized(e);

			HwndSource source;
			source = PresentationSource.FromVisual(this) as HwndSource;
			if (source != null)
			{
				source.AddHook(new HwndSourceHook(WindowHandleSourceHook));
			}
		}
		#endregion // ... OnSourceInitialized
		#region ... Show (many overloaded)
		/// <summary>
		/// Overloads without a button list offer OK and Cancel, with no icon, a None default and an
		/// empty caption unless one is given.
		/// </summary>
		public static MessageBoxExtendedResult Show(string messageBoxText)
		{
			return Show(null, messageBoxText, "", MessageBoxExtendedImage.None, MessageBoxExtendedResult.None, MessageBoxExtendedButton.OK, MessageBoxExtendedButton.Cancel);
		}

		public static MessageBoxExtendedResult Show(string messageBoxText, string caption)
		{
			return Show(null, messageBoxText, caption, MessageBoxExtendedImage.None, MessageBoxExtendedResult.None, MessageBoxExtendedButton.OK, MessageBoxExtendedButton.Cancel);
		}

		public static MessageBoxExtendedResult Show(Window owner, string messageBoxText)
		{
			return Show(owner, messageBoxText, "", MessageBoxExtendedImage.None, MessageBoxExtendedResult.None, MessageBoxExtendedButton.OK, MessageBoxExtendedButton.Cancel);
		}

		public static MessageBoxExtendedResult Show(string messageBoxText, string caption, params MessageBoxExtendedButton[] buttons)
		{
			return Show(null, messageBoxText, caption, MessageBoxExtendedImage.None, MessageBoxExtendedResult.None, buttons);
		}

		public static MessageBoxExtendedResult Show(Window owner, string messageBoxText, string caption)
		{
			return Show(owner, messageBoxText, caption, MessageBoxExtendedImage.None, MessageBoxExtendedResult.None, MessageBoxExtendedButton.OK, MessageBoxExtendedButton.Cancel);
		}

		public static MessageBoxExtendedResult Show(string messageBoxText, string caption, MessageBoxExtendedImage icon, params MessageBoxExtendedButton[] buttons)
		{
			return Show(null, messageBoxText, caption, icon, MessageBoxExtendedResult.None, buttons);
		}

		public static MessageBoxExtendedResult Show(Window owner, string messageBoxText, string caption, params MessageBoxExtendedButton[] buttons)
		{
			return Show(owner, messageBoxText, caption, MessageBoxExtendedImage.None, MessageBoxExtendedResult.None, buttons);
		}

		public static MessageBoxExtendedResult Show(string messageBoxText, string caption, MessageBoxExtendedImage icon, MessageBoxExtendedResult defaultResult, params MessageBoxExtendedButton[] buttons)
		{
			return Show(null, messageBoxText, caption, icon, defaultResult, buttons);
		}

		public static MessageBoxExtendedResult Show(Window owner, string messageBoxText, string caption, MessageBoxExtendedImage icon, params MessageBoxExtendedButton[] buttons)
		{
			return Show(owner, messageBoxText, caption, icon, MessageBoxExtendedResult.None, buttons);
		}
		
		/// <summary>
		/// Requires non-empty text and non-null caption and buttons; an empty caption is allowed.
		/// </summary>
		public static MessageBoxExtendedResult Show(Window owner, string messageBoxText, string caption, MessageBoxExtendedImage icon, MessageBoxExtendedResult defaultResult, params MessageBoxExtendedButton[] buttons)
		{
			if ((messageBoxText == null) || (messageBoxText == ""))
			{
				throw new ArgumentException("MessageBoxExtended::Show() - messageBoxText is null or empty");
			}

			if (caption == null)
			{
				throw new ArgumentNullException("MessageBoxExtended::Show() - caption is null");
			}
			
			if (buttons == null)
			{
				throw new ArgumentNullException("MessageBoxExtended::Show() - buttons is null");
			}

			// No buttons given: the same as the overloads that take none.
			if (buttons.Length == 0)
			{
				buttons = new MessageBoxExtendedButton[] { MessageBoxExtendedButton.OK, MessageBoxExtendedButton.Cancel };
			}

			__Window = new MessageBoxExtended();

			__Window.Title = caption;
			__Window.__MessageTextBlock.Text = messageBoxText;
			// Set after the constructor's None and before the buttons, so CreateButton can still
			// replace it with OK or Cancel.
			__Result = defaultResult;

			if (owner != null)
			{
				__Window.Owner = owner;
			}

			if (icon == MessageBoxExtendedImage.None)
			{
				// Hide image and its column
				__Window.__ContentGrid.ColumnDefinitions.RemoveAt(0);
			}
			else
			{
				__Window.__MessageImage.Source = CreateImage(icon);
			}

			foreach (MessageBoxExtendedButton button in buttons)
			{
				// Each button's enum name must have a resource with that suffix, or FindResource
				// throws; the resource text becomes the label.
				__Window.__ButtonsStackPanel.Children.Add(CreateButton(__Window.FindResource("MessageBoxExtended_Button_" + button.ToString()).ToString()));
			}
			// Index 0 exists because buttons is never empty by this point.
			__Window.__ButtonsStackPanel.Children[0].Focus();

			// Blocks until the window closes; __Result then holds the clicked choice or the
			// fallback set above.
			__Window.ShowDialog();

			return __Result;
		}
		#endregion // ... Show (many overloaded)
		#region ... btn_Click
		/// <summary>
		/// Content is compared by reference with each resource object. This matches because
		/// CreateButton set Content from the same resource's ToString, which for a string resource
		/// is that string itself.
		/// </summary>
		private static void btn_Click(object sender, RoutedEventArgs e)
		{
			object buttonContent;

			buttonContent = ((System.Windows.Controls.Button)sender).Content;

			if (buttonContent == __Window.FindResource("MessageBoxExtended_Button_Yes"))
			{
				__Result = MessageBoxExtendedResult.Yes;
			}
			else if (buttonContent == __Window.FindResource("MessageBoxExtended_Button_No"))
			{
				__Result = MessageBoxExtendedResult.No;
			}
			else if (buttonContent == __Window.FindResource("MessageBoxExtended_Button_Cancel"))
			{
				__Result = MessageBoxExtendedResult.Cancel;
			}
			else if (buttonContent == __Window.FindResource("MessageBoxExtended_Button_OK"))
			{
				__Result = MessageBoxExtendedResult.OK;
			}
			else if (buttonContent == __Window.FindResource("MessageBoxExtended_Button_YesToAll"))
			{
				__Result = MessageBoxExtendedResult.YesToAll;
			}
			else if (buttonContent == __Window.FindResource("MessageBoxExtended_Button_NoToAll"))
			{
				__Result = MessageBoxExtendedResult.NoToAll;
			}
			else
			{
				// A label matching none of the six resources gives None.
				__Result = MessageBoxExtendedResult.None;
			}

			// Cleared before Close so the hook does not swallow this close request.
			__Grayed = false;

			__Window.Close();
		}
		#endregion // ... btn_Click
		#region ... Window_KeyDown
		/// <summary>
		/// Escape leaves __Result untouched, so the box returns the fallback set by Show and
		/// CreateButton.
		/// </summary>
		private void Window_KeyDown(object sender, KeyEventArgs e)
		{
			if (e.Key == Key.Escape)
			{
				__Window.Close();
			}
		}
		#endregion // ... Window_KeyDown
		#endregion // Methods
		#region Static fields
		/// <summary>
		/// Shared by every Show call; a new call replaces __Window and resets __Result.
		/// </summary>
		private static MessageBoxExtendedResult __Result;
		private static MessageBoxExtended __Window;
		private static bool __Grayed;
		#endregion // Static fields
	}
}
