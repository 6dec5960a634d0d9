/*
 * Button subclass that carries an image source and an image width and height as dependency
 * properties, so a control template can bind to them. Its static constructor points the default
 * style lookup at its own type, so the look comes from a style keyed by ImageButton rather than
 * the plain Button style.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace GUILib.Controls
{
    public class ImageButton : Button
    {
        static ImageButton()
        {
            // Without this override the control would pick up the ordinary Button template, which
            // has no use for the image properties.
            DefaultStyleKeyProperty.OverrideMetadata(typeof(ImageButton),
                new FrameworkPropertyMetadata(typeof(ImageButton)));
        }

        // Using a DependencyProperty as the backing store for ImageSource.  This enables animation, styling, binding, etc...
        public static readonly DependencyProperty ImageSourceProperty =
            DependencyProperty.Register("ImageSource",
            typeof(ImageSource),
            typeof(ImageButton),
            new FrameworkPropertyMetadata(null));
        public ImageSource ImageSource
        {
            get { return ((ImageSource)GetValue(ImageSourceProperty)); }
            set { SetValue(ImageSourceProperty, value); }
        }


        #region dependency properties
        /// <summary>
        /// Registered with no explicit default, so ImageWidth and ImageHeight read as 0.0 until a
        /// style, binding or caller sets them.
        /// </summary>
        public static readonly DependencyProperty ImageWidthProperty =
            DependencyProperty.Register("ImageWidth",
                typeof(double),           // Property type
                typeof(ImageButton),        // Property parent type
                new FrameworkPropertyMetadata((PropertyChangedCallback)null));

        public static readonly DependencyProperty ImageHeightProperty =
            DependencyProperty.Register("ImageHeight",
                typeof(double),
                typeof(ImageButton),
                new FrameworkPropertyMetadata((PropertyChangedCallback)null));

        public double ImageWidth
        {
            get
            {
                return ((double)GetValue(ImageWidthProperty));
            }

            set { SetValue(ImageWidthProperty, value); }
        }

        public double ImageHeight
        {
            get
            {
                return ((double)GetValue(ImageHeightProperty));
            }

            set { SetValue(ImageHeightProperty, value); }
        }
        #endregion
    }
}
