/*
 * Combines a text box and a hex check box into one input control whose text is checked with
 * SegmentPatternFill.ValidatePattern while hex mode is on. Key presses, text changes and checking
 * the box all run that check, which shows a message box on failure. Callers use IsValidHexText or
 * IsValidHexLength before reading the text to also require an even digit count.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace GUILib.Controls
{
	/// <summary>
	/// Interaction logic for TextBoxWithHex.xaml
	/// </summary>
	public partial class TextBoxWithHex : UserControl
	{
		public TextBoxWithHex()
		{
			this.InitializeComponent();
			tbText.PreviewKeyDown += tbText_PreviewKeyDown;
			tbText.TextChanged += tbText_TextChanged;
			cbHex.Checked += cbHex_Checked;
			cbHex.Unchecked += cbHex_Unchecked;
		}

		public string Text
		{
			get { return tbText.Text; }
			set { tbText.Text = value; }
		}

		public bool IsHex
		{
			get { return cbHex.IsChecked == true; }
			set { cbHex.IsChecked = value; }
		}

		/// <summary>
		/// returns true if the string containes
		/// only valid hex symbols.
		/// </summary>
		/// <param name="text"></param>
		/// <returns></returns>
		bool IsStringValid(string text)
		{			
			// Empty text passes without calling the validator, so clearing the box never shows a
			// message.
			bool isValid = true;
			if (text.Length == 0)
				return true;

			if (!SegmentPatternFill.ValidatePattern(text))
			{
				MessageBox.Show((string)this.TryFindResource("MB_SymbolsAllowedInHex"), (string)this.TryFindResource("MB_WrongInput_Caption"), MessageBoxButton.OK, MessageBoxImage.Hand);
				isValid = false;
			}
			return isValid;
		}

		/// <summary>
		/// Failing text is not rejected here; hex mode is switched off instead, so typed or pasted
		/// text stays in the box and the check box is cleared.
		/// </summary>
		void PerformHexCheck(RoutedEventArgs e)
		{
			if (cbHex.IsChecked == true)
			{
				if (!IsStringValid(tbText.Text))
				{
					e.Handled = true;
					cbHex.IsChecked = false;
				}
			}
		}
		
		protected override void OnGotFocus(RoutedEventArgs e)
		{
			base.OnGotFocus(e);
			tbText.Focus();
			Keyboard.Focus(tbText);
		}

		public bool IsValidHexText()
		{
            bool isValid = true;

			if (!IsStringValid(tbText.Text))
                return false;

			// Spaces are ignored when counting digits: "AB C" becomes "ABC", three digits, which
			// is odd and rejected, while "AB CD" gives four and passes.
			if (tbText.Text.Replace(" ", "").Length % 2 == 1)
                {
				MessageBox.Show((string)this.TryFindResource("MB_EvenAmountOfNumbers"), (string)this.TryFindResource("MB_WrongInput_Caption"), MessageBoxButton.OK, MessageBoxImage.Hand);
                isValid = false;
                }

		    return isValid;
            }

		public bool IsValidHexLength()
		    {
            bool isValid = true;

		    if (tbText.Text.Replace(" ", "").Length % 2 == 1)
		        {
				MessageBox.Show((string)this.TryFindResource("MB_EvenAmountOfNumbers"), (string)this.TryFindResource("MB_WrongInput_Caption"), MessageBoxButton.OK, MessageBoxImage.Hand);
                isValid = false;
		        }

		    return isValid;
		}

		void tbText_PreviewKeyDown(object sender, KeyEventArgs e)
		{
			if(cbHex.IsChecked == true)
			{
				if(e.KeyboardDevice.Modifiers != ModifierKeys.None)
					return;
				// Letter keys give one-character names such as "A", and top-row digits give names
				// such as "D7", which becomes "7"; longer names and other two-character names such
				// as "F5" are let through unchecked.
				string key = e.Key.ToString();
				if(key.Length > 2 || (key.Length == 2 && !key.StartsWith("D")))
					return;
				if(key.StartsWith("D") && key.Length == 2)
					key = key.Substring(1);
				if(!this.IsStringValid(key))
				{
					e.Handled = true;
					Keyboard.Focus(tbText);
				}
			}
		}

		void cbHex_Checked(object sender, RoutedEventArgs e)
		{
			this.PerformHexCheck(e);
			Keyboard.Focus(tbText);
		}

		void cbHex_Unchecked(object sender, RoutedEventArgs e)
		{
			Keyboard.Focus(tbText);
		}

		void tbText_TextChanged(object sender, TextChangedEventArgs e)
		{
			this.PerformHexCheck(e);
		}
	}
}
