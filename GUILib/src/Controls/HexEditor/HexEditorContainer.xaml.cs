/*
 * Displays a block of unmanaged binary data as a scrolling hex editor. It splits the data into
 * caption lines (one per 512-byte sector) and data lines, and maps mouse and keyboard input onto a
 * selection held as visual line indices plus byte indices. Typed hex digits, pastes and undo/redo
 * write straight into the segment's memory. __ModifiedBytes keeps each edited byte's value from
 * before its first edit, so highlighting reflects any difference from that value. Two tables built
 * from the static column sizes translate between character columns and byte indices, and both must
 * be rebuilt whenever those sizes, BytesPerLine or DrawDataRepresentation change.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Documents;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Threading;
using Common;

namespace GUILib.Controls.HexEditor
{
	/// <summary>
	/// HexEditorContainer is the main container control, representing hex-editor like window for binary data.
	/// 
	/// It consists of:
	/// Offset header on top
	/// Vertical scroll on the left
	/// Multiple lines of data, nested within arbitrary cells
	/// 
	/// Each data line consists of:
	/// Offset
	/// Hex representation of the data
	/// Text representation of the data (ASCII)
	/// </summary>
	public partial class HexEditorContainer : UserControl
	{
		#region Dependency properties.

		/// <summary>
		/// Setting Data rebuilds every line and discards the selection, undo and redo history and
		/// modified-byte records through OnDataChanged.
		/// </summary>
		public static readonly DependencyProperty DataProperty = DependencyProperty.Register(
			"Data", typeof(Common.Segment), typeof(HexEditorContainer),
			new FrameworkPropertyMetadata()
			{
				AffectsRender = true,
				PropertyChangedCallback =
					new PropertyChangedCallback(OnDataChanged)
			}
		);

		/// <summary>
		/// Has no change callback: the value is read only when lines are built, when
		/// OffsetSectionSize is computed and when saved bytes are reported, so it must be set
		/// before Data for the shown offsets to include it.
		/// </summary>
		public static readonly DependencyProperty DataStartsFromProperty = DependencyProperty.Register(
			"DataStartsFrom", typeof(Int64), typeof(HexEditorContainer),
			new FrameworkPropertyMetadata(0L)
		);

		/// <summary>
		/// Stored as a byte, so a line holds at most 255 bytes; the default of 16 gives 32 data
		/// lines per 512-byte sector.
		/// </summary>
		public static readonly DependencyProperty BytesPerLineProperty = DependencyProperty.Register(
			"BytesPerLine", typeof(byte), typeof(HexEditorContainer),
			new FrameworkPropertyMetadata((byte)16)
			{
				AffectsRender = true,
				PropertyChangedCallback =
					new PropertyChangedCallback(OnBytesPerLineChanged)
			}
		);

		/// <summary>
		/// Controls whether the text column is drawn; its callback rebuilds the column-to-byte
		/// table so that text columns are clickable only while they are shown.
		/// </summary>
		public static readonly DependencyProperty DrawDataRepresentationProperty = DependencyProperty.Register(
			"DrawDataRepresentation", typeof(bool), typeof(HexEditorContainer),
			new FrameworkPropertyMetadata(true)
			{
				AffectsRender = true,
				PropertyChangedCallback =
					new PropertyChangedCallback(OnDrawDataRepresentationChanged)
			}
		);

		// Brushes.
		public static readonly DependencyProperty HexSelectionBrushProperty = DependencyProperty.Register(
			"HexSelectionBrush", typeof(Brush), typeof(HexEditorContainer),
			new FrameworkPropertyMetadata(Brushes.LightSkyBlue) { AffectsRender = true }
		);

		public static readonly DependencyProperty DataSelectionBrushProperty = DependencyProperty.Register(
			"DataSelectionBrush", typeof(Brush), typeof(HexEditorContainer),
			new FrameworkPropertyMetadata(Brushes.LightBlue) { AffectsRender = true }
		);

		public static readonly DependencyProperty ModifiedBrushProperty = DependencyProperty.Register(
			"ModifiedBrush", typeof(Brush), typeof(HexEditorContainer),
			new FrameworkPropertyMetadata(Brushes.Red) { AffectsRender = true }
		);

		public static readonly DependencyProperty SectorCaptionBackgroundProperty = DependencyProperty.Register(
			"SectorCaptionBackground", typeof(Brush), typeof(HexEditorContainer),
			new FrameworkPropertyMetadata(Brushes.PowderBlue) { AffectsRender = true }
		);

		public static readonly DependencyProperty SectorCaptionForegroundProperty = DependencyProperty.Register(
			"SectorCaptionForeground", typeof(Brush), typeof(HexEditorContainer),
			new FrameworkPropertyMetadata(Brushes.SlateGray) { AffectsRender = true }
		);

		/// <summary>
		/// Blocks typed input and disables Paste, Undo and Redo in their CanExecute handlers; Copy
		/// stays available.
		/// </summary>
		public static readonly DependencyProperty ReadOnlyModeProperty = DependencyProperty.Register(
			"ReadOnlyMode", typeof(bool), typeof(HexEditorContainer),
			new FrameworkPropertyMetadata(false)
		);
		#endregion

		#region Fields

		/// <summary>
		/// Selection is kept as an anchor (Start) and a moving end (End); line values index
		/// __Lines, caption lines included, element values are byte indices within a line, and -1
		/// in any of them means nothing is selected.
		/// </summary>
		private int __SelectionLineStart;
		private int __SelectionLineEnd;
		private int __SelectionStart;
		private int __SelectionEnd;
		/// <summary>
		/// True while a background thread is posting scroll steps; clearing it ends that thread's
		/// loop.
		/// </summary>
		bool __IsMouseAutoscroll;
		private ContextMenu __ContextMenu;
		/// <summary>
		/// Set on a left press inside the data area and cleared on release, so OnMouseMove extends
		/// the selection only for drags that began here.
		/// </summary>
		bool __SelectingWithMouse;
		/// <summary>
		/// Visual lines that currently draw part of the selection, so ApplySelection can clear
		/// lines that fall out of range without touching every line.
		/// </summary>
		private HashSet<int> __SelectedLines = new HashSet<int>();
		/// <summary>
		/// One descriptor per byte index within a line, giving its hex and text columns; the same
		/// descriptor is shared by every line, so its InProcess nibble flag belongs to the column
		/// rather than to one line.
		/// </summary>
		private List<HexEditorElementDescriptor> __DataVisualMapping = new List<HexEditorElementDescriptor>();
		/// <summary>
		/// Maps each character column of a line to the byte index drawn there, or -1 for offset
		/// text and gap columns.
		/// </summary>
		private List<int> __ElementToByteTable = new List<int>();
		/// <summary>
		/// Caption lines are interleaved with data lines, so a visual index differs from a real
		/// data line number; GetVisualLineNumber and GetRealLineNumber convert between them.
		/// </summary>
		private ObservableCollection<HexEditorLine> __Lines = new ObservableCollection<HexEditorLine>();
		/// <summary>
		/// Undo and redo share a single action type; Undo and Redo move an action from one stack to
		/// the other.
		/// </summary>
		private LimitedStack<UndoRedoAction> __UndoStack = new LimitedStack<UndoRedoAction>(0x800);
		private LimitedStack<UndoRedoAction> __RedoStack = new LimitedStack<UndoRedoAction>(0x800);
		/// <summary>
		/// Key is the byte offset from the segment start, value is the byte as it was before its
		/// first edit in the session, or as of the last DataWasSaved; later edits never overwrite
		/// an existing entry.
		/// </summary>
		private Dictionary<int, byte> __ModifiedBytes = new Dictionary<int, byte>();
		#endregion
		#region Static fields.

		/// <summary>
		/// A negative top margin of one character height, which lifts the element it is applied to
		/// by one text line.
		/// </summary>
		public static Thickness InternalScrollBarMargin
		{
			get { return new Thickness(0.0, -CharSize.Height, 0.0, 0.0); }
		}

		/// <summary>
		/// Measured once from a single "F" in Courier New at 14 units; every column and row
		/// computation assumes each character is CharSize.Width wide and each line CharSize.Height
		/// tall.
		/// </summary>
		public static Size CharSize;

		static HexEditorContainer()
		{
			// Try to get approximate character size for the current typeface.
			var formattedText = new FormattedText(
				"F",
				CultureInfo.CurrentCulture,
				FlowDirection.LeftToRight,
				new Typeface("Courier New"),
				14.0,
				Brushes.Black
			);

			CharSize = new Size(formattedText.Width, formattedText.Height);
		}
		#endregion
		#region Fields.

		/// <summary>
		/// Static layout sizes in characters, shared by every instance: bytes per group, gap after
		/// the offset and before the text column, extra gap between groups, and offset width.
		/// </summary>
		public static int BytesPerSubsection = 8;
		public static byte SectionOffset = 4;
		public static byte SubsectionOffset = 2;
		/// <summary>
		/// Reset by OnDataChanged from the digit count of DataStartsFrom, so a data change in any
		/// instance alters this width for all of them.
		/// </summary>
		public static byte OffsetSectionSize = 8;
		#endregion
		#region Constructors.

		public HexEditorContainer()
		{
			InitializeComponent();

			__SelectionLineStart = -1;
			__SelectionLineEnd = -1;
			__SelectionStart = -1;
			__SelectionEnd = -1;
			__SelectingWithMouse = false;
			__IsMouseAutoscroll = false;

			// The standard application commands reach these handlers both through their default
			// keyboard gestures and through the context menu, which targets this control.
			this.CommandBindings.Add(new CommandBinding(ApplicationCommands.Copy, new ExecutedRoutedEventHandler(CopyData), new CanExecuteRoutedEventHandler(CanCopy)));
			this.CommandBindings.Add(new CommandBinding(ApplicationCommands.Paste, new ExecutedRoutedEventHandler(PasteData), new CanExecuteRoutedEventHandler(CanPaste)));
			this.CommandBindings.Add(new CommandBinding(ApplicationCommands.Undo, new ExecutedRoutedEventHandler(Undo), new CanExecuteRoutedEventHandler(CanUndo)));
			this.CommandBindings.Add(new CommandBinding(ApplicationCommands.Redo, new ExecutedRoutedEventHandler(Redo), new CanExecuteRoutedEventHandler(CanRedo)));

			Lines.ItemsSource = __Lines;
			// The context menu is created on Loaded; OnMouseRightButtonDown uses it, so a right
			// click before loading would find it unset.
			this.Loaded += HexEditorContainer_Loaded;
		}

		private ScrollViewer InternalScrollViewer
		{
			// Looks up the scroll viewer by name inside the ItemsControl's template, so it is
			// available only after the template has been applied.
			get { return this.Lines.Template.FindName("InternalScrollViewer", this.Lines) as ScrollViewer; }
		}

		private ItemsPresenter InternalItemsPresenter
		{
			get { return InternalScrollViewer.Content as ItemsPresenter; }
		}
		#endregion

		#region Public properties.
		public Segment Data
		{
			get { return (Segment)GetValue(DataProperty); }
			set { SetValue(DataProperty, value); }
		}

		public Int64 DataStartsFrom
		{
			get { return (Int64)GetValue(DataStartsFromProperty); }
			set { SetValue(DataStartsFromProperty, value); }
		}

		public byte BytesPerLine
		{
			get { return (byte)GetValue(BytesPerLineProperty); }
			set { SetValue(BytesPerLineProperty, value); }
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

		public Brush SectorCaptionBackground
		{
			get { return (Brush)GetValue(SectorCaptionBackgroundProperty); }
			set { SetValue(SectorCaptionBackgroundProperty, value); }
		}

		public Brush SectorCaptionForeground
		{
			get { return (Brush)GetValue(SectorCaptionForegroundProperty); }
			set { SetValue(SectorCaptionForegroundProperty, value); }
		}

		public bool DrawDataRepresentation
		{
			get { return (bool)GetValue(DrawDataRepresentationProperty); }
			set { SetValue(DrawDataRepresentationProperty, value); }
		}

		public bool ReadOnlyMode
		{
			get { return (bool)GetValue(ReadOnlyModeProperty); }
			set { SetValue(ReadOnlyModeProperty, value); }
		}

		/// <summary>
		/// Reports a pending change if any line says it holds a modified byte, which follows from
		/// the SetModified calls made by edits, pastes and undo/redo.
		/// </summary>
		public bool HasModifiedValues
		{
			get
			{
				foreach (var line in __Lines)
				{
					if (line.IsModified)
						return true;
				}

				return false;
			}
		}
		#endregion

		#region Implementation.
		private void HexEditorContainer_Loaded(object sender, RoutedEventArgs e)
		{
			CreateContextMenu();
		}
		#region Command handlers.
		private void CanCopy(object sender, CanExecuteRoutedEventArgs e)
		{
			e.CanExecute = !NothingSelected();
		}

		/// <summary>
		/// Puts the selection on the clipboard twice: as raw bytes under the custom "ByteData"
		/// format, which Paste reads, and as hex text built from each line's HexString (two
		/// characters per byte).
		/// </summary>
		private void CopyData(object sender, ExecutedRoutedEventArgs e)
		{
			byte[] selectedData = GetSelectedData();

			string selectedHexData = "";

			int sl = __SelectionLineStart;
			int el = __SelectionLineEnd;

			if (el < sl)
			{
				int t = sl;
				sl = el;
				el = t;
			}

			int sp = __SelectionStart;
			int ep = __SelectionEnd;

			if (__SelectionLineEnd < __SelectionLineStart || (__SelectionLineEnd == __SelectionLineStart && __SelectionEnd < __SelectionStart))
			{
				int t = sp;
				sp = ep;
				ep = t;
			}

			if (sl < el)
			{
				// The first line contributes from byte sp onward, the middle lines contribute
				// whole (captions skipped), and the last line contributes up to and including byte
				// ep.
				selectedHexData += __Lines[sl].HexString.Remove(0, sp * 2);

				for (int i = sl + 1; i < el; i++)
				{
					if (__Lines[i].IsCaptionLine == false)
					{
						selectedHexData += __Lines[i].HexString;
					}
				}

				// Removing from (ep+1)*2 cuts the hex after the last selected byte; when ep is the
				// last byte of a full line nothing needs removing.
				if (ep < (this.BytesPerLine - 1))
				{
					selectedHexData += __Lines[el].HexString.Remove((ep + 1) * 2);
				}
				else
				{
					selectedHexData += __Lines[el].HexString;
				}
			}
			else
			{
				if (ep < (this.BytesPerLine - 1))
					selectedHexData += __Lines[sl].HexString.Remove((ep + 1) * 2).Remove(0, sp * 2);
				else
					selectedHexData += __Lines[sl].HexString.Remove(0, sp * 2);
			}

			DataObject clipboardData = new DataObject();
			// Only the "ByteData" format can be pasted back, so hex text copied from another
			// program is not accepted by Paste.
			clipboardData.SetData("ByteData", selectedData);
			clipboardData.SetData(DataFormats.Text, selectedHexData);

			Clipboard.SetDataObject(clipboardData);
		}

		private void CanPaste(object sender, CanExecuteRoutedEventArgs e)
		{
			if (ReadOnlyMode)
			{
				e.CanExecute = false;
				return;
			}
			// Paste also needs a selection, because pasted bytes are written starting at the
			// selection anchor.
			e.CanExecute = Clipboard.ContainsData("ByteData") && !NothingSelected();
		}

		private void PasteData(object sender, ExecutedRoutedEventArgs e)
		{
			// Reads the raw bytes stored by CopyData and passes them to the public PasteData,
			// which does the writing and undo bookkeeping.
			if (!Clipboard.ContainsData("ByteData"))
				return;

			var clipboardData = Clipboard.GetDataObject() as DataObject;
			byte[] encodedData = (byte[])clipboardData.GetData("ByteData");

			PasteData(encodedData);
		}

		private void CanUndo(object sender, CanExecuteRoutedEventArgs e)
		{
			if (ReadOnlyMode)
			{
				e.CanExecute = false;
				return;
			}
			e.CanExecute = __UndoStack.Count > 0;
		}

		/// <summary>
		/// Writes each byte of the action's PreviousValues back into the segment, refreshes
		/// highlighting, then moves the action to the redo stack.
		/// </summary>
		private void Undo(object sender, ExecutedRoutedEventArgs e)
		{
			UndoRedoAction action = __UndoStack.Pop();

			var lines = new HashSet<int>();
			for (int i = 0; i < action.Count; i++)
			{
				int realLineNumber = (action.StartOffset + i) / BytesPerLine;
				int elementNumber = (action.StartOffset + i) % BytesPerLine;
				int visualLineNumber = GetVisualLineNumber(realLineNumber, BytesPerLine);

				Marshal.WriteByte(this.Data.Data, action.StartOffset + i, action.PreviousValues[i]);
				// The byte stays highlighted only if the restored value still differs from the
				// value recorded before its first edit; every offset here was recorded in
				// __ModifiedBytes before the action was pushed.
				__Lines[visualLineNumber].SetModified(__DataVisualMapping[elementNumber], __ModifiedBytes[action.StartOffset + i] != action.PreviousValues[i]);

				lines.Add(visualLineNumber);
			}

			// Undo and Redo both write PreviousValues and both rebuild the action with the two
			// arrays swapped before pushing it to the other stack, so each move flips which array
			// is written next.
			var newAction = new UndoRedoAction(action.StartOffset, action.NewValues, action.PreviousValues);
			__RedoStack.Push(newAction);

			int line = GetVisualLineNumber(action.StartOffset / BytesPerLine, BytesPerLine);
			int element = action.StartOffset % BytesPerLine;
			// The caret goes to the first byte of the undone range.
			MoveSelection(line, element);

			// Only changed lines that are currently visible are repainted now; the rest are
			// repainted when scrolling brings them into view.
			foreach (int l in lines)
				__Lines[l].IsDirty = true;
			InvalidateDirtyVisibleLines();
		}

		private void CanRedo(object sender, CanExecuteRoutedEventArgs e)
		{
			if (ReadOnlyMode)
			{
				e.CanExecute = false;
				return;
			}
			e.CanExecute = __RedoStack.Count > 0;
		}

		/// <summary>
		/// Mirrors Undo: writes the action's PreviousValues, which after Undo's swap are the bytes
		/// the undone edit had written, then returns the action to the undo stack.
		/// </summary>
		private void Redo(object sender, ExecutedRoutedEventArgs e)
		{
			UndoRedoAction action = __RedoStack.Pop();

			var lines = new HashSet<int>();
			for (int i = 0; i < action.Count; i++)
			{
				int realLineNumber = (action.StartOffset + i) / BytesPerLine;
				int elementNumber = (action.StartOffset + i) % BytesPerLine;
				int visualLineNumber = GetVisualLineNumber(realLineNumber, BytesPerLine);

				Marshal.WriteByte(this.Data.Data, action.StartOffset + i, action.PreviousValues[i]);
				__Lines[visualLineNumber].SetModified(__DataVisualMapping[elementNumber], __ModifiedBytes[action.StartOffset + i] != action.PreviousValues[i]);

				lines.Add(visualLineNumber);
			}

			var newAction = new UndoRedoAction(action.StartOffset, action.NewValues, action.PreviousValues);
			__UndoStack.Push(newAction);

			// The caret goes after the last redone byte; for example, with 16 bytes per line, a
			// range ending at offset 15 would put it on byte 15, so the next check moves it to
			// byte 0 of the next line.
			int line = GetVisualLineNumber((action.StartOffset + action.Count - 1) / BytesPerLine, BytesPerLine);
			int element = (action.StartOffset + action.Count - 1) % BytesPerLine;

			// Wraps to the next data line only when the last byte was at the end of a line and a
			// later visual line exists.
			if (element == this.BytesPerLine - 1 && line < (__Lines.Count - 1))
			{
				element = 0;
				line = GetVisualLineNumber((action.StartOffset + action.Count) / BytesPerLine, BytesPerLine);
			}

			MoveSelection(line, element);

			foreach (int l in lines)
				__Lines[l].IsDirty = true;
			InvalidateDirtyVisibleLines();
		}
		#endregion
		#region Factory methods.
		/// <summary>
		/// Each data line binds its brushes and text-column flag one way to the container, so later
		/// changes to those properties reach every line without rebuilding.
		/// </summary>
		private static HexEditorLine CreateDataVisualLine(long offset, Segment data, HexEditorContainer container)
		{
			var result = new HexEditorLine(offset, data);

			result.SetBinding(HexEditorLine.BackgroundProperty, new Binding("Background") { Source = container, Mode = BindingMode.OneWay });
			result.SetBinding(HexEditorLine.ForegroundProperty, new Binding("Foreground") { Source = container, Mode = BindingMode.OneWay });
			result.SetBinding(HexEditorLine.ModifiedBrushProperty, new Binding("ModifiedBrush") { Source = container, Mode = BindingMode.OneWay });
			result.SetBinding(HexEditorLine.HexSelectionBrushProperty, new Binding("HexSelectionBrush") { Source = container, Mode = BindingMode.OneWay });
			result.SetBinding(HexEditorLine.DataSelectionBrushProperty, new Binding("DataSelectionBrush") { Source = container, Mode = BindingMode.OneWay });
			result.SetBinding(HexEditorLine.DrawDataRepresentationProperty, new Binding("DrawDataRepresentation") { Source = container, Mode = BindingMode.OneWay });

			return result;
		}

		/// <summary>
		/// Caption lines take their colours from the sector caption brushes instead of the normal
		/// foreground and background.
		/// </summary>
		private static HexEditorLine CreateCaptionVisualLine(long offset, int bytesPerLine, HexEditorContainer container)
		{
			var result = new HexEditorLine(offset, bytesPerLine);

			result.SetBinding(HexEditorLine.DrawDataRepresentationProperty, new Binding("DrawDataRepresentation") { Source = container, Mode = BindingMode.OneWay });
			result.SetBinding(HexEditorLine.BackgroundProperty, new Binding("SectorCaptionBackground") { Source = container, Mode = BindingMode.OneWay });
			result.SetBinding(HexEditorLine.ForegroundProperty, new Binding("SectorCaptionForeground") { Source = container, Mode = BindingMode.OneWay });

			return result;
		}
		#endregion

		#region Dependency properties callbacks.
		/// <summary>
		/// Only the column-to-byte table changes here; __DataVisualMapping always includes text
		/// column positions, so it does not need rebuilding.
		/// </summary>
		private static void OnDrawDataRepresentationChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
		{
			var control = sender as HexEditorContainer;

			control.BuildElementToByteTable(control.BytesPerLine, control.DrawDataRepresentation);
			control.OffsetCaptionLine.DrawDataRepresentation = control.DrawDataRepresentation;
		}

		/// <summary>
		/// Resets all editing state, recomputes the offset width and both column tables, then
		/// builds lines: a caption before every 512-byte boundary and data lines of BytesPerLine
		/// bytes.
		/// </summary>
		private static void OnDataChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
		{
			var hexEditorControl = sender as HexEditorContainer;
			var newData = e.NewValue as Segment;

			hexEditorControl.__Lines.Clear();
			hexEditorControl.__SelectedLines.Clear();
			hexEditorControl.__UndoStack.Clear();
			hexEditorControl.__RedoStack.Clear();
			hexEditorControl.__ModifiedBytes.Clear();

			// For example, DataStartsFrom 0x100000000 formats as nine hex digits, widening the
			// offset column from 8 to 9 characters.
			int offsetLen = hexEditorControl.DataStartsFrom.ToString("X").Length;
			HexEditorContainer.OffsetSectionSize = (byte)Math.Max(0x08, offsetLen);

			// The tables are built before the lines and before the early return, so they always
			// match the current sizes, even with no data.
			hexEditorControl.BuildDataMapping(hexEditorControl.BytesPerLine);
			hexEditorControl.BuildElementToByteTable(hexEditorControl.BytesPerLine, hexEditorControl.DrawDataRepresentation);

			hexEditorControl.OffsetCaptionLine.InvalidateVisual();

			// With null data the control is left empty, and NothingSelected reports no selection
			// because __Lines is empty.
			if (newData == null)
				return;

			long realOffset = 0;
			// Each data line is a Segment of the new data at realOffset; with 1030 bytes and 16
			// per line this gives captions at 0, 512 and 1024, 64 full lines and a final line of 6
			// bytes.
			while (realOffset < (long)newData.Size)
			{
				// 512 is hardcoded, since I won't support other sector sizes anyway
				if (realOffset % 512 == 0)
				{
					HexEditorLine captionLine = CreateCaptionVisualLine(realOffset + hexEditorControl.DataStartsFrom, hexEditorControl.BytesPerLine, hexEditorControl);
					hexEditorControl.__Lines.Add(captionLine);
				}

				uint lineSize;
				// Only the final line can be shorter than BytesPerLine; MoveSelection and
				// NextSelection clamp byte indices to that line's length.
				if ((ulong)((long)newData.Size - realOffset) < hexEditorControl.BytesPerLine)
				{
					lineSize = (uint)((long)newData.Size - realOffset);
				}
				else
				{
					lineSize = hexEditorControl.BytesPerLine;
				}

				Segment dataLine = new Segment(newData, (uint)realOffset, lineSize);
				HexEditorLine hexLine = CreateDataVisualLine(realOffset + hexEditorControl.DataStartsFrom, dataLine, hexEditorControl);

				hexEditorControl.__Lines.Add(hexLine);

				realOffset += hexEditorControl.BytesPerLine;
			}

			// Needs the lines and __DataVisualMapping built above, since MoveSelection indexes
			// both.
			hexEditorControl.SetupInitialSelection();
		}

		/// <summary>
		/// Relays out the same data at a new width, keeping undo and redo history and
		/// __ModifiedBytes, which are keyed by data offset and so do not depend on the layout.
		/// </summary>
		private static void OnBytesPerLineChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
		{
			var hexEditorControl = sender as HexEditorContainer;
			byte newValue = (byte)e.NewValue;

			// This will trigger the necessary events.
			hexEditorControl.OffsetCaptionLine.BytesPerLine = newValue;

			if (hexEditorControl.Data == null)
				return;

			// The selection is not cleared field by field here; SetupInitialSelection below
			// replaces it with the first byte.
			hexEditorControl.__Lines.Clear();
			hexEditorControl.__SelectedLines.Clear();

			long realOffset = 0;
			while (realOffset < (long)hexEditorControl.Data.Size)
			{
				if (realOffset % 512 == 0)
				{
					HexEditorLine captionLine = CreateCaptionVisualLine(realOffset + hexEditorControl.DataStartsFrom, newValue, hexEditorControl);
					hexEditorControl.__Lines.Add(captionLine);
				}

				uint lineSize;
				if ((ulong)((long)hexEditorControl.Data.Size - realOffset) < newValue)
				{
					lineSize = (uint)((long)hexEditorControl.Data.Size - realOffset);
				}
				else
				{
					lineSize = newValue;
				}

				Segment dataLine = new Segment(hexEditorControl.Data, (uint)realOffset, lineSize);
				HexEditorLine hexLine = CreateDataVisualLine(realOffset + hexEditorControl.DataStartsFrom, dataLine, hexEditorControl);

				hexEditorControl.__Lines.Add(hexLine);

				realOffset += newValue;
			}

			// Both tables must be rebuilt before RestoreModifiedBytes and SetupInitialSelection,
			// which index __DataVisualMapping with the new width.
			hexEditorControl.BuildDataMapping(newValue);
			hexEditorControl.BuildElementToByteTable(newValue, hexEditorControl.DrawDataRepresentation);

			// Restore modified bytes.
			hexEditorControl.RestoreModifiedBytes(hexEditorControl, newValue);

			hexEditorControl.SetupInitialSelection();
		}

		public delegate void ScrollDownDelegate();
		/// <summary>
		/// Runs on a background thread, posting one ScrollDown to the UI thread every 75 ms until
		/// __IsMouseAutoscroll is cleared, so the selection grows by one line per tick.
		/// </summary>
		private void SlowlyScrollDown()
		{
			while (__IsMouseAutoscroll)
			{
				this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new ScrollDownDelegate(ScrollDown));
				Thread.Sleep(75);
			}
		}

		/// <summary>
		/// Runs on the UI thread; extending the selection down also scrolls it into view through
		/// ExtendSelectionToNext.
		/// </summary>
		private void ScrollDown()
		{
			ExtendSelectionToNext(HexEditorSelectionDirecion.Down);
		}

		public delegate void ScrollUpDelegate();
		private void SlowlyScrollUp()
		{
			while (__IsMouseAutoscroll)
			{
				this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new ScrollUpDelegate(ScrollUp));
				Thread.Sleep(75);
			}
		}

		private void ScrollUp()
		{
			ExtendSelectionToNext(HexEditorSelectionDirecion.Up);
		}
		#endregion

		#region Mouse handling.
		/// <summary>
		/// While a drag is in progress, a pointer inside the data area extends the selection to the
		/// byte under it; a pointer near or past the top or bottom edge starts autoscrolling
		/// instead.
		/// </summary>
		protected override void OnMouseMove(MouseEventArgs e)
		{
			base.OnMouseMove(e);

			if (e.LeftButton != MouseButtonState.Pressed || !__SelectingWithMouse)
				return;

			var mousePosition = e.GetPosition(this.InternalItemsPresenter);
			// The inner rectangle leaves a 10-unit band at the top and bottom; a drag into those
			// bands triggers autoscroll rather than direct selection.
			var boundRect = new Rect(
				0.0,
				10.0,
				this.InternalItemsPresenter.RenderSize.Width,
				this.InternalItemsPresenter.RenderSize.Height - 20.0
			);

			if (boundRect.Contains(mousePosition))
			{
				// Extend selection to this point.
				int line = GetVisualLineNumberFromPosition(mousePosition.Y);
				int element = GetByteNumber(mousePosition.X);

				ExtendSelection(line, element);
				ApplySelection();
			}
			else
			{
				// Only one autoscroll thread runs at a time; this flag blocks a second one while
				// the first is active.
				if (__IsMouseAutoscroll)
					return;

				// Autoscroll. Since I don't need accurate distance calculation
				// or to trigger scrolling when some line became partally visible,
				// I'll use simple threshold without any calculations  
				if (mousePosition.Y >= InternalItemsPresenter.RenderSize.Height - 10)
				{
					// Capturing the mouse first keeps move and button events arriving here while
					// the pointer is outside, which is how the capture handlers later stop the
					// scroll.
					EnableAutscrolling(true);
					var scrollDownThread = new Thread(new ThreadStart(SlowlyScrollDown));
					scrollDownThread.Start();
				}
				else if (mousePosition.Y <= 10)
				{
					EnableAutscrolling(true);
					var scrollUpThread = new Thread(new ThreadStart(SlowlyScrollUp));
					scrollUpThread.Start();
				}
			}
		}

		/// <summary>
		/// A plain click moves the caret, and a Shift click extends the selection from the existing
		/// anchor; a click off any byte gives -1, which both methods ignore.
		/// </summary>
		protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
		{
			base.OnMouseLeftButtonDown(e);

			var mousePosition = e.GetPosition(this.InternalItemsPresenter);
			var boundRect = new Rect(this.InternalItemsPresenter.RenderSize);

			if (!boundRect.Contains(mousePosition))
				return;

			int lineNumber = GetVisualLineNumberFromPosition(mousePosition.Y);
			int bytePosition = GetByteNumber(mousePosition.X);

			if ((Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift)
			{
				// Extend selection to this point.
				ExtendSelection(lineNumber, bytePosition);
			}
			else
			{
				// Move selection to this point.
				MoveSelection(lineNumber, bytePosition);
			}
			ApplySelection();

			// Taking keyboard focus makes typed digits, arrow keys and the command gestures act on
			// this control.
			__SelectingWithMouse = true;
			if (Keyboard.FocusedElement != this)
				Keyboard.Focus(this);
		}

		protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
		{
			base.OnMouseLeftButtonUp(e);

			__SelectingWithMouse = false;
		}

		/// <summary>
		/// A right click inside the current selection keeps it, so the context menu acts on it; a
		/// click outside first moves the caret to the clicked byte.
		/// </summary>
		protected override void OnMouseRightButtonDown(MouseButtonEventArgs e)
		{
			base.OnMouseRightButtonDown(e);

			var mousePosition = e.GetPosition(this.InternalItemsPresenter);
			var boundRect = new Rect(this.InternalItemsPresenter.RenderSize);

			if (!boundRect.Contains(mousePosition))
				return;

			int visualLineNumber = GetVisualLineNumberFromPosition(mousePosition.Y);
			int lineNumber = GetRealLineNumber(visualLineNumber);
			int bytePosition = GetByteNumber(mousePosition.X);

			int mouseVisual = lineNumber * BytesPerLine + bytePosition;

			int selectionMin = 0;
			int selectionMax = 0;

			if (__SelectionLineEnd < __SelectionLineStart)
			{
				selectionMin = GetRealLineNumber(__SelectionLineEnd) * BytesPerLine + __SelectionEnd;
				selectionMax = GetRealLineNumber(__SelectionLineStart) * BytesPerLine + __SelectionStart;
			}
			else
			{
				selectionMin = GetRealLineNumber(__SelectionLineStart) * BytesPerLine + __SelectionStart;
				selectionMax = GetRealLineNumber(__SelectionLineEnd) * BytesPerLine + __SelectionEnd;
			}

			if (mouseVisual < selectionMin || mouseVisual > selectionMax)
				// Move selection to this point.
				MoveSelection(visualLineNumber, bytePosition);

			__ContextMenu.PlacementTarget = this;
			__ContextMenu.IsOpen = true;
		}

		/// <summary>
		/// Ends autoscrolling when the button is released while the mouse is captured.
		/// </summary>
		private void PreviewMouseUpOutsideCapturedElement(object sender, MouseButtonEventArgs e)
		{
			EnableAutscrolling(false);
		}

		/// <summary>
		/// Stops autoscrolling once the captured pointer returns inside the inner rectangle,
		/// handing control back to OnMouseMove.
		/// </summary>
		private void CapturedMouseMove(object sender, MouseEventArgs e)
		{
			if (!this.IsMouseCaptured)
				return;

			var mousePosition = e.GetPosition(this.InternalItemsPresenter);
			var boundRect = new Rect(
				0.0,
				10.0,
				this.InternalItemsPresenter.RenderSize.Width,
				this.InternalItemsPresenter.RenderSize.Height - 20.0
			);

			if (boundRect.Contains(mousePosition))
			{
				EnableAutscrolling(false);
			}
		}
		#endregion
		#region Keyboard handling.
		/// <summary>
		/// Maps navigation keys to a direction; Shift extends the selection and other keys pass
		/// through unhandled to the rest of the control.
		/// </summary>
		protected override void OnPreviewKeyDown(KeyEventArgs e)
		{
			base.OnPreviewKeyDown(e);

			// Modifiers are compared for equality, so with Ctrl and Shift both held neither flag
			// is set and Ctrl+Shift+Home acts as a plain Home move.
			bool ctrlPressed = e.KeyboardDevice.Modifiers == ModifierKeys.Control;
			bool shiftPressed = e.KeyboardDevice.Modifiers == ModifierKeys.Shift;
			var direction = HexEditorSelectionDirecion.None;
			switch (e.Key)
			{
				case Key.Left:
					direction = HexEditorSelectionDirecion.Left;
					e.Handled = true;
					break;

				case Key.Up:
					direction = HexEditorSelectionDirecion.Up;
					e.Handled = true;
					break;

				case Key.Right:
					direction = HexEditorSelectionDirecion.Right;
					e.Handled = true;
					break;

				case Key.Down:
					direction = HexEditorSelectionDirecion.Down;
					e.Handled = true;
					break;

				case Key.PageUp:
					direction = HexEditorSelectionDirecion.PageUp;
					e.Handled = true;
					break;

				case Key.PageDown:
					direction = HexEditorSelectionDirecion.PageDown;
					e.Handled = true;
					break;

				case Key.Home:
					if (ctrlPressed)
						direction = HexEditorSelectionDirecion.CtrlHome;
					else
						direction = HexEditorSelectionDirecion.Home;
					e.Handled = true;
					break;

				case Key.End:
					if (ctrlPressed)
						direction = HexEditorSelectionDirecion.CtrlEnd;
					else
						direction = HexEditorSelectionDirecion.End;
					e.Handled = true;
					break;

				default:
					return;
			}

			if (shiftPressed)
				ExtendSelectionToNext(direction);
			else
				MoveSelectionToNext(direction);
		}

		/// <summary>
		/// Each hex digit typed edits one nibble of the selected byte; any other text is ignored.
		/// </summary>
		protected override void OnPreviewTextInput(TextCompositionEventArgs e)
		{
			base.OnPreviewTextInput(e);

			if (ReadOnlyMode)
				return;

			byte result = 0;
			// Before editing, a multi-byte selection collapses to its earliest byte in data order,
			// since ModifyCurrentElement works on one byte only.
			if (byte.TryParse(e.Text, NumberStyles.HexNumber, null, out result))
			{
				// Make sure we have proper selection.
				// We only want to modify one element at a time.
				if (__SelectionLineEnd < __SelectionLineStart)
				{
					MoveSelection(__SelectionLineEnd, __SelectionEnd);
				}
				else if (__SelectionLineEnd > __SelectionLineStart)
				{
					MoveSelection(__SelectionLineStart, __SelectionStart);
				}
				else
				{
					if (__SelectionEnd > __SelectionStart)
					{
						MoveSelection(__SelectionLineStart, __SelectionStart);
					}
					else if (__SelectionEnd < __SelectionStart)
					{
						MoveSelection(__SelectionLineStart, __SelectionEnd);
					}
				}

				ModifyCurrentElement(result);
			}
		}
		#endregion
		#region Focus handling.
		/// <summary>
		/// Greys the selection brushes while unfocused and repaints the visible lines; these
		/// assignments replace any selection brushes set by the control's user.
		/// </summary>
		protected override void OnLostKeyboardFocus(KeyboardFocusChangedEventArgs e)
		{
			base.OnLostKeyboardFocus(e);

			if (__Lines.Count == 0)
				return;

			// The range treats ViewportHeight as a count of lines, matching how VerticalOffset is
			// used elsewhere.
			HexSelectionBrush = Brushes.LightGray;
			DataSelectionBrush = Brushes.Gainsboro;

			int firstLine = GetVisualLineNumberFromPosition(0.0);
			int lastLine = Math.Min(firstLine + (int)InternalScrollViewer.ViewportHeight, __Lines.Count);

			for (int i = firstLine; i < lastLine; i++)
			{
				__Lines[i].InvalidateVisual();
			}
		}

		/// <summary>
		/// Restores the default selection brushes when focus returns.
		/// </summary>
		protected override void OnGotKeyboardFocus(KeyboardFocusChangedEventArgs e)
		{
			base.OnGotKeyboardFocus(e);

			if (__Lines.Count == 0)
				return;

			HexSelectionBrush = Brushes.LightSkyBlue;
			DataSelectionBrush = Brushes.LightBlue;

			int firstLine = GetVisualLineNumberFromPosition(0.0);
			int lastLine = Math.Min(firstLine + (int)InternalScrollViewer.ViewportHeight, __Lines.Count);

			for (int i = firstLine; i < lastLine; i++)
			{
				__Lines[i].InvalidateVisual();
			}
		}
		#endregion
		#region Header scrolling event handlers.
		/// <summary>
		/// Keeps the offset header horizontally aligned with the data and repaints lines changed
		/// while they were out of view.
		/// </summary>
		private void InternalScrollViewer_ScrollChanged(object sender, ScrollChangedEventArgs e)
		{
			// Keep scrolling header incline with data.
			this.HeaderScroll.ScrollToHorizontalOffset(e.HorizontalOffset);

			InvalidateDirtyVisibleLines();
		}
		#endregion
		#region Helpers.
		/// <summary>
		/// Redraws highlighting after a relayout; a byte edited and then set back to its recorded
		/// value is shown as unmodified.
		/// </summary>
		private void RestoreModifiedBytes(HexEditorContainer hexEditor, int bytesPerLine)
		{
			foreach (int realOffset in __ModifiedBytes.Keys)
			{
				int line = GetVisualLineNumber(realOffset / bytesPerLine, bytesPerLine);
				int element = realOffset % bytesPerLine;
				byte value = Marshal.ReadByte(hexEditor.Data.Data, realOffset);
				__Lines[line].SetModified(__DataVisualMapping[element], __ModifiedBytes[realOffset] != value);
			}
		}

		/// <summary>
		/// For example, with an 8-character offset and 16 bytes per line: columns 0 to 11 are -1,
		/// byte 0 occupies 12 and 13, byte 1 occupies 15 and 16, byte 8 occupies 37 and 38, and the
		/// table ends at 60 without the text column or 80 with it.
		/// </summary>
		private void BuildElementToByteTable(int bytesPerLine, bool drawDataRepresentation)
		{
			__ElementToByteTable.Clear();

			int elementsCounter = 0;
			// The offset text and the gap after it map to no byte.
			for (; elementsCounter < (OffsetSectionSize + SectionOffset); elementsCounter++)
				__ElementToByteTable.Add(-1);

			for (int i = 0; i < bytesPerLine; i++)
			{
				// A new group of BytesPerSubsection bytes is preceded by SubsectionOffset gap
				// columns; any other byte after the first by one gap column.
				if (i > 0 && i % BytesPerSubsection == 0)
				{
					for (int j = elementsCounter; j < elementsCounter + SubsectionOffset; j++)
						__ElementToByteTable.Add(-1);

					elementsCounter += SubsectionOffset;
				}
				else if (i > 0)
				{
					__ElementToByteTable.Add(-1);
					elementsCounter++;
				}

				__ElementToByteTable.Add(i);
				__ElementToByteTable.Add(i);
				elementsCounter += 2;
			}

			// The text column adds a gap and then one column per byte, each mapping to its own
			// byte index.
			if (drawDataRepresentation)
			{
				for (int i = elementsCounter; i < elementsCounter + SectionOffset; i++)
					__ElementToByteTable.Add(-1);
				elementsCounter += SectionOffset;

				for (int i = 0; i < bytesPerLine; i++)
				{
					__ElementToByteTable.Add(i);
				}
			}
		}

		/// <summary>
		/// Builds the per-byte descriptors holding the two hex columns and the text column of each
		/// byte; with the defaults the text column starts at 8+4+48+4 = 64, so byte 0 is (12, 13,
		/// 64) and byte 8 is (37, 38, 72).
		/// </summary>
		private void BuildDataMapping(int bytesPerLine)
		{
			__DataVisualMapping.Clear();

			int hexCounter = OffsetSectionSize + HexEditorContainer.SectionOffset;
			int dataCounter = 0;

			// The text column position is computed even when the text column is hidden, so this
			// table does not depend on DrawDataRepresentation.
			dataCounter += OffsetSectionSize;
			dataCounter += HexEditorContainer.SectionOffset;
			dataCounter += HexEditorContainer.GetHexStringLength(bytesPerLine);
			dataCounter += HexEditorContainer.SectionOffset;

			for (int i = 0; i < bytesPerLine; i++)
			{
				if (i > 0 && i % BytesPerSubsection == 0)
					hexCounter += HexEditorContainer.SubsectionOffset;
				else if (i > 0)
					hexCounter++;

				// Hex columns follow the same gap rules as BuildElementToByteTable, so both tables
				// agree on where each byte sits.
				var desc = new HexEditorElementDescriptor(hexCounter, hexCounter + 1, dataCounter + i, dataCounter + i, i);

				__DataVisualMapping.Add(desc);

				hexCounter += 2;
			}
		}

		/// <summary>
		/// For 16 bytes with groups of 8: 32 digit columns, 14 single gaps and one double gap,
		/// giving 48.
		/// </summary>
		private static int GetHexStringLength(int bytesPerLine)
		{
			int hexLen = 0;
			for (int i = 0; i < bytesPerLine; i++)
			{
				if (i > 0 && i % BytesPerSubsection == 0)
				{
					hexLen += HexEditorContainer.SubsectionOffset;
				}
				else if (i > 0)
				{
					hexLen++; // Only spaces between bytes
				}
				hexLen += 2;
			}
			return hexLen;
		}

		/// <summary>
		/// Reports no selection if any selection field is -1 or no lines exist.
		/// </summary>
		private bool NothingSelected()
		{
			if (__SelectionLineStart == -1 || __SelectionLineEnd == -1 ||
				 __SelectionStart == -1 || __SelectionEnd == -1 || __Lines.Count == 0)
			{
				return true;
			}
			return false;
		}

		/// <summary>
		/// Turning autoscroll on captures the mouse; turning it off releases capture and clears the
		/// flag the scroll threads poll.
		/// </summary>
		private void EnableAutscrolling(bool isEnabled)
		{
			if (isEnabled)
			{
				Mouse.Capture(this);
				__IsMouseAutoscroll = true;
			}
			else
			{
				this.ReleaseMouseCapture();
				__IsMouseAutoscroll = false;
			}
		}

		/// <summary>
		/// Converts an x position to a byte index through __ElementToByteTable, adding the
		/// horizontal scroll offset; positions past the table give -1.
		/// </summary>
		private int GetByteNumber(double position)
		{
			// Consider horizontal offset.
			double hoffset = InternalScrollViewer.HorizontalOffset;

			int result = (int)((position + hoffset) / CharSize.Width);

			if (result >= __ElementToByteTable.Count)
				return -1;

			// A gap column snaps to the nearer byte: at column 14.3 rounding gives 14, which steps
			// back to 13 (byte 0); at 14.6 rounding gives 15 (byte 1).
			if (__ElementToByteTable[result] == -1)
			{
				int alternative = (int)Math.Round((position + hoffset) / CharSize.Width);
				if (alternative == result && alternative > 0)
					alternative--;

				if (alternative >= __ElementToByteTable.Count)
					alternative = __ElementToByteTable.Count - 1;

				if (__ElementToByteTable[alternative] != -1)
					return __ElementToByteTable[alternative];
				else
				{
					if (alternative < result && result < __ElementToByteTable.Count)
						return __ElementToByteTable[result + 1];
					else if (alternative > result && result > 0)
						return __ElementToByteTable[result - 1];
				}
			}

			return __ElementToByteTable[result];
		}

		/// <summary>
		/// Treats VerticalOffset as a whole number of lines and adds the rows below the top of the
		/// view; rows past the last line give -1.
		/// </summary>
		private int GetVisualLineNumberFromPosition(double position)
		{
			int offset = (int)(position / CharSize.Height);

			// Consider vertical offset.
			int vOffset = (int)InternalScrollViewer.VerticalOffset;

			int realLine = vOffset + offset;
			if (realLine < __Lines.Count)
				return realLine;

			return -1;
		}

		private int GetVisualLineNumber(int realLineNumber, int bytesPerLine)
		{
			int linesPerSector = 512 / bytesPerLine;
			int numCaptionLines = 1;
			for (int i = 1; i <= realLineNumber; i++)
			{
				if (i % linesPerSector == 0)
					numCaptionLines++;
			}

			// The result is clamped to the last line, so an offset just past the data maps to the
			// final line.
			return Math.Min(realLineNumber + numCaptionLines, __Lines.Count-1);
		}

		private int GetRealLineNumber(int visualLineNumber)
		{
			int realLine = 0;
			for (int i=0; i < visualLineNumber && i < __Lines.Count; i++)
			{
				if (__Lines[i].IsCaptionLine == false)
					realLine++;
			}
			return realLine;
		}
		#endregion

		#region Navigation and selection.
		/// <summary>
		/// Scrolls the minimum needed to bring a visual line into view, with VerticalOffset counted
		/// in lines.
		/// </summary>
		public void Autoscroll(int visualLine)
		{
			// Conside visual representation.
			var itemsControl = InternalScrollViewer.Content as ItemsPresenter;

			// Calculate if visible and scroll.
			int topLine = (int)InternalScrollViewer.VerticalOffset;
			int bottomLine = topLine + (int)(itemsControl.ActualHeight / CharSize.Height);

			if (visualLine < topLine)
			{
				InternalScrollViewer.ScrollToVerticalOffset(visualLine);
			}
			else if (visualLine >= bottomLine)
			{
				int difference = visualLine - bottomLine + 1;
				InternalScrollViewer.ScrollToVerticalOffset(topLine + difference);
			}

			// Forces layout so that position-to-line conversions made right after use the new
			// offset.
			InternalScrollViewer.UpdateLayout();
		}

		private void ClearSelection()
		{
			// Will clear only selected lines that are in view.
			// Lines outside of view will be unselected when the
			// processing of each of them completes.
			foreach (int lineNumber in __SelectedLines)
			{
				__Lines[lineNumber].ClearSelection();
			}
			__SelectedLines.Clear();
		}

		/// <summary>
		/// Collapses the selection to one byte and clears that column's nibble state, so the next
		/// typed digit edits the high nibble.
		/// </summary>
		private void MoveSelection(int line, int element)
		{
			if (line == -1 || element == -1 || __Lines[line].IsCaptionLine == true)
				return;
			// The last line may hold fewer bytes than BytesPerLine.
			element = Math.Min(element, __Lines[line].HexString.Length / 2 - 1);

			__SelectionLineStart = line;
			__SelectionLineEnd = line;
			__SelectionStart = element;
			__SelectionEnd = element;

			// __SelectionEnd equals the target byte here, so this resets the column just moved to.
			__DataVisualMapping[__SelectionEnd].InProcess = false;

			ApplySelection();
			Autoscroll(line);
		}

		private void MoveSelectionToNext(HexEditorSelectionDirecion direction)
		{
			NextSelection(direction, false);
			Autoscroll(__SelectionLineEnd);
		}

		/// <summary>
		/// Moves only the selection end, keeping the anchor; caption lines and -1 positions are
		/// ignored.
		/// </summary>
		private void ExtendSelection(int toLine, int toElement)
		{
			if (toLine == -1 || toElement == -1 || __Lines[toLine].IsCaptionLine == true)
				return;
			toElement = Math.Min(toElement, __Lines[toLine].HexString.Length / 2 - 1);

			__SelectionLineEnd = toLine;
			__SelectionEnd = toElement;

			__DataVisualMapping[__SelectionEnd].InProcess = false;

			ApplySelection();
			Autoscroll(toLine);
		}

		private void ExtendSelectionToNext(HexEditorSelectionDirecion direction)
		{
			NextSelection(direction, true);
			Autoscroll(__SelectionLineEnd);
		}

		/// <summary>
		/// Moves the selection end one step in the given direction, then either keeps the anchor
		/// (extend) or collapses onto the new end.
		/// </summary>
		private void NextSelection(HexEditorSelectionDirecion direction, bool extend)
		{
			if (NothingSelected())
				return;

			// Leaving a byte mid-edit discards the half-typed state, so the next digit starts a
			// fresh byte.
			__DataVisualMapping[__SelectionStart].InProcess = false;
			__DataVisualMapping[__SelectionEnd].InProcess = false;

			// Determine where to move the end of current selection.
			if (direction == HexEditorSelectionDirecion.Right)
			{
				// Moving right past the last byte wraps to byte 0 of the next line, stepping over
				// one caption line.
				if (__SelectionEnd < (this.BytesPerLine - 1))
				{
					__SelectionEnd++;
				}
				else if (__SelectionLineEnd < (__Lines.Count - 1))
				{
					__SelectionEnd = 0;
					__SelectionLineEnd++;

					// Skip any caption lines.
					if (__Lines[__SelectionLineEnd].IsCaptionLine == true && __SelectionLineEnd < (__Lines.Count - 1))
						__SelectionLineEnd++;
				}
			}
			else if (direction == HexEditorSelectionDirecion.Left)
			{
				if (__SelectionEnd > 0)
				{
					__SelectionEnd--;
				}
				else if (__SelectionLineEnd > 1)
				{
					__SelectionEnd = this.BytesPerLine - 1;
					__SelectionLineEnd--;

					// Skip any caption lines.
					if (__Lines[__SelectionLineEnd].IsCaptionLine == true && __SelectionLineEnd > 1)
						__SelectionLineEnd--;
				}
			}
			else if (direction == HexEditorSelectionDirecion.Up)
			{
				// Up and Down step over a single caption line so the end lands on data.
				if (__SelectionLineEnd > 1)
				{
					__SelectionLineEnd--;

					// Skip any caption lines.
					if (__Lines[__SelectionLineEnd].IsCaptionLine == true && __SelectionLineEnd > 1)
						__SelectionLineEnd--;
				}
			}
			else if (direction == HexEditorSelectionDirecion.Down)
			{
				if (__SelectionLineEnd < (__Lines.Count - 1))
				{
					__SelectionLineEnd++;

					// Skip any caption lines.
					if (__Lines[__SelectionLineEnd].IsCaptionLine == true && __SelectionLineEnd < (__Lines.Count - 1))
						__SelectionLineEnd++;
				}
			}
			else if (direction == HexEditorSelectionDirecion.PageUp)
			{
				// One page is a sector's data lines plus its caption; with 16 bytes per line that
				// is 33 visual lines, and the view scrolls by the same amount.
				int linesPerSector = 512 / BytesPerLine + 1;
				__SelectionLineEnd = Math.Max(1, __SelectionLineEnd - linesPerSector);

				InternalScrollViewer.ScrollToVerticalOffset(InternalScrollViewer.VerticalOffset - linesPerSector);
				InternalScrollViewer.UpdateLayout();
			}
			else if (direction == HexEditorSelectionDirecion.PageDown)
			{
				int linesPerSector = 512 / BytesPerLine + 1;
				__SelectionLineEnd = Math.Min(__Lines.Count - 1, __SelectionLineEnd + linesPerSector);

				InternalScrollViewer.ScrollToVerticalOffset(InternalScrollViewer.VerticalOffset + linesPerSector);
				InternalScrollViewer.UpdateLayout();
			}
			else if (direction == HexEditorSelectionDirecion.Home)
			{
				__SelectionEnd = 0;
			}
			else if (direction == HexEditorSelectionDirecion.End)
			{
				__SelectionEnd = this.BytesPerLine - 1;
			}
			else if (direction == HexEditorSelectionDirecion.CtrlHome)
			{
				__SelectionEnd = 0;
				__SelectionLineEnd = 1;
			}
			else if (direction == HexEditorSelectionDirecion.CtrlEnd)
			{
				__SelectionEnd = this.BytesPerLine - 1;
				__SelectionLineEnd = __Lines.Count - 1;
			}

			// Keeps the end inside the target line's bytes, which matters on the short final line;
			// for example, End on a 6-byte line gives byte 5.
			__SelectionEnd = Math.Min(__SelectionEnd, __Lines[__SelectionLineEnd].HexString.Length / 2 - 1);

			// In case the cursor was moved instead of selection being extended.
			if (!extend)
			{
				// Without extension the anchor follows the end, leaving a single selected byte.
				__SelectionLineStart = __SelectionLineEnd;
				__SelectionStart = __SelectionEnd;
			}

			ApplySelection();
		}

		/// <summary>
		/// Redraws the selection from anchor to end: lines leaving the range are cleared, then
		/// partial ranges are drawn on the two end lines and full ranges on lines between them.
		/// </summary>
		private void ApplySelection()
		{
			if (NothingSelected())
				return;
			if (__Lines[__SelectionLineEnd].IsCaptionLine == true || __Lines[__SelectionLineStart].IsCaptionLine == true)
				return;

			// Clear lines that don't have more selection.
			__SelectedLines.RemoveWhere(this.IsNotSelected);

			// Descriptors are looked up by byte index, so start and end carry the column positions
			// each line needs for drawing.
			HexEditorElementDescriptor start = __DataVisualMapping[__SelectionStart];
			HexEditorElementDescriptor end = __DataVisualMapping[__SelectionEnd];

			// A backward selection draws from the end up to the anchor, with the anchor's line
			// selected from byte 0 to the anchor byte.
			if ((__SelectionLineStart > __SelectionLineEnd) ||
				 (__SelectionLineStart == __SelectionLineEnd && __SelectionStart > __SelectionEnd))
			{
				// Reverse selection.
				if (__SelectionLineStart == __SelectionLineEnd)
				{
					__SelectedLines.Add(__SelectionLineStart);
					__Lines[__SelectionLineStart].SelectRange(end, start);
				}
				else
				{
					// Full lines are drawn from the lowest line already selected down to the end
					// line; lines between it and the anchor were drawn by earlier calls as the
					// selection grew.
					int minRow = __SelectionLineEnd;
					if (__SelectedLines.Count > 0)
						minRow = __SelectedLines.Min();

					__Lines[__SelectionLineEnd].SelectRange(end, __DataVisualMapping[BytesPerLine - 1]);
					__SelectedLines.Add(__SelectionLineEnd);

					for (int i = minRow; i > __SelectionLineEnd; i--)
					{
						__Lines[i].SelectRange(__DataVisualMapping[0], __DataVisualMapping[BytesPerLine - 1]);
						if (!__SelectedLines.Contains(i))
							__SelectedLines.Add(i);
					}

					__Lines[__SelectionLineStart].SelectRange(__DataVisualMapping[0], start);
					__SelectedLines.Add(__SelectionLineStart);
				}
			}
			else
			{
				if (__SelectionLineStart == __SelectionLineEnd)
				{
					__SelectedLines.Add(__SelectionLineStart);
					__Lines[__SelectionLineStart].SelectRange(start, end);
				}
				else
				{
					__Lines[__SelectionLineStart].SelectRange(start, __DataVisualMapping[BytesPerLine - 1]);
					__SelectedLines.Add(__SelectionLineStart);

					// Full middle lines are drawn only when the ends are more than one data line
					// apart, which also covers an adjacent pair separated only by a caption.
					int startRealLine = GetRealLineNumber(__SelectionLineStart);
					int endRealLine = GetRealLineNumber(__SelectionLineEnd);

					// If last selected visual line is not equal to real line we marked
					// as selection start - that means we have some caption lines in
					// between, we need to refresh.
					if ((endRealLine - startRealLine) > 1)
					{
						// Starts from the highest line already selected, so as a forward selection
						// grows only newly reached lines are drawn.
						int maxRow = __SelectedLines.Max();
						for (int i = maxRow; i < __SelectionLineEnd; i++)
						{
							if (i != __SelectionLineStart)
							{
								__Lines[i].SelectRange(__DataVisualMapping[0], __DataVisualMapping[BytesPerLine - 1]);
								if (!__SelectedLines.Contains(i))
									__SelectedLines.Add(i);
							}
						}
					}

					__Lines[__SelectionLineEnd].SelectRange(__DataVisualMapping[0], end);
					__SelectedLines.Add(__SelectionLineEnd);
				}
			}
		}

		/// <summary>
		/// Used by RemoveWhere: besides returning true for lines outside the current range, it
		/// clears their drawn selection.
		/// </summary>
		private bool IsNotSelected(int i)
		{
			if (__SelectionLineStart == -1 || __SelectionLineEnd == -1)
				return true;

			if (__SelectionLineStart > __SelectionLineEnd)
			{
				if (i < __SelectionLineEnd || i > __SelectionLineStart)
				{
					__Lines[i].ClearSelection();
					return true;
				}
			}
			else
			{
				if (i < __SelectionLineStart || i > __SelectionLineEnd)
				{
					__Lines[i].ClearSelection();
					return true;
				}
			}

			return false;
		}

		/// <summary>
		/// Writes one nibble into the earliest selected byte: the first digit replaces the high
		/// nibble, the second the low nibble, after which the caret moves right.
		/// </summary>
		private void ModifyCurrentElement(byte value)
		{
			// Line and byte are chosen separately as minimums; after OnPreviewTextInput collapses
			// the selection they refer to the same byte.
			int line = __SelectionLineStart;
			if (__SelectionLineStart > __SelectionLineEnd)
				line = __SelectionLineEnd;
			int element = __SelectionStart;
			if (__SelectionStart > __SelectionEnd)
				element = __SelectionEnd;

			if (line == -1 || element == -1)
				return;

			// Clear redo stack, because we've just modified data, thus destroying
			// redo history.
			__RedoStack.Clear();

			// The descriptor's InProcess flag records whether the high nibble was typed already.
			var desc = __DataVisualMapping[element];
			// The data offset is the real line times BytesPerLine plus the byte index.
			int offset = GetRealLineNumber(line) * BytesPerLine + desc.ByteNumber;
			byte origByteValue = Marshal.ReadByte(Data.Data, offset);

			// Second digit: keeps the high nibble and sets the low one; for example, 0xAC with '5'
			// becomes 0xA5.
			if (desc.InProcess)
			{
				byte newByteValue = origByteValue;
				newByteValue &= 0xF0;
				newByteValue |= value;

				if (origByteValue != newByteValue)
				{
					// Records the byte's value before its first edit only, so later edits keep
					// comparing against it.
					if (!__ModifiedBytes.ContainsKey(offset))
						__ModifiedBytes[offset] = origByteValue;

					Marshal.WriteByte(Data.Data, offset, newByteValue);
					__Lines[line].SetModified(desc, true);

					// Write to undo stack.
					var action = new UndoRedoAction(offset, new byte[] { origByteValue }, new byte[] { newByteValue });
					__UndoStack.Push(action);
				}
				desc.InProcess = false;

				// Move to next element.
				MoveSelectionToNext(HexEditorSelectionDirecion.Right);
			}
			else
			{
				// First digit: keeps the low nibble and sets the high one; for example, 0x3C with
				// 'A' becomes 0xAC, and the caret stays for the second digit.
				byte newByteValue = origByteValue;
				newByteValue &= 0x0F;
				newByteValue |= (byte)(value << 4);

				if (origByteValue != newByteValue)
				{
					if (!__ModifiedBytes.ContainsKey(offset))
						__ModifiedBytes[offset] = origByteValue;

					Marshal.WriteByte(Data.Data, offset, newByteValue);
					__Lines[line].SetModified(desc, true);

					// Write to undo stack.
					var action = new UndoRedoAction(offset, new byte[] { origByteValue }, new byte[] { newByteValue });
					__UndoStack.Push(action);
				}
				// Set even when the value is unchanged, so typing the digit already present still
				// advances to the low nibble.
				desc.InProcess = true;
			}

			__Lines[line].InvalidateVisual();
		}

		/// <summary>
		/// Builds the context menu from the standard commands; their enabled state comes from the
		/// CanExecute handlers bound in the constructor.
		/// </summary>
		private void CreateContextMenu()
		{
			// Context menu commands.
			__ContextMenu = new ContextMenu();
			var cmItem = new MenuItem();
			cmItem.Command = ApplicationCommands.Copy;
			cmItem.CommandTarget = this;
			__ContextMenu.Items.Add(cmItem);

			cmItem = new MenuItem();
			cmItem.Command = ApplicationCommands.Paste;
			cmItem.CommandTarget = this;
			__ContextMenu.Items.Add(cmItem);

			__ContextMenu.Items.Add(new Separator());

			cmItem = new MenuItem();
			cmItem.Command = ApplicationCommands.Undo;
			cmItem.CommandTarget = this;
			__ContextMenu.Items.Add(cmItem);

			cmItem = new MenuItem();
			cmItem.Command = ApplicationCommands.Redo;
			cmItem.CommandTarget = this;
			__ContextMenu.Items.Add(cmItem);
		}

		/// <summary>
		/// Repaints only dirty lines in the visible range, treating VerticalOffset and
		/// ViewportHeight as line counts and clamping to the last line.
		/// </summary>
		private void InvalidateDirtyVisibleLines()
		{
			int firstLine = (int)InternalScrollViewer.VerticalOffset;
			int lastLine = Math.Min(firstLine + (int)InternalScrollViewer.ViewportHeight, __Lines.Count - 1);

			for (int i = firstLine; i <= lastLine; i++)
			{
				if (__Lines[i].IsDirty)
					__Lines[i].InvalidateVisual();
			}
		}

		/// <summary>
		/// Should make the control "forget" about the data 
		/// that is is currently displaying.
		/// </summary>
		public void ClearView()
		{
			// Empties the lines and resets selection and autoscroll state before Data is cleared.
			__Lines.Clear();

			__SelectionLineStart = -1;
			__SelectionLineEnd = -1;
			__SelectionStart = -1;
			__SelectionEnd = -1;
			__SelectingWithMouse = false;
			__IsMouseAutoscroll = false;

			// If Data was not already null, this triggers OnDataChanged, which also clears the
			// undo, redo and modified-byte records.
			this.Data = null;
		}

		/// <summary>
		/// Must be called by the user of the editor window after
		/// data of the editor has been saved, or changes that it
		/// contains - applied.
		/// 
		/// It will clear the history of the modified bytes, 
		/// so clear the modified bytes highlighting/underlining, 
		/// and return all bytes that needs to be updated in the 
		/// underlying repository.
		/// </summary>
		/// <returns>
		/// An array which contains the descriptors for all bytes
		/// that were modified in the current session of usign the
		/// editor.
		/// </returns>
		public ChangedByteDescriptor[] DataWasSaved()
		{
			// Removes all modified highlighting and returns one descriptor for each byte whose
			// current value differs from its recorded one, with the offset shifted by
			// DataStartsFrom; undo and redo history is kept.
			var modLines = new HashSet<int>();
			var changedBytes = new List<ChangedByteDescriptor>();
			// The loop writes into __ModifiedBytes, so it enumerates a copy of the keys.
			var modifiedBytesCopy = new Dictionary<int, byte>(__ModifiedBytes);

			foreach (var realOffset in modifiedBytesCopy.Keys)
			{
				int line = GetVisualLineNumber(realOffset / BytesPerLine, BytesPerLine);
				int element = realOffset % BytesPerLine;
				byte value = Marshal.ReadByte(this.Data.Data, realOffset);
				__Lines[line].SetModified(__DataVisualMapping[element], false);
				modLines.Add(line);

				// Bytes edited and then set back to their recorded value are not reported.
				if (__ModifiedBytes[realOffset] != value)
				{
					changedBytes.Add(new ChangedByteDescriptor(
						this.DataStartsFrom + realOffset,
						__ModifiedBytes[realOffset],
						value)
					);
					// The saved value becomes the new reference, so later edits are highlighted
					// and reported relative to it.
					__ModifiedBytes[realOffset] = value;
				}
			}

			foreach (int l in modLines)
				__Lines[l].IsDirty = true;
			InvalidateDirtyVisibleLines();

			return changedBytes.ToArray();
		}

		public void SetupInitialSelection()
		{
			if (this.Data != null)
				MoveSelection(1, 0);
		}

		/// <summary>
		/// Copies the selected bytes out of the segment's memory in data order, whichever way the
		/// selection was made; it throws if nothing is selected.
		/// </summary>
		public byte[] GetSelectedData()
		{
			if (NothingSelected())
			{
				throw new Exception("There is no selected data. Something gone wrong...");
			}

			int selectionStart = GetRealLineNumber(__SelectionLineStart) * BytesPerLine + __SelectionStart;
			int selectionEnd = GetRealLineNumber(__SelectionLineEnd) * BytesPerLine + __SelectionEnd;

			if (selectionStart > selectionEnd)
			{
				int t = selectionStart;
				selectionStart = selectionEnd;
				selectionEnd = t;
			}

			int selectionSize = selectionEnd - selectionStart + 1;

			byte[] result = new byte[selectionSize];

			// Reads directly from the segment's memory at its base address plus the first selected
			// offset.
			Marshal.Copy(
				(IntPtr)((long)this.Data.Data + selectionStart),
				result,
				0,
				selectionSize
			);

			return result;
		}

		/// <summary>
		/// Overwrites bytes starting at the selection anchor, not at the earlier end of the
		/// selection, clipping the input to the data's end, then records the edit for undo.
		/// </summary>
		public void PasteData(byte[] inputData)
		{
			if (inputData.Length == 0)
				return;

			if (NothingSelected())
			{
				throw new Exception("There is no selected data. Something gone wrong...");
			}

			// Only the anchor is used to place the paste; the selection size does not limit it.
			int selectionStart = GetRealLineNumber(__SelectionLineStart) * BytesPerLine + __SelectionStart;

			// For example, with 1000 bytes of data and the anchor at offset 990, a 32-byte paste
			// writes only 10 bytes.
			int selectionSize = Math.Min(inputData.Length, (int)((long)this.Data.Size - selectionStart));

			byte[] originalBytes = new byte[selectionSize];
			byte[] pastedBytes = new byte[selectionSize];
			Array.Copy(
				inputData,
				pastedBytes,
				selectionSize
			);

			Marshal.Copy(
				(IntPtr)((long)this.Data.Data + selectionStart),
				originalBytes,
				0,
				selectionSize
			);

			// An identical paste leaves memory, redo history and the undo stack unchanged.
			if (pastedBytes.SequenceEqual(originalBytes))
				// Nothing to do.
				return;

			// Write to memory.
			Marshal.Copy(
				pastedBytes,
				0,
				(IntPtr)((long)this.Data.Data + selectionStart),
				selectionSize
			);

			// Clear redo stack, because we've just modified data, thus destroying
			// redo history.
			__RedoStack.Clear();

			int realOffset = selectionStart;
			var lines = new HashSet<int>();
			for (int i = 0; i < selectionSize; i++)
			{
				int realLineNumber = realOffset / BytesPerLine;
				int elementNumber = realOffset % BytesPerLine;
				int visualLineNumber = GetVisualLineNumber(realLineNumber, BytesPerLine);

				// Records each byte's value before its first edit, then highlights it only if the
				// pasted value differs from that value.
				if (!__ModifiedBytes.ContainsKey(selectionStart + i))
					__ModifiedBytes[selectionStart + i] = originalBytes[i];
				__Lines[visualLineNumber].SetModified(__DataVisualMapping[elementNumber], __ModifiedBytes[selectionStart + i] != pastedBytes[i]);

				lines.Add(visualLineNumber);
				realOffset++;
			}

			// Write to undo stack.
			var action = new UndoRedoAction(selectionStart, originalBytes, pastedBytes);
			// One action covers the whole paste, so a single Undo reverts all of it.
			__UndoStack.Push(action);

			// The caret moves to the byte after the pasted range, clamped to the last byte; for
			// example, pasting 4 bytes at offset 10 with 16 per line puts it on byte 14.
			int onOffset = Math.Min(selectionStart + selectionSize, (int)this.Data.Size - 1);
			int line = GetVisualLineNumber((selectionStart + selectionSize) / BytesPerLine, BytesPerLine);

			MoveSelection(line, onOffset % BytesPerLine);

			foreach (int l in lines)
				__Lines[l].IsDirty = true;
			InvalidateDirtyVisibleLines();
		}
		#endregion
		#endregion
	}
}
