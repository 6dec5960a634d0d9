/*
 * Provides the light palette for the speed graph, the counterpart of the dark scheme: a white
 * background, dark grey hatch over white for guide lines, a blue graph pen, a mid grey frame and
 * caption brush and black measurement text. All values live in static fields, so every instance
 * returns the same shared objects. A change made through one getter shows in all of them.
 */
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace GUILib
{
    public class WhiteColorScheme: ISpeedGraphColorScheme
    {
        /// <summary>
        /// A public static field, so reassigning it switches the background for all instances
        /// together.
        /// </summary>
        public static System.Drawing.Brush __ColorBackground = System.Drawing.Brushes.White;
        public System.Drawing.Brush ColorBackground
        {
            get { return __ColorBackground; }
        }

        private static HatchBrush __hgb = new HatchBrush(HatchStyle.LightVertical, System.Drawing.Color.FromArgb(63, 63, 63), System.Drawing.Color.White);
        public HatchBrush hgb
        {
            get { return __hgb; }
        }
        private static HatchBrush __vgb = new HatchBrush(HatchStyle.LightHorizontal, System.Drawing.Color.FromArgb(63, 63, 63), System.Drawing.Color.White);
        public HatchBrush vgb
        {
            get { return __vgb; }
        }

        /// <summary>
        /// These pens read __vgb and __hgb during static initialization, which runs in textual
        /// order; moving the hatch brushes below them would pass null to the Pen constructor.
        /// </summary>
        private static System.Drawing.Pen __VGuidePen = new System.Drawing.Pen(__vgb);
        public System.Drawing.Pen VGuidePen { get { return __VGuidePen; }}
        private static System.Drawing.Pen __HGuidePen = new System.Drawing.Pen(__hgb);
        public System.Drawing.Pen HGuidePen { get { return __HGuidePen; } }
        private static System.Drawing.Pen __graphPen = new System.Drawing.Pen(System.Drawing.Brushes.Blue);
        public System.Drawing.Pen GraphPen { get { return __graphPen; } }
        private static System.Drawing.Pen __drawingRectPen = new System.Drawing.Pen(System.Drawing.Color.FromArgb(128, 128, 128));
        public System.Drawing.Pen DrawingRectPen { get { return __drawingRectPen; } }
        private static System.Drawing.Pen __drawingLinePen = new System.Drawing.Pen(System.Drawing.Color.FromArgb(42, 42, 42));
        public System.Drawing.Pen DrawingLinePen { get { return __drawingLinePen; } }
        private static System.Drawing.Brush __guideCaptionBrush = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(128, 128, 128));
        public System.Drawing.Brush GuideCaptionBrush { get { return __guideCaptionBrush; } }
        private static System.Drawing.Brush __measureBrush = System.Drawing.Brushes.Black;
        public System.Drawing.Brush MeasureBrush { get { return __measureBrush; } }
    }
}
