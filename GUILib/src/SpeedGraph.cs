/*
 * Draws a line graph of a sampled value over a position range from 0 to MaxX, with guides,
 * captions and an optional cursor line. AddValue stores each sample in a buffer indexed by block
 * (X / BlockSize). It then rebuilds only the pixel columns that the block touches, as a left and
 * right Y per column. When CheckScale sees a changed horizontal or vertical scale, ReScaleGraph
 * rebuilds every column and the guides instead. GetRoundData reduces the samples behind one column
 * to one or two values. OnPaint joins the vertices and treats the Y values -1 and -2 as gaps. MaxX
 * and BlockSize must be set and non-zero before the first AddValue.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace GUILib
{
    public class SpeedGraph : Control
    {
        /// <summary>
        /// This is the length of the sample buffer. AddValue drops any sample whose block index X /
        /// BlockSize reaches it.
        /// </summary>
        public const int MAX_GRAPH_DATA = 100000;
        /// <summary>
        /// This sentinel marks the slot next to the newest sample in the buffer and in the vertex
        /// arrays. GetRoundData reports a column as unknown if the column covers this slot, so the
        /// line breaks there.
        /// </summary>
        private const int UNKNOWN_VALUE = -1;
        /// <summary>
        /// This marks a buffer slot that has never been filled. Averaging and min/max scans ignore
        /// it.
        /// </summary>
        private const int SKIPPED_VALUE = -2;
        /// <summary>
        /// The vertex arrays are indexed by pixel column and also at column + 1, so the drawing
        /// rectangle must stay narrower than this.
        /// </summary>
        private const int MAX_GRAPH_VERTEX = 5000;
        private const int MAX_HORIZONTAL_GUIDES = 10;
        private const int MAX_VERTICAL_GUIDES = 5;

        private const string FONT_FAMILY = "Tahoma";
        private const int FONT_SIZE = 8;

        /// <summary>
        /// Each pixel column i has two vertices sharing X = i + DrawingRect.X. The left Y comes
        /// from ny1 and the right Y from ny2 of GetRoundData, so a column can show a vertical step.
        /// </summary>
        private PointF[] __GraphVertexLeft;
        private PointF[] __GraphVertexRight;
        private DataPoint[] __GraphData;

        private ISpeedGraphColorScheme __ColorScheme = new BlackColorScheme();
        private uint __BlockSize;
        private long __MaxX;
        private long __MaxY;
        /// <summary>
        /// This is a floor for the vertical range. If it is not -1 and exceeds the measured maximum
        /// plus headroom, GetCurrentVScale uses it as MaxY.
        /// </summary>
        private long __MinMaxY = -1;
        private int HGuidesCount;
        private int VGuidesCount;

        private PointF lastPoint = new PointF(0, 0);
        private PointF newPoint = new Point(0, 0);
        private Rectangle __DrawingRect = new Rectangle();
        private Rectangle __GraphBorder = new Rectangle();

        /// <summary>
        /// These hold the Y pixel positions and the value captions of the horizontal guides. They
        /// have room for 11 entries, which is the most ReCalcGuides can produce.
        /// </summary>
        private int[] HGuides;
        private long[] HGuideCaptions;
        private int[] VGuides;
        private float __CurrentVScale;
        private float __CurrentHScale;

        /// <summary>
        /// These are the measured size of "0" in the control font. The margins are given in
        /// multiples of them.
        /// </summary>
        private float FontChrWidth;
        private float FontChrHeight;

        private bool showCurrentPosition;
        
        /// <summary>
        /// This smoothing state carries over between AddValue calls. ReScaleGraph keeps its own
        /// local copy instead.
        /// </summary>
        private long __LastNotCorrectedX;
        private float __LastNotCorrectedValue;

        private CursorDirection __LastCursorDirection;

        private bool showMaximums;
        private bool useCustomMeasure;

        /// <summary>
        /// The Y captions are divided by this value. RecalcMeasures sets it, except that a custom
        /// measure forces it to 1.
        /// </summary>
        private int devider = 1;
        private string measure = "";
        private bool minimalView;

        /// <summary>
        /// These margins are counted in characters (left/right) and text lines (top/bottom). They
        /// only take effect on the next OnSizeChanged.
        /// </summary>
        public int LEFT_MARGIN = 7;
        public int TOP_MARGIN = 1;
        public Single BOTTOM_MARGIN = 1.5f;
        public int RIGHT_MARGIN = 7;

        /// <summary>
        /// The X-axis captions are divided by this value. A value of 0 suppresses those captions.
        /// </summary>
        private double vGuideCaptionDevider = 1.0;
        private string horizontalMeasure = "";


        public bool MinimalView
        {
            get { return minimalView; }
            set
            {
                minimalView = value;
                // Calling OnSizeChanged recomputes the drawing rectangle for the new mode. The
                // explicit ReScaleGraph then rebuilds the vertices even when CheckScale found no
                // scale change.
                OnSizeChanged(new System.EventArgs());
                ReScaleGraph();
                Invalidate();
            }
        }

        public string HorizontalMeasure
        {
            get { return horizontalMeasure; }
            set { horizontalMeasure = value; }
        }

        public double VGuideCaptionDevider
        {
            get { return vGuideCaptionDevider; }
            set { vGuideCaptionDevider = value; }
        }

        public SpeedGraph()
        {
            // Double buffering, together with the empty OnPaintBackground, lets OnPaint fill and
            // draw the invalid area in one pass.
            DoubleBuffered = true;
            __GraphData = new DataPoint[MAX_GRAPH_DATA];
            ClearValues();
            HGuides = new int[MAX_HORIZONTAL_GUIDES+1];
            HGuideCaptions = new long[MAX_HORIZONTAL_GUIDES+1];
            VGuides = new int[MAX_VERTICAL_GUIDES+1];
            Font = new Font(new FontFamily(FONT_FAMILY), FONT_SIZE);
            // The width and height of "0" are measured once here and then used as the unit for
            // margins and caption offsets.
            using (Graphics g = this.CreateGraphics())
            {
                SizeF textSize = g.MeasureString("0", Font);
                FontChrWidth = textSize.Width;
                FontChrHeight = textSize.Height;
            }
        }

        /// <summary>
        /// Marks every sample as unfilled and reallocates both vertex arrays with every Y set to
        /// UNKNOWN_VALUE. It neither recomputes scales nor invalidates, so the caller must trigger
        /// a redraw.
        /// </summary>
        public void ClearValues()
        {
            for (int i = 0; i < MAX_GRAPH_DATA; i++)
            {
                __GraphData[i].Value = SKIPPED_VALUE;
            }

            __GraphVertexLeft = new PointF[MAX_GRAPH_VERTEX];
            __GraphVertexRight = new PointF[MAX_GRAPH_VERTEX];
            for (int i = 0; i < MAX_GRAPH_VERTEX; i++)
            {
                __GraphVertexLeft[i].Y = UNKNOWN_VALUE;
                __GraphVertexRight[i].Y = UNKNOWN_VALUE;
            }
        }

        public void AddValue(DataPoint new_value, CursorDirection cursorDirection)
        {
            __LastCursorDirection = cursorDirection;
            // These are the pixel columns spanned by the block [X, X+BlockSize). With Width 500,
            // MaxX 1,000,000, BlockSize 4096 and X 12288, firstColumn = 6 and lastColumn = 8, and
            // the buffer index is 3.
            long firstColumn = new_value.X * __DrawingRect.Width / __MaxX;
            long lastColumn = (new_value.X + __BlockSize) * __DrawingRect.Width / __MaxX;
            // A sample beyond the buffer is ignored without a redraw. The column values computed
            // above are simply discarded.
            if (new_value.X / __BlockSize >= MAX_GRAPH_DATA)
            {
                return;
            }

            ref DataPoint graphPoint = ref __GraphData[new_value.X / __BlockSize];
            graphPoint = new_value;
            // Marking the neighbouring slot ahead of the cursor's movement as unknown makes the
            // line end at the newest sample. Stale data further along stays out of that column.
            if (cursorDirection == CursorDirection.Forward && (new_value.X / __BlockSize) + 1 < MAX_GRAPH_DATA)
            {
                __GraphData[(new_value.X / __BlockSize) + 1].Value = UNKNOWN_VALUE;
            } else if (cursorDirection == CursorDirection.Backward && new_value.X / __BlockSize > 0)
            {
                __GraphData[Math.Max((new_value.X / __BlockSize) - 1, 0)].Value = UNKNOWN_VALUE;
            }

            // When the scale changed, ReScaleGraph has already rebuilt every column, the new
            // sample included, so nothing more is needed here.
            if (CheckScale())
            {
                return;
            }

            // Moving forward across several columns, the previous column is recomputed too, so
            // that its join with the new data is smoothed. In the example above, columns 5 to 8
            // are rebuilt.
            if (firstColumn != lastColumn && firstColumn > 0 && cursorDirection == CursorDirection.Forward)
            {
                firstColumn--;
            }

            for (long i = firstColumn; i <= lastColumn && i < __DrawingRect.Width; i++)
            {
                __GraphVertexLeft[i].X = i + __DrawingRect.X;
                __GraphVertexRight[i].X = i + __DrawingRect.X;
                
                long ny1;
                long ny2;
                // A column covers data positions i*HScale up to (i+1)*HScale. At HScale 2000,
                // column 6 covers 12000 to 14000.
                GetRoundData((long)(i * __CurrentHScale), (long)((i + 1) * __CurrentHScale), out ny1, out ny2);
                bool full = false;
                if (ny1 == ny2)
                {
                    full = true;
                }

                // A negative result (-1 or -2) is stored as the Y itself, so OnPaint can tell it
                // apart as a gap.
                if (ny1 < 0)
                {
                    __GraphVertexLeft[i].Y = ny1;
                    __GraphVertexRight[i].Y = ny1;
                }
                else
                {
                    __GraphVertexLeft[i].Y = ((__DrawingRect.Y + __DrawingRect.Height) - (ny1 * __CurrentVScale)) - 1;

                    // This removes one-pixel jitter. If the left Y differs by exactly one whole
                    // pixel from the previous right Y, lies within a pixel of the last uncorrected
                    // right Y, and that uncorrected value is at most 3 columns back, the left
                    // vertex snaps to the previous right Y.
                    if ((i > 0) && (Math.Abs((int)__GraphVertexLeft[i].Y - (int)__GraphVertexRight[i - 1].Y) == 1) &&
                        (Math.Abs(__GraphVertexLeft[i].Y - __LastNotCorrectedValue) < 1) &&
                        (__LastNotCorrectedX >= i - 3))
                    {
                        __GraphVertexLeft[i].Y = __GraphVertexRight[i - 1].Y;
                        // When both reduced values are equal, the right vertex follows the snapped
                        // left one so the column stays flat. Otherwise the right Y is computed
                        // normally and becomes the new reference for later snapping.
                        if (full)
                        {
                            __GraphVertexRight[i].Y = __GraphVertexLeft[i].Y;
                        }
                        else
                        {
                            __GraphVertexRight[i].Y = ((__DrawingRect.Y + __DrawingRect.Height) - (ny2 * __CurrentVScale)) - 1;
                            __LastNotCorrectedX = i;
                            __LastNotCorrectedValue = __GraphVertexRight[i].Y;
                        }
                    }
                    else
                    {
                        __GraphVertexRight[i].Y = ((__DrawingRect.Y + __DrawingRect.Height) - (ny2 * __CurrentVScale)) - 1;
                        __LastNotCorrectedX = i;
                        __LastNotCorrectedValue = __GraphVertexRight[i].Y;
                    }
                }

                // Each column marks the column after it as unknown, and the next iteration
                // overwrites that mark. Only the column after lastColumn keeps it, which breaks
                // the drawn line past the newest point.
                if (cursorDirection == CursorDirection.Forward)
                {
                    __GraphVertexLeft[i + 1].Y = UNKNOWN_VALUE;
                    __GraphVertexRight[i + 1].Y = UNKNOWN_VALUE;
                }
                else if (cursorDirection == CursorDirection.Backward && i - 1 > 0)
                {
                    __GraphVertexLeft[i - 1].Y = UNKNOWN_VALUE;
                    __GraphVertexRight[i - 1].Y = UNKNOWN_VALUE;
                }
                // The cursor line follows the last column rebuilt. In the example it ends on
                // column 8.
                currentPointerX = (int)(i + __DrawingRect.X);
            }

            // The width is measured after the forward step back. In the example, count = 3 and the
            // invalid strip starts one pixel left of column 5 and is 5 pixels wide.
            int count = (int)(lastColumn - firstColumn);
            switch (cursorDirection)
            {
                case CursorDirection.Forward:
                    Invalidate(new Rectangle((int)firstColumn - 1 + __DrawingRect.X, __DrawingRect.Y, 2 + count, __DrawingRect.Height));
                    break;

                case CursorDirection.Backward:
                    // Moving backward across several columns repaints the whole graph. A move
                    // within a single column only repaints a narrow strip.
                    if (firstColumn != lastColumn)
                    {
                        ReScaleGraph();
                        Invalidate();
                    }
                    else
                        Invalidate(new Rectangle((int)firstColumn + __DrawingRect.X, __DrawingRect.Y, 2 + count, __DrawingRect.Height));
                    break;

                case CursorDirection.None:
                    Invalidate(new Rectangle((int)firstColumn - 1 + __DrawingRect.X, __DrawingRect.Y, 3 + count, __DrawingRect.Height));
                    break;
            }
        }

        /// <summary>
        /// Reduces the samples in blocks x1/BlockSize up to, but not including, x2/BlockSize to two
        /// values: ny1 for the left vertex and ny2 for the right. The result is UNKNOWN_VALUE if
        /// any sample in range is unknown or if no sample has been filled.
        /// </summary>
        private void GetRoundData(long x1, long x2, out long ny1, out long ny2)
        {
            long data = 0;
            long counter = 0;

            long[] datas = new long[3];
            long[] counters = new long[3];

            int k = 0;
            datas[k] = 0;
            counters[k] = 0;

            // Two samples count as the same level when they differ by less than 1% of MaxY. With
            // MaxY 10000, the limit is 100.
            long scaleLimit = (long)(__MaxY * 0.01);

            bool full = false;
            // This branch runs when maximums are shown or when a column is narrower than a block.
            // ny1 becomes the largest filled value and ny2 the smallest. If the range is empty
            // because x1 and x2 fall in the same block, both take that block's value.
            if (showMaximums || __DrawingRect.Width > __MaxX / __BlockSize)
            {
                ny1 = __GraphData[x1 / __BlockSize].Value;
                ny2 = __GraphData[x1 / __BlockSize].Value;
                for (long i = x1 / __BlockSize; i < x2 / __BlockSize; i++)
                {
                    if (__GraphData[i].Value == UNKNOWN_VALUE)
                    {
                        ny1 = ny2 = UNKNOWN_VALUE;
                        return;
                    }
                    if (__GraphData[i].Value != SKIPPED_VALUE)
                    {
                        if (__GraphData[i].Value > ny1 || ny1 < 0)
                        {
                            ny1 = __GraphData[i].Value;
                        }

                        if (__GraphData[i].Value < ny2)
                        {
                            ny2 = __GraphData[i].Value;
                        }
                    }
                }

                // A range with only some filled samples can leave ny2 at a negative starting
                // value. In that case it is lifted to the maximum, so the column draws as a single
                // level.
                if ((ny1 > 0) && (ny2 < 0))
                {
                    ny2 = ny1;
                }
                if ((ny2 < 0) && (ny1 < 0))
                    ny1 = ny2;

                return;
            }

            // Otherwise, samples are grouped into at most three runs by comparing each one to its
            // run's running average. A drop beyond the limit starts a new run. A rise beyond it,
            // or a fourth run, stops the grouping.
            for (long i = x1/__BlockSize; i < x2/__BlockSize; i++)
            {
                if (__GraphData[i].Value == UNKNOWN_VALUE)
                {
                    ny1 = ny2 = UNKNOWN_VALUE;
                    return;
                }
                if (__GraphData[i].Value != SKIPPED_VALUE)
                {
                    if (counters[k] == 0) //first round
                    {
                        datas[k] = __GraphData[i].Value;
                        counters[k] = 1;
                    }
                    else
                    {
                        if (Math.Abs(__GraphData[i].Value - datas[k] / counters[k]) < scaleLimit)
                        {
                            datas[k] += __GraphData[i].Value;
                            counters[k]++;
                        }
                        else
                        {
                            // Any rise beyond the limit, and any fourth run, sends the column to
                            // the plain average computed below.
                            if (__GraphData[i].Value > datas[k] / counters[k])
                            {
                                full = true;
                                break;
                            }

                            k++;
                            if (k >= 3)
                            {
                                full = true;
                                break;
                            }
                            datas[k] = __GraphData[i].Value;
                            counters[k] = 1;
                        }
                    }
                }
            }

            // A single run reduces to its average. For example, 5000 and 5050 give 5025 through
            // integer division.
            if (k == 0) //there's one value
            {
                if (counters[0] == 0)
                {
                    ny1 = ny2 = UNKNOWN_VALUE;
                    return;
                }
                ny1 = ny2 = datas[0] / counters[0];
                return;
            }
            // Two or three falling runs give a step from the first run's average to the last
            // run's. For example, with a limit of 100, the samples 5000, 5050, 4800 give ny1 5025
            // and ny2 4800.
            if (!full && k < 3) //there are 2 values
            {
                ny1 = datas[0] / counters[0];
                ny2 = datas[k] / counters[k];
                return;
            }

            // When grouping stopped early, the column draws flat at the average of all filled
            // samples in range.
            for (long i = x1 / __BlockSize; i < x2 / __BlockSize; i++)
            {
                if (__GraphData[i].Value == UNKNOWN_VALUE)
                {
                    ny1 = ny2 = UNKNOWN_VALUE;
                    return;
                }
                if (__GraphData[i].Value != SKIPPED_VALUE)
                {
                    data += __GraphData[i].Value;
                    counter++;
                }
            }

            if (counter == 0)
            {
                ny1 = ny2 = UNKNOWN_VALUE;
                return;
            }

            ny1 = ny2 = (data / counter);
        }

        /// <summary>
        /// Scans the filled range for the largest sample, adds 10% headroom and applies the MinMaxY
        /// floor. It stores the result in MaxY and updates the caption units, then returns pixels
        /// per value unit. It returns 0 when MaxX is 0 or when no positive sample exists.
        /// </summary>
        private float GetCurrentVScale()
        {
            long max;

            if (__MaxX == 0)
                return 0;

            max = __GraphData[0].Value;
            if (BlockSize == 0) 
                return (float)__DrawingRect.Height / (float)max;

            // Only blocks below MaxX / BlockSize are scanned, so samples beyond the current MaxX
            // do not widen the range.
            for (int i = 1; i < __MaxX / __BlockSize; i++)
            {
                if (__GraphData[i].Value > max)
                {
                    max = __GraphData[i].Value;
                }
            }

            // check for value = 0, to prevent division by zero
            if (max <= 0)
            {
                __MaxY = 0;
                return 0;
            }

            //increase all vertex values
            max = (int)(max * 1.1);
            // After the headroom is added (2000 becomes 2200), a MinMaxY of, say, 5000 replaces
            // it, which keeps the scale from shrinking below that floor.
            if ((__MinMaxY != UNKNOWN_VALUE) && (__MinMaxY > max))
                max = __MinMaxY;

            if (!useCustomMeasure)
            {
                devider = RecalcMeasures(max);
            }
            else
            {
                devider = 1;
            }

            // At a height of 200 and a MaxY of 2200, this returns about 0.0909 pixels per unit.
            // This side effect on MaxY and devider happens even when CheckScale then finds no
            // change.
            __MaxY = max;
            return (float)__DrawingRect.Height / (float)max;
        }

        public long MinMaxY
        {
            get { return __MinMaxY; }
            set { __MinMaxY = value; }
        }

        /// <summary>
        /// Setting a custom measure turns off automatic unit selection for good and fixes the
        /// divider at 1, so captions show raw values.
        /// </summary>
        public string CustomMeasure
        {
            set 
            { 
                measure = value; 
                useCustomMeasure = true; 
            }
        }

        /// <summary>
        /// Picks decimal units from the top of the range and sets the unit text as a side effect.
        /// For example, 2200 is above 1000, so it gives divider 1000 and "KB/s".
        /// </summary>
        private int RecalcMeasures(long MaxValue)
        {
            int devider;
            if (MaxValue > 1000000)
            {
                devider = 1000000;
                measure = "MB/s";
            }
            else if (MaxValue > 1000)
            {
                devider = 1000;
                measure = "KB/s";
            }
            else
            {
                devider = 1;
                measure = "B/s";
            }
            return devider;
        }

        /// <summary>
        /// Recomputes both scales. If either differs from the stored value, it stores both,
        /// rebuilds every column and returns true. It returns false when neither changed, in which
        /// case the caller still has to redraw.
        /// </summary>
        private bool CheckScale()
        {
            float hs, vs;

            // A column spans this many data positions. MaxX 1,000,000 over 500 pixels gives 2000.
            hs = (float)__MaxX / (float)(__DrawingRect.Width);

            vs = GetCurrentVScale();

            if ((hs != __CurrentHScale) || (vs != __CurrentVScale))
            {
                __CurrentVScale = vs;
                __CurrentHScale = hs;
                ReScaleGraph();
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Recomputes every column in full, with the same reduction and jitter snapping as
        /// AddValue, then recalculates the guides and repaints everything. It must be called after
        /// any change to scale, width or ShowMaximums.
        /// </summary>
        private void ReScaleGraph()
        {
            long ny1;
            long ny2;
            // This is local snapping state, so a full rebuild starts fresh and does not disturb
            // the state kept across AddValue calls.
            long last_not_corrected_x = 0;
            float last_not_corrected_value = 0;
            for (int i = 0; i < __DrawingRect.Width; i++)
            {

                __GraphVertexLeft[i].X = i + __DrawingRect.X;
                __GraphVertexRight[i].X = i + __DrawingRect.X;
                GetRoundData((long)(i * __CurrentHScale), (long)((i + 1) * __CurrentHScale), out ny1, out ny2);
                if (ny1 < 0)
                {
                    __GraphVertexLeft[i].Y = ny1;
                    __GraphVertexRight[i].Y = ny1;
                }
                else
                {
                    bool full = false;
                    if (ny1 == ny2)
                    {
                        full = true;
                    }

                    __GraphVertexLeft[i].Y = ((__DrawingRect.Y + __DrawingRect.Height) - (ny1 * __CurrentVScale)) - 1;

                    if ((i > 0) && (Math.Abs((int)__GraphVertexLeft[i].Y - (int)__GraphVertexRight[i - 1].Y) == 1) &&
                        (Math.Abs(__GraphVertexLeft[i].Y - last_not_corrected_value) < 1) &&
                        (last_not_corrected_x >= i - 3))
                    {
                        __GraphVertexLeft[i].Y = __GraphVertexRight[i - 1].Y;
                        if (full)
                        {
                            __GraphVertexRight[i].Y = __GraphVertexLeft[i].Y;
                        }
                        else
                        {
                            __GraphVertexRight[i].Y = ((__DrawingRect.Y + __DrawingRect.Height) - (ny2 * __CurrentVScale)) - 1;
                            last_not_corrected_x = i;
                            last_not_corrected_value = __GraphVertexRight[i].Y;
                        }
                    }
                    else
                    {
                        __GraphVertexRight[i].Y = ((__DrawingRect.Y + __DrawingRect.Height) - (ny2 * __CurrentVScale)) - 1;
                        last_not_corrected_x = i;
                        last_not_corrected_value = __GraphVertexRight[i].Y;
                    }
                }
            }
            ReCalcGuides();
            Invalidate();
        }

        /// <summary>
        /// Places 6 vertical guides evenly across the drawing width and picks horizontal guide
        /// spacing from MaxY. Both sets of guides depend on the current drawing rectangle.
        /// </summary>
        private void ReCalcGuides()
        {
            VGuidesCount = MAX_VERTICAL_GUIDES;
            for (int i = 0; i <= VGuidesCount; i++)
            {
                // With a width of 500 starting at X 49, the vertical guides fall at 49, 149, 249,
                // 349, 449 and 549.
                VGuides[i] = (i * __DrawingRect.Width) / VGuidesCount + __DrawingRect.X;
            }

            // With no range, 11 evenly spaced guides are drawn and their captions are left
            // unchanged. DrawGuidesCaptions then shows only the first one.
            if (__MaxY == 0)
            {
                HGuidesCount = MAX_HORIZONTAL_GUIDES;
                for (int i = 0; i <= HGuidesCount; i++)
                {
                    HGuides[i] = __DrawingRect.Y + __DrawingRect.Height - (i * __DrawingRect.Height) / HGuidesCount;
                }
            }
            else
            {
                long t = __MaxY;
                long factor = 1;
                //INV: t == __MaxY / factor
                while (t > 10)
                {
                    t /= 10;
                    factor *= 10;
                }
                // assert factor == 10 ^ (floor(Log10(__MaxY)))
                long delta = factor;

                // The step grows in whole powers of ten until at most 10 steps fit in MaxY. This
                // keeps HGuidesCount at 11 or fewer, which is the array size.
                while ((__MaxY / delta) > 10)
                {
                    delta += factor;
                }
                HGuidesCount = (int)(__MaxY / delta) + 1;
                // Too few guides halve the step. For MaxY 2200, the factor is 1000, giving 3
                // guides. Halving the step to 500 gives 5 guides at 0, 500, 1000, 1500 and 2000.
                while ((HGuidesCount < MAX_VERTICAL_GUIDES) && (delta > 1))
                {
                    delta /= 2;
                    HGuidesCount = (int)(__MaxY / delta) + 1;
                }
                for (int i = 0; i < HGuidesCount; i++)
                {
                    // The guide offset is scaled by Height/MaxY. The float conversion happens
                    // after the multiplication, so i*delta*Height is computed in long arithmetic
                    // first.
                    int h = (int)(((float)(i * delta * __DrawingRect.Height)) / (float)__MaxY);
                    HGuides[i] = __DrawingRect.Y + __DrawingRect.Height - h;
                    HGuideCaptions[i] = i * delta;
                }
            }
        }

        /// <summary>
        /// Recomputes the drawing rectangle and a one-pixel border outside it from the control
        /// size, then checks the scale.
        /// </summary>
        protected override void OnSizeChanged(System.EventArgs e)
        {
            base.OnSizeChanged(e);
            if (!minimalView)
            {
                __DrawingRect.X = (int)(FontChrWidth * LEFT_MARGIN);
                __DrawingRect.Y = (int)(FontChrHeight * TOP_MARGIN);
                __DrawingRect.Width = Width - __DrawingRect.X - (int)(FontChrWidth * RIGHT_MARGIN);
                __DrawingRect.Height = Height - __DrawingRect.Y - (int)(FontChrHeight * BOTTOM_MARGIN);

                // The drawing area is never smaller than 10 pixels in either direction, even when
                // the control is smaller than its margins.
                if (__DrawingRect.Height < MAX_HORIZONTAL_GUIDES)
                    __DrawingRect.Height = MAX_HORIZONTAL_GUIDES;
                if (__DrawingRect.Width < MAX_HORIZONTAL_GUIDES)
                    __DrawingRect.Width = MAX_HORIZONTAL_GUIDES;

                __GraphBorder.X = __DrawingRect.X - 1;
                __GraphBorder.Y = __DrawingRect.Y - 1;
                __GraphBorder.Width = __DrawingRect.Width + 1;
                __GraphBorder.Height = __DrawingRect.Height + 1;
            }
            else
            {
                // Minimal mode uses a one-pixel inset and no room for captions, and the size is
                // only clamped at 0.
                __DrawingRect.X = 1;
                __DrawingRect.Y = 1;
                __DrawingRect.Width = Width - 1;
                __DrawingRect.Height = Height - 1;

                if (__DrawingRect.Height < 0)
                    __DrawingRect.Height = 0;
                if (__DrawingRect.Width < 0)
                    __DrawingRect.Width = 0;

                __GraphBorder.X = __DrawingRect.X - 1;
                __GraphBorder.Y = __DrawingRect.Y - 1;
                __GraphBorder.Width = __DrawingRect.Width + 1;
                __GraphBorder.Height = __DrawingRect.Height + 1;
            }

            // When the scale is unchanged, no full rebuild runs, but the guides still have to
            // follow the new rectangle.
            if (!CheckScale())
            {
                ReCalcGuides();
            }
            Invalidate();
        }



        /// <summary>
        /// Left empty on purpose, because OnPaint fills the clip area itself. A default background
        /// erase would cause flicker.
        /// </summary>
        protected override void OnPaintBackground(PaintEventArgs pevent)
        {
        }

        protected override void OnPaint(PaintEventArgs pe)
        {
            pe.Graphics.FillRectangle(__ColorScheme.ColorBackground, pe.ClipRectangle);
            
            //если в данном проходе присутствует отрисовка вертикальной сетки, то рисуем ее
            for (int i = 1; i <= VGuidesCount; i++)
            {
                // Vertical guides are drawn only where they fall inside the invalid area. Index 0
                // is skipped because it lies on the border.
                if ((pe.ClipRectangle.X <= VGuides[i] && pe.ClipRectangle.X + pe.ClipRectangle.Width > VGuides[i]))
                {
                    pe.Graphics.DrawLine(__ColorScheme.VGuidePen,VGuides[i], __DrawingRect.Y, VGuides[i], __DrawingRect.Y + __DrawingRect.Height);
                }
            }

            int from = Math.Max(pe.ClipRectangle.X, __DrawingRect.X);
            int to = Math.Min(pe.ClipRectangle.X + pe.ClipRectangle.Width, __DrawingRect.X + __DrawingRect.Width);
            // The baseline (index 0) is skipped. The horizontal guides are limited to the part of
            // the drawing area inside the clip.
            for (int i = 1; i < HGuidesCount; i++)
            {
                pe.Graphics.DrawLine(__ColorScheme.HGuidePen, from, HGuides[i], to, HGuides[i]);
            }

            if (showCurrentPosition)
            {
                if (currentPointerX >= pe.ClipRectangle.X)
                {
                    if (currentPointerX < pe.ClipRectangle.X + pe.ClipRectangle.Width)
                    {
                        pe.Graphics.DrawLine(__ColorScheme.DrawingLinePen, currentPointerX, __DrawingRect.Y, currentPointerX, __DrawingRect.Y + __DrawingRect.Height);
                    }
                }
            }

            //поставить ограничение по rectangle, ну в общем оно есть, но на будущее чтоб лучше осознавать рассматриваемые границы
            pe.Graphics.Clip = new Region(__DrawingRect);

            // The loop starts one column left of the invalid area, so the segment from the
            // previous column into it gets drawn.
            for (int i = pe.ClipRectangle.X - 1 - __DrawingRect.X; i < pe.ClipRectangle.X + pe.ClipRectangle.Width - __DrawingRect.X; i++)
            {
                if (i < 0)
                    continue;
                if (i > __DrawingRect.Width)
                    break;
                if (!showMaximums)
                {
                    PointF lv = __GraphVertexLeft[i], rv = __GraphVertexRight[i], nlv = __GraphVertexLeft[i + 1];
                    // Y values are truncated to whole pixels here. A small tolerance would not
                    // work, because the sentinel checks below compare exactly against -1 and -2.
                    lv.Y = (int)lv.Y;
                    rv.Y = (int)rv.Y;
                    nlv.Y = (int)nlv.Y;
                    if ((lv.Y != UNKNOWN_VALUE && nlv.Y != UNKNOWN_VALUE))
                    {
                        // Each column draws its vertical step (if any) and a segment to the next
                        // column's left vertex. This is skipped when this column or the next one
                        // is unknown.
                        if (lv.Y != rv.Y)
                            pe.Graphics.DrawLine(__ColorScheme.GraphPen, lv, rv);
                        pe.Graphics.DrawLine(__ColorScheme.GraphPen, rv, nlv);
                    }
                }
                else
                {
                    // In maximum mode, the previous column's left vertex joins the current right
                    // vertex instead. Column 0 uses itself as the previous column.
                    PointF plv, prv;
                    if (i > 0)
                    {
                        plv = __GraphVertexLeft[i - 1];
                        prv = __GraphVertexRight[i - 1];
                    }
                    else
                    {
                        plv = __GraphVertexLeft[i];
                        prv = __GraphVertexRight[i];
                    }
                    PointF lv = __GraphVertexLeft[i], rv = __GraphVertexRight[i];
                    plv.Y = (int)plv.Y;
                    prv.Y = (int)prv.Y;
                    lv.Y = (int)lv.Y;
                    rv.Y = (int)rv.Y;
                    if ((plv.Y != UNKNOWN_VALUE && lv.Y != UNKNOWN_VALUE && plv.Y != SKIPPED_VALUE && lv.Y != SKIPPED_VALUE))
                    {
                        pe.Graphics.DrawLine(__ColorScheme.GraphPen, lv, rv);
                        pe.Graphics.DrawLine(__ColorScheme.GraphPen, plv, rv);
                    }
                }
            }

            // The clip returns to the invalid area so that the border and captions outside the
            // drawing rectangle can be drawn.
            pe.Graphics.Clip = new Region(pe.ClipRectangle);
            
            // The border and captions are drawn only when the invalid area reaches past the
            // drawing rectangle. Repaints that stay inside the graph skip them.
            if (!__DrawingRect.Contains(pe.ClipRectangle))
            {
                pe.Graphics.DrawRectangle(__ColorScheme.DrawingRectPen, __GraphBorder);
                if (!minimalView)
                {
                    DrawGuidesCaptions(pe.Graphics);
                }
            }
        }

        /// <summary>
        /// Draws X captions centred under the vertical guides, Y captions left of the horizontal
        /// guides, and the unit text in the top-left corner. Any caption that would overlap the one
        /// drawn before it is skipped.
        /// </summary>
        private void DrawGuidesCaptions(Graphics graphics)
        {
            int right = 0;
            for (int i = 0; i <= VGuidesCount; i++)
            {
                if (VGuidesCount == 0 || vGuideCaptionDevider == 0)
                    break;

                // With MaxX 1,000,000, 5 guides and a divider of 1000, the captions read 0, 200,
                // 400, 600, 800 and 1,000, and the last one gets the horizontal unit.
                long value = (long)((i * MaxX / VGuidesCount) / vGuideCaptionDevider);
                string caption = value.ToString("N0");
                if(i == VGuidesCount)
                    caption += " "+horizontalMeasure;
                SizeF captionSize = graphics.MeasureString(caption, Font);
                // The variable right holds the right edge of the last caption drawn, so a caption
                // that would start before it is left out.
                if (VGuides[i] - captionSize.Width / 2.0f > right)
                {
                    graphics.DrawString(caption, Font, __ColorScheme.GuideCaptionBrush,
                        new PointF(VGuides[i] - captionSize.Width / 2.0f,
                            this.__DrawingRect.Y + this.__DrawingRect.Height + captionSize.Height / 3.0f));
                    right = (int)(VGuides[i] + captionSize.Width / 2.0f);
                }
                // With MaxX 0, only the first caption, "0", is drawn.
                if (__MaxX == 0)//do not draw ghost values
                    break;
            }

            // Y captions run upward from the bottom. The variable top is the upper edge of the
            // last caption drawn.
            int top = Height;
            for (int i = 0; i < HGuidesCount; i++)
            {
                if (HGuidesCount == 0)
                    break;

                string caption = OnFormatYString(HGuideCaptions[i]);
                SizeF captionSize = graphics.MeasureString(caption, Font);
                //тут проверка делается соответственно в зависимости от смещения на шкале
                if (HGuides[i] + captionSize.Height / 2.0f < top)
                {
                    graphics.DrawString(caption, Font, __ColorScheme.GuideCaptionBrush, new PointF(__DrawingRect.X - captionSize.Width - FontChrWidth, HGuides[i] - captionSize.Height / 2.0f));
                    top = (int)(HGuides[i] - captionSize.Height / 2.0f);
                }
                if (__MaxY == 0)//do not draw ghost values
                    break;
            }

            // The unit text is measure, which is either chosen by RecalcMeasures or set through
            // CustomMeasure.
            SizeF measureSize = graphics.MeasureString(measure, Font);
            graphics.DrawString(measure, Font, __ColorScheme.MeasureBrush, new PointF(FontChrWidth / 2.0f, __DrawingRect.Y - measureSize.Height / 2.0f));
        }

        /// <summary>
        /// Formats a guide value in the current unit, using one decimal or a whole number.
        /// </summary>
        private string OnFormatYString(long value)
        {
            int integerValue = (int)(value / devider);
            float floatValue = (float)value / (float)devider;
            // The && binds before the ||. One decimal is used either for a value below one unit
            // that is at least 0.1, or when there are more guides than whole units in the range.
            // For MaxY 2200 and a divider of 1000, that gives 5 > 2, so the captions read 0.0,
            // 0.5, 1.0, 1.5 and 2.0.
            if (integerValue == 0 && (floatValue >= 0.1) || HGuidesCount > __MaxY / devider)
            {
                return floatValue.ToString("0.0");
            }
            else
            {
                return integerValue.ToString();
            }

        }

        public uint BlockSize
        {
            set 
            {
                // Zero is rejected because every index and scale calculation divides by the block
                // size.
                if (value == 0)
                {
                    throw new ArgumentException("BlockSize cannot be zero");
                }
                __BlockSize = value;
            }
            get
            {
                return __BlockSize;
            }
        }
        public long MaxX
        {
            // Setting MaxX does not rescale by itself. The next AddValue's CheckScale, or the next
            // resize, picks up the new horizontal scale.
            set { __MaxX = value; } get { return __MaxX; }
        }
        public bool ShowCurrentPosition
        {
            // The pointer is reset to -1 so no cursor line shows until the next AddValue sets a
            // column.
            set { currentPointerX = -1; showCurrentPosition = value; Invalidate(); }
            get { return showCurrentPosition; }
        }
        public bool ShowMaximums
        {
            // GetRoundData branches on this flag, so every column has to be rebuilt.
            set { showMaximums = value; ReScaleGraph(); Invalidate(); }
            get { return showMaximums; }
        }

        public ISpeedGraphColorScheme ColorScheme
        {
            get { return __ColorScheme;}
            // Setting the colour scheme does not invalidate the control, so the new colours appear
            // only on the next repaint.
            set { __ColorScheme = value;}
        }

        /// <summary>
        /// The starting value -1 is left of any clip rectangle, so no cursor line is drawn before
        /// the first AddValue.
        /// </summary>
        private int currentPointerX = UNKNOWN_VALUE;
    }
}
