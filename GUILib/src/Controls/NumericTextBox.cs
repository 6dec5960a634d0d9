/*
 * A text box for a whole number of type long kept within Minimum and Maximum. Each text change
 * only recolours the text, red when it does not parse or lies out of range. Losing focus, or
 * calling Update, parses it again with spaces removed, clamps it to the limits the Autofix flags
 * allow and rewrites it in Format. Value and WrongValue parse Text afresh on every read using
 * Style and Culture.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Globalization;

namespace GUILib.Controls
{
    public class NumericTextBox : TextBox
    {
        /// <summary>
        /// Off by default, unlike AutofixMaxConstraint: a value below Minimum is left as typed and
        /// shown red instead of being raised to Minimum.
        /// </summary>
        public bool AutofixMinConstraint = false;

        private long __Maximum = Int64.MaxValue;
        private long __Minimum = Int64.MinValue;
        /// <summary>
        /// N0 writes the number with group separators and no decimals, for example 1234567 as
        /// 1,234,567 under an English culture.
        /// </summary>
        private string __Format = "N0";
        public NumberStyles Style = NumberStyles.Number;
        public CultureInfo Culture = System.Globalization.CultureInfo.CurrentCulture;
        public bool AutofixMaxConstraint = true;

        public NumericTextBox():base()
        {
            LostFocus += new RoutedEventHandler(LostFocus_Event);
            TextChanged += new TextChangedEventHandler(NumericTextBox_TextChanged);
        }

        public long Maximum { get { return __Maximum; } set { __Maximum = value; } }
        public long Minimum { get { return __Minimum; } set { __Minimum = value; } }
        public string Format { get { return __Format; } set { __Format = value; } }
        public bool WrongValue
        {
            get
            {
                long result;
                bool parsed;
                // Parses Text as it stands, without the space removal done on focus loss.
                parsed = long.TryParse(this.Text, this.Style, this.Culture, out result);

                return (parsed == false) || (result < this.Minimum || result > this.Maximum);
            }
        }

        /// <summary>
        /// Null only when Text does not parse; an out-of-range number is still returned, so range
        /// must be checked through WrongValue.
        /// </summary>
        public long? Value
        {
            get
            {
                long result;
                if (long.TryParse(this.Text, this.Style, this.Culture, out result) == true)
                {
                    return result;
                }
                return null;
            }
        }

        public void Update()
        {
            // Lets code apply the focus-loss normalization after setting Text or the limits; the
            // handler does not read its arguments, so null is passed.
            LostFocus_Event(this, null);
        }

        private void LostFocus_Event(object sender, RoutedEventArgs e)
        {
            long result;
            if (long.TryParse(Text.Replace(" ", ""), this.Style, this.Culture, out result) == true)
            {
                // Trace with Minimum 10 and Maximum 100: 250 is clamped to 100 and written back as
                // "100". With min autofix off, 5 stays 5, fails the check below and is shown red
                // with the text untouched.
                if (this.AutofixMaxConstraint == true && result > this.Maximum)
                {
                    result = this.Maximum;
                }
                if (this.AutofixMinConstraint == true && result < this.Minimum)
                {
                    result = this.Minimum;
                }

                if (result > this.Maximum || result < this.Minimum)
                {
                    Foreground = Brushes.Red;
                    return;
                }

                // Writing Text raises TextChanged, whose check then passes, so the colour stays
                // black.
                this.Text = result.ToString(this.Format, this.Culture);
                Foreground = Brushes.Black;
            }
            else
            {
                Foreground = Brushes.Red;
            }
        }

        private void NumericTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (WrongValue == true)
            {
                Foreground = Brushes.Red;
                return;
            }

            Foreground = Brushes.Black;
        }
    }
}
