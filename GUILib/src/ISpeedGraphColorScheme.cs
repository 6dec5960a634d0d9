/*
 * Supplies every brush and pen a speed graph draws with, so its colors can be swapped as one set;
 * all members are get-only, and Drawing2D is imported for HatchBrush.
 */
using System.Drawing.Drawing2D;
using System.Drawing;

namespace GUILib
{
    public interface ISpeedGraphColorScheme
    {
        HatchBrush hgb { get;  }
        HatchBrush vgb { get; }
        Brush GuideCaptionBrush { get; }
        Pen GraphPen { get; }
        Pen HGuidePen { get; }
        Pen VGuidePen { get; }
        Pen DrawingLinePen { get; }
        Pen DrawingRectPen { get; }
        Brush MeasureBrush { get; }
        Brush ColorBackground { get; }

    }
}
