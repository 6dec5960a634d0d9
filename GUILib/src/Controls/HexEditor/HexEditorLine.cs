/*
 * Draws one row of a hex editor as a WPF control: either a caption row that shows a sector number
 * or a data row showing the row's offset, its bytes as hex and, optionally, those bytes as
 * characters. A data row keeps two strings of equal length, one for unmodified bytes and one for
 * modified bytes. Each byte position is blank in one and filled in the other, and OnRender draws
 * both at the same origin with different brushes. SetModified moves a byte between the two
 * strings, and the Select and Clear methods store descriptors that OnRender turns into highlight
 * geometry. Layout width comes from GetCharElementsCount, which also records which representation
 * mode the current text was built for.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;
using Common;
using System.Runtime.InteropServices;

namespace GUILib.Controls.HexEditor
{
    public class HexEditorLine : Control
    {
        static HexEditorLine()
        {
            FrameworkPropertyMetadata modifiedBrushMetadata =
                new FrameworkPropertyMetadata(Brushes.Red);
            // Only ModifiedBrush and DrawDataRepresentation are marked AffectsRender; the two
            // selection brushes are only picked up on the next redraw from another cause.
            modifiedBrushMetadata.AffectsRender = true;
            ModifiedBrushProperty = DependencyProperty.Register(
                "ModifiedBrush",
                typeof(Brush),
                typeof(HexEditorLine),
                modifiedBrushMetadata);

            FrameworkPropertyMetadata hexSelectionBrushMetadata =
                new FrameworkPropertyMetadata(Brushes.LightSkyBlue);
            HexSelectionBrushProperty = DependencyProperty.Register(
                "HexSelectionBrush",
                typeof(Brush),
                typeof(HexEditorLine),
                hexSelectionBrushMetadata);

            FrameworkPropertyMetadata dataSelectionBrushMetadata =
                new FrameworkPropertyMetadata(Brushes.LightBlue);
            DataSelectionBrushProperty = DependencyProperty.Register(
                "DataSelectionBrush",
                typeof(Brush),
                typeof(HexEditorLine),
                dataSelectionBrushMetadata);

            FrameworkPropertyMetadata DrawDataRepresentationMetadata =
                new FrameworkPropertyMetadata(false);
            DrawDataRepresentationMetadata.AffectsRender = true;
            DrawDataRepresentationProperty = DependencyProperty.Register(
                "DrawDataRepresentation",
                typeof(bool),
                typeof(HexEditorLine),
                DrawDataRepresentationMetadata);
        }

        #region Depencency Properties

        public static readonly DependencyProperty ModifiedBrushProperty;
        public static readonly DependencyProperty HexSelectionBrushProperty;
        public static readonly DependencyProperty DataSelectionBrushProperty;
        public static readonly DependencyProperty DrawDataRepresentationProperty;

        #endregion


        /// <summary>
        /// Builds a caption row. No Segment is kept, so the hex and data helpers that read __Data
        /// are not used on this path; width still comes from bytesPerLine.
        /// </summary>
        public HexEditorLine(long lineOffset, int bytesPerLine)
        {
            // Caption line
            __IsCaptionLine = true;
            __LineOffset = lineOffset;
            __Typeface = new Typeface("Courier New");
            __BytesPerLine = bytesPerLine;
            __InternalDrawDataRepresentation = DrawDataRepresentation;
            __IsDirty = true;

            Height = HexEditorContainer.CharSize.Height;
            // Width is the character count times the fixed cell width from
            // HexEditorContainer.CharSize, which assumes the monospaced typeface set above.
            Width = GetCharElementsCount() * HexEditorContainer.CharSize.Width;
            Focusable = false;

            HorizontalAlignment = HorizontalAlignment.Left;
        }

        /// <summary>
        /// Builds a data row whose byte count is the segment size, truncated to int. Text objects
        /// are created lazily on first render or first SetModified.
        /// </summary>
        public HexEditorLine(long lineOffset, Segment data)
        {
            // Data line
            __IsCaptionLine = false;
            __LineOffset = lineOffset;
            __Data = data;
            __Typeface = new Typeface("Courier New");
            __BytesPerLine = (int)data.Size;
            __InternalDrawDataRepresentation = DrawDataRepresentation;
            __IsDirty = true;

            __SelectionStart = null;
            __SelectionEnd = null;

            Height = HexEditorContainer.CharSize.Height;
            Width = GetCharElementsCount() * HexEditorContainer.CharSize.Width;
            Focusable = false;

            HorizontalAlignment = HorizontalAlignment.Left;
        }

        /// <summary>
        /// Set true by the constructors and cleared at the end of every OnRender; callers may also
        /// set it.
        /// </summary>
        public bool IsDirty
        {
            get { return __IsDirty; }
            set { __IsDirty = value; }
        }

        public bool IsCaptionLine
        {
            get { return __IsCaptionLine; }
        }

        public Brush ModifiedBrush
        {
            get { return (Brush)GetValue(ModifiedBrushProperty); }
            set { SetValue(ModifiedBrushProperty, value); }
        }

        public Brush HexSelectionBrush
        {
            get { return (Brush)GetValue(HexSelectionBrushProperty); }
            set { SetValue(HexSelectionBrushProperty, value); }
        }

        public Brush DataSelectionBrush
        {
            get { return (Brush)GetValue(DataSelectionBrushProperty); }
            set { SetValue(DataSelectionBrushProperty, value); }
        }

        public bool DrawDataRepresentation
        {
            get { return (bool)GetValue(DrawDataRepresentationProperty); }
            set { SetValue(DrawDataRepresentationProperty, value); }
        }

        /// <summary>
        /// Returns the line's bytes as hex digits with all whitespace removed, e.g. bytes 0A 1B
        /// become "0A1B". It is computed on first access, and GetHexString only fills the cache
        /// while it is empty, so later calls return the first value.
        /// </summary>
        public String HexString
        {
            get
            {
                if (String.IsNullOrEmpty(__HexString))
                {
                    GetHexString();
                }

                return __HexString;
            }
        }

        /// <summary>
        /// True once any hex position in the modified string holds a non-blank character. It is
        /// false before the text objects exist, because IsNullOrWhiteSpace treats null as blank.
        /// </summary>
        public bool IsModified
        {
            get { return !String.IsNullOrWhiteSpace(__ModifiedText); }
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            Point origin = new Point(0.0, 0.0);

            // Draw different kind of lines
            if (__IsCaptionLine)
            {
                // Create FormattedText class objects
                if (__CaptionText == null || 
                    __InternalDrawDataRepresentation != DrawDataRepresentation)
                {
                    CreateCaptionText();
                }

                // Draw background
                drawingContext.DrawRoundedRectangle(Background, null,
                    new Rect(origin, 
                        new Size(
                            GetCharElementsCount() * HexEditorContainer.CharSize.Width, 
                            HexEditorContainer.CharSize.Height)), 3.5, 3.5);

                // Draw original text
                drawingContext.DrawText(__CaptionText, origin);

                // Caption rows are also cleared here, so IsDirty means "not yet drawn" for both
                // kinds of row.
                __IsDirty = false;
            }
            else
            {
                // Default visual
                drawingContext.DrawRectangle(Background, null, new Rect(RenderSize));

                // Create FormattedText class objects
                if (__FormattedText == null || __FormattedTextModified == null)
                {
                    CreateTextObjects();
                }

                // Test whether representation mode was changed
                if (__InternalDrawDataRepresentation != DrawDataRepresentation)
                {
                    CreateAllFormattedText();
                }

                if (__SelectionStart != null && __SelectionEnd != null)
                {
                    // Draw hex selection
                    int hexSelectionStart = __SelectionStart.HexSelectionStart;
                    // Descriptor ends are inclusive, hence the +1: a start of 10 and an end of 14
                    // highlight five characters.
                    int hexSelectionLength = __SelectionEnd.HexSelectionEnd - hexSelectionStart + 1;
                    Geometry hexHighlightGeometry = 
                        __FormattedText.BuildHighlightGeometry(origin, hexSelectionStart, hexSelectionLength);

                    drawingContext.DrawGeometry(HexSelectionBrush, null, hexHighlightGeometry);

                    // Draw data selection
                    if (DrawDataRepresentation)
                    {
                        int dataSelectionStart = __SelectionStart.DataSelectionStart;
                        int dataSelectionLength = __SelectionEnd.DataSelectionEnd - dataSelectionStart + 1;
                        // The data highlight is built on the modified text because only that
                        // object is available here besides the original. Both strings have the
                        // same length in a monospaced font, so character indices map to the same
                        // positions.
                        Geometry dataHighlightGeometry =
                            __FormattedTextModified.BuildHighlightGeometry(origin, dataSelectionStart, dataSelectionLength);

                        drawingContext.DrawGeometry(DataSelectionBrush, null, dataHighlightGeometry);
                    }
                }

                // Draw original text
                drawingContext.DrawText(__FormattedText, origin);

                // Draw modified text
                drawingContext.DrawText(__FormattedTextModified, origin);

                __IsDirty = false;
            }
        }

        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);

            // The formatted text keeps the brushes it was made with.
            if (e.Property == ForegroundProperty || e.Property == ModifiedBrushProperty)
            {
                // Existing FormattedText objects are rebuilt with the new brush. If none exist
                // yet, the first render creates them. The caption is dropped so OnRender creates
                // it again.
                if (__FormattedText != null)
                    CreateAllFormattedText();
                __CaptionText = null;
                InvalidateVisual();
            }
        }

        /// <summary>
        /// Builds the four backing strings. The original layout is 8-digit offset, separator, then
        /// hex. The "with data" variant appends another separator and one character per byte. The
        /// modified strings start as all spaces of matching length, so nothing shows in
        /// ModifiedBrush until SetModified writes into them.
        /// </summary>
        private void CreateTextObjects()
        {
            __OriginalText = "";

            // Line offset
            __OriginalText += GetLineOffsetString();

            // Separator
            __OriginalText += GetSectionOffsetString();

            // Hex representation
            __OriginalText += GetHexString();

            __OriginalTextWithData = __OriginalText;

            // Separator
            __OriginalTextWithData += GetSectionOffsetString();

            // Data representation
            __OriginalTextWithData += GetDataString();

            
            __ModifiedText = "";

            for (int i = 0; i < __OriginalText.Length; ++i)
            {
                __ModifiedText += " ";
            }

            __ModifiedTextWithData = "";

            for (int i = 0; i < __OriginalTextWithData.Length; ++i)
            {
                __ModifiedTextWithData += " ";
            }

            CreateAllFormattedText();
        }

        /// <summary>
        /// Chooses which string pair to format from DrawDataRepresentation. Both texts use the same
        /// typeface, size and culture so their glyphs line up when overlaid.
        /// </summary>
        private void CreateAllFormattedText()
        {
            // Original
            if (DrawDataRepresentation)
            {
                __FormattedText = new FormattedText(
                    __OriginalTextWithData,
                    System.Globalization.CultureInfo.CurrentCulture,
                    this.FlowDirection,
                    __Typeface,
                    14, // Font size
                    Foreground);

                // Modified
                __FormattedTextModified = new FormattedText(
                    __ModifiedTextWithData,
                    System.Globalization.CultureInfo.CurrentCulture,
                    this.FlowDirection,
                    __Typeface,
                    14,
                    ModifiedBrush);
            }
            else
            {
                // Original
                __FormattedText = new FormattedText(
                    __OriginalText,
                    System.Globalization.CultureInfo.CurrentCulture,
                    this.FlowDirection,
                    __Typeface,
                    14,
                    Foreground);

                // Modified
                __FormattedTextModified = new FormattedText(
                    __ModifiedText,
                    System.Globalization.CultureInfo.CurrentCulture,
                    this.FlowDirection,
                    __Typeface,
                    14,
                    ModifiedBrush);
            }

            // Besides resizing the control, this call updates __InternalDrawDataRepresentation as
            // a side effect of GetCharElementsCount.
            Width = GetCharElementsCount() * HexEditorContainer.CharSize.Width;
        }

        private void CreateCaptionText()
        {
            // Original
            __CaptionText = new FormattedText(
                GetSectorCaptionString(),
                System.Globalization.CultureInfo.CurrentCulture,
                this.FlowDirection,
                __Typeface,
                14,
                Foreground);
        }

        private String GetLineOffsetString()
        {
            // Formats the offset as at least eight uppercase hex digits, e.g. 4096 gives
            // "00001000"; larger offsets produce more digits.
            return String.Format("{0:X8}", __LineOffset);
        }

        private String GetSectionOffsetString()
        {
            String retString = "";

            for (int i = 0; i < HexEditorContainer.SectionOffset; ++i)
            {
                retString += " ";
            }

            return retString;
        }

        private String GetSubsectionOffsetString()
        {
            String retString = "";

            for (int i = 0; i < HexEditorContainer.SubsectionOffset; ++i)
            {
                retString += " ";
            }

            return retString;
        }

        /// <summary>
        /// Writes each byte as two uppercase hex digits. Bytes are separated by one space, except
        /// at each multiple of BytesPerSubsection, where SubsectionOffset spaces are used. The
        /// spacing must match the loop in GetCharElementsCount and the descriptor indices, or
        /// widths and highlights drift.
        /// </summary>
        private String GetHexString()
        {
            String retString = "";

            for (int i = 0; i < __Data.Size; ++i)
            {
                if (i > 0 && i % HexEditorContainer.BytesPerSubsection == 0)
                {
                    retString += GetSubsectionOffsetString();
                }
                else if (i > 0)
                {
                    retString += " ";
                }

                retString += String.Format("{0:X2}", Marshal.ReadByte(__Data.Data, i));
            }

            if (String.IsNullOrEmpty(__HexString))
            {
                // Strips the separators so HexString holds only digits.
                __HexString = System.Text.RegularExpressions.Regex.Replace(retString, @"\s", "");
            }

            return retString;
        }

        private String GetDataString()
        {
            String retString = "";

            for (int i = 0; i < __Data.Size; ++i)
            {
                // Reads the byte straight from the segment's memory at offset i and maps it to a
                // printable character.
                retString += ByteToChar(Marshal.ReadByte(__Data.Data, i));
            }

            return retString;
        }

        private String GetSectorCaptionString()
        {
            // Four leading spaces, then the line offset divided by 512 with integer division, e.g.
            // offset 1024 gives "    Sector #2". Shorter results are padded with spaces to the
            // full line width; longer ones are left as is.
            String retString = "    ";

            retString += String.Format("Sector #{0}", __LineOffset / 512);

            int charElementsCount = GetCharElementsCount();
            for (int i = retString.Length; i < charElementsCount; ++i)
            {
                retString += " ";
            }

            return retString;
        }

        /// <summary>
        /// Counts character cells for the layout built in CreateTextObjects. With
        /// BytesPerSubsection of 8, 16 bytes give 32 hex digits, 14 single spaces and one
        /// SubsectionOffset gap, plus the offset column and separator. Data mode adds another
        /// separator and one cell per byte.
        /// </summary>
        private int GetCharElementsCount()
        {
            int ret = 0;
            ret += HexEditorContainer.OffsetSectionSize;
            ret += HexEditorContainer.SectionOffset;

            for (int i = 0; i < __BytesPerLine; ++i)
            {
                if (i > 0 && i % HexEditorContainer.BytesPerSubsection == 0)
                {
                    ret += HexEditorContainer.SubsectionOffset;
                }
                else if (i > 0)
                {
                    ret += 1;
                }

                ret += 2;
            }

            if (DrawDataRepresentation)
            {
                ret += HexEditorContainer.SectionOffset;
                ret += __BytesPerLine;
            }

            // Records the mode this count was made for; OnRender compares it with
            // DrawDataRepresentation to detect a mode change.
            __InternalDrawDataRepresentation = DrawDataRepresentation;

            return ret;
        }

        private char ByteToChar(byte b)
        {
            // Soft hyphen
            if (b == 173)
            {
                return '.';
            }

            // Control symbols
            if (b <= 31 || (b > 126 && b < 160))
            {
                return '.';
            }

            return (char)b;
        }

        /// <summary>
        /// Stores both descriptors for OnRender, which highlights from the start's hex and data
        /// starts to the end's hex and data ends. InvalidateVisual schedules the redraw.
        /// </summary>
        public void SelectRange(HexEditorElementDescriptor selectionStart, HexEditorElementDescriptor selectionEnd)
        {
            __SelectionStart = selectionStart;
            __SelectionEnd = selectionEnd;

            this.InvalidateVisual();
        }

        /// <summary>
        /// The same descriptor is used as start and end, so only that element's own range is
        /// highlighted.
        /// </summary>
        public void SelectElement(HexEditorElementDescriptor elementDescriptor)
        {
            __SelectionStart = elementDescriptor;
            __SelectionEnd = elementDescriptor;

            this.InvalidateVisual();
        }

        public void ClearSelection()
        {
            __SelectionStart = null;
            __SelectionEnd = null;

            this.InvalidateVisual();
        }

        /// <summary>
        /// Moves one byte between the two overlaid layers. If modified is true, the byte's two hex
        /// characters and its data character are blanked in the original strings and written into
        /// the modified strings; false does the reverse. Remove followed by Insert of equal length
        /// keeps every string the same length. The text shown is whatever the segment currently
        /// holds at ByteNumber.
        /// </summary>
        public void SetModified(HexEditorElementDescriptor descriptor, bool modified)
        {
            // Create FormattedText class objects
            if (__FormattedText == null || __FormattedTextModified == null)
            {
                CreateTextObjects();
            }

            String hexToInsert =
                String.Format("{0:X2}",
                    Marshal.ReadByte(__Data.Data, descriptor.ByteNumber));


            String dataToInsert = "";
            dataToInsert += ByteToChar(Marshal.ReadByte(__Data.Data, descriptor.ByteNumber));

            if (modified)
            {
                __OriginalText = __OriginalText.Remove(descriptor.HexSelectionStart, 2);
                __OriginalText = __OriginalText.Insert(descriptor.HexSelectionStart, "  ");
                __ModifiedText = __ModifiedText.Remove(descriptor.HexSelectionStart, 2);
                __ModifiedText = __ModifiedText.Insert(descriptor.HexSelectionStart, hexToInsert);

                __OriginalTextWithData = __OriginalTextWithData.Remove(descriptor.HexSelectionStart, 2);
                __OriginalTextWithData = __OriginalTextWithData.Insert(descriptor.HexSelectionStart, "  ");
                // DataSelectionStart indexes the character column, which exists only in the "with
                // data" strings, so the plain strings are edited only at the hex position.
                __OriginalTextWithData = __OriginalTextWithData.Remove(descriptor.DataSelectionStart, 1);
                __OriginalTextWithData = __OriginalTextWithData.Insert(descriptor.DataSelectionStart, " ");
                __ModifiedTextWithData = __ModifiedTextWithData.Remove(descriptor.HexSelectionStart, 2);
                __ModifiedTextWithData = __ModifiedTextWithData.Insert(descriptor.HexSelectionStart, hexToInsert);
                __ModifiedTextWithData = __ModifiedTextWithData.Remove(descriptor.DataSelectionStart, 1);
                __ModifiedTextWithData = __ModifiedTextWithData.Insert(descriptor.DataSelectionStart, dataToInsert);
            }
            else
            {
                __OriginalText = __OriginalText.Remove(descriptor.HexSelectionStart, 2);
                __OriginalText = __OriginalText.Insert(descriptor.HexSelectionStart, hexToInsert);
                __ModifiedText = __ModifiedText.Remove(descriptor.HexSelectionStart, 2);
                __ModifiedText = __ModifiedText.Insert(descriptor.HexSelectionStart, "  ");

                __OriginalTextWithData = __OriginalTextWithData.Remove(descriptor.HexSelectionStart, 2);
                __OriginalTextWithData = __OriginalTextWithData.Insert(descriptor.HexSelectionStart, hexToInsert);
                __OriginalTextWithData = __OriginalTextWithData.Remove(descriptor.DataSelectionStart, 1);
                __OriginalTextWithData = __OriginalTextWithData.Insert(descriptor.DataSelectionStart, dataToInsert);
                __ModifiedTextWithData = __ModifiedTextWithData.Remove(descriptor.HexSelectionStart, 2);
                __ModifiedTextWithData = __ModifiedTextWithData.Insert(descriptor.HexSelectionStart, "  ");
                __ModifiedTextWithData = __ModifiedTextWithData.Remove(descriptor.DataSelectionStart, 1);
                __ModifiedTextWithData = __ModifiedTextWithData.Insert(descriptor.DataSelectionStart, " ");
            }

            // Update formatted text objects
            CreateAllFormattedText();
        }

        private long __LineOffset;
        /// <summary>
        /// Representation mode the current texts and Width were built for.
        /// </summary>
        private bool __InternalDrawDataRepresentation;

        // Selection
        private HexEditorElementDescriptor __SelectionStart;
        private HexEditorElementDescriptor __SelectionEnd;

        // Line data
        private Segment __Data;

        // Formatted text
        private FormattedText __FormattedText;
        private FormattedText __FormattedTextModified;
        private FormattedText __CaptionText;

        /// <summary>
        /// The original and modified strings are kept at equal lengths within each pair;
        /// SetModified and the highlight indices depend on that.
        /// </summary>
        private String __OriginalText;
        private String __OriginalTextWithData;
        private String __ModifiedText;
        private String __ModifiedTextWithData;

        private Typeface __Typeface;
        private bool __IsCaptionLine;
        private int __BytesPerLine;
        private String __HexString;

        private bool __IsDirty;
    }
}
