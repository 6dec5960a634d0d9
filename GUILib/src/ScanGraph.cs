/*
 * Shows a graph image whose pixels live in memory supplied from outside, and lets the user pick a
 * point on it. The native LLHelpers.dll calls, given the handle set through QuickGraphHandle,
 * report the graph's drawing rectangle and map an x coordinate to an lba and timeout. Mouse moves
 * draw a small triangle above the graph at the cursor, and clicks raise MouseDataClick with that
 * x's data. A resize drops the bitmap and raises ResizeEvent, after which a new pixel pointer has
 * to come through GraphBitmapPtr.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Threading;
using UserControl = System.Windows.Controls.UserControl;

namespace GUILib
{
	public partial class ScanGraph: System.Windows.Forms.Control
	{
		public event EventHandler<ResizeEventArgs> ResizeEvent;
		public event EventHandler<GraphRecordArgs> MouseDataClick;

		public uint __dbg_cycles_count = 0;
		public uint __dbg_time = 0;

		[DllImport("LLHelpers.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true, EntryPoint="GetDataFromX")]
		private static extern void GetDataFromX(IntPtr graph, int x, out Int64 lba, out int timeout_ms);

		[DllImport("LLHelpers.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true, EntryPoint="GetGraphDrawingRect")]
		private static extern void GetGraphDrawingRect(IntPtr graph, out int x, out int y, out int width, out int height);
		
		public ScanGraph()
		{
			InitializeComponent();
			this.DoubleBuffered = true;
		}

		public IntPtr GraphBitmapPtr
		{
			// A non-zero pointer is only taken when no bitmap exists, so switching buffers needs a
			// zero first or a resize. The memory is read as BitmapWidth by BitmapHeight 32-bit
			// premultiplied pixels with rows 4 × width bytes apart (800 wide gives 3200-byte
			// rows). Bitmap uses it in place, so it must stay allocated until the bitmap is
			// disposed.
			set
			{
				if(value == IntPtr.Zero && GraphBitmap != null)
				{
					GraphBitmap.Dispose();
					GraphBitmap = null;
					Invalidate();
				}
				else if(value != IntPtr.Zero && GraphBitmap == null)
				{
					GraphBitmap = new Bitmap(__BitmapWidth, __BitmapHeight, __BitmapWidth * 4, System.Drawing.Imaging.PixelFormat.Format32bppPArgb, value);
					Invalidate();
				}
			}
		}

		private IntPtr __QuickGraphHandle = IntPtr.Zero;

		public IntPtr QuickGraphHandle
		{
			set
			{
				__QuickGraphHandle = value;
				this.UpdateDrawingRegion();
			}
		}
		
		/// <summary>
		/// Copies the native drawing rectangle into __DrawingRegion, which the pointer drawing and
		/// the click hit-test use; it reruns when the handle is set and after each resize, and does
		/// nothing without a handle.
		/// </summary>
		private void UpdateDrawingRegion()
		{
			if(__QuickGraphHandle == IntPtr.Zero)
				return;
			int X, Y, Width, Height;
			ScanGraph.GetGraphDrawingRect(__QuickGraphHandle, out X, out Y, out Width, out Height);
			__DrawingRegion.X = X;
			__DrawingRegion.Y = Y;
			__DrawingRegion.Width = Width;
			__DrawingRegion.Height = Height;
		}

		protected virtual void RaiseResizeEvent(ResizeEventArgs e)
		{
			EventHandler<ResizeEventArgs> handler = ResizeEvent;
			if (handler != null)
				handler(this, e);
		}

		protected override void OnSizeChanged(EventArgs e)
		{
			base.OnSizeChanged(e);
			// A zero size leaves the previous dimensions and bitmap in place.
			if(this.Width == 0 || this.Height == 0)
				return;
			this.__BitmapWidth = this.Width;
			this.__BitmapHeight = this.Height;

			if(GraphBitmap != null)
			{
				GraphBitmap.Dispose();
				GraphBitmap = null;																
			}
			this.RaiseResizeEvent(new ResizeEventArgs(this.Width, this.Height));
			this.UpdateDrawingRegion();
			this.Invalidate();
		}

		Bitmap GraphBitmap = null;		

		int __BitmapWidth;

		public int BitmapWidth
		{
			get { return __BitmapWidth; }
			set { __BitmapWidth = value; }
		}

		

		int __BitmapHeight;

		public int BitmapHeight
		{
			get { return __BitmapHeight; }
			set { __BitmapHeight = value; }
		}

		/// <summary>
		/// Background erase is skipped; OnPaint covers the whole client area itself with the bitmap
		/// or a black fill.
		/// </summary>
		protected override void OnPaintBackground(PaintEventArgs pevent)
		{
		}

		protected override void OnPaint(PaintEventArgs pe)
		{
			__dbg_cycles_count++;
			Int64 st;
			ATADevices.Timers.QueryPerformanceCounter(out st);

			if(GraphBitmap != null)
			{
				pe.Graphics.DrawImage(GraphBitmap, 0, 0);
			}
			else
			{
				// cleanup
				pe.Graphics.FillRectangle(System.Drawing.Brushes.Black, 0, 0, Width, Height);
			}

			Int64 en;
			ATADevices.Timers.QueryPerformanceCounter(out en);
			__dbg_time += (UInt32)(en - st); 

			if(this.__ShowMousePointer && __QuickGraphHandle != IntPtr.Zero)
			{
				// The x must lie strictly inside the region: with X = 40 and Width = 600, pointer
				// positions 41 to 639 qualify.
				if(__MousePointerX > __DrawingRegion.X && 
					__MousePointerX < __DrawingRegion.Width + __DrawingRegion.X)
				{
					// draw pointer above graph
					Int64 lba;
					int timeout;
					GetDataFromX(__QuickGraphHandle, __MousePointerX, out lba, out timeout);
					if(lba == -1 || timeout == -90) // no data here
						return;

					// A filled triangle from (x−3, top−5) to (x+4, top−5), pointing down to (x,
					// top−1), in the rows just above the graph.
					using(GraphicsPath curve = new GraphicsPath(
						new Point[] {
							new Point(__MousePointerX - 3, __DrawingRegion.Y - 5),
							new Point(__MousePointerX + 4, __DrawingRegion.Y - 5),
							new Point(__MousePointerX, __DrawingRegion.Y - 1),
							new Point(__MousePointerX - 3, __DrawingRegion.Y - 5)
						},
						new byte[] {
							(byte)PathPointType.Start,
							(byte)PathPointType.Line,
							(byte)PathPointType.Line,
							(byte)(PathPointType.Line | PathPointType.CloseSubpath)
						}
					))
						pe.Graphics.FillPath(this.PointerBrush, curve);
				}
			}
		}

		protected override void OnMouseClick(MouseEventArgs e)
		{
			if(this.__ShowMousePointer && this.__QuickGraphHandle != IntPtr.Zero)
			{
				if(__MousePointerX > __DrawingRegion.X && 
					__MousePointerX < __DrawingRegion.Width + __DrawingRegion.X)
				{					
					Int64 lba;
					int timeout;
					GetDataFromX(__QuickGraphHandle, __MousePointerX, out lba, out timeout);
					if(lba != -1 && timeout != -90)
					{
						GraphRecordArgs ga = new GraphRecordArgs(e.Button, lba, timeout);
						EventHandler<GraphRecordArgs> handler = this.MouseDataClick;
						if(handler != null)
							handler(this, ga);
					}
				}
			}		
		}

		bool __ShowMousePointer = false;		

		int __MousePointerX;

		Rectangle __DrawingRegion = new Rectangle();

		SolidBrush PointerBrush = new SolidBrush(Color.FromArgb(192, 170, 170, 170));

		protected override void OnMouseMove(MouseEventArgs e)
		{
			if(!__ShowMousePointer)
				__ShowMousePointer = true;
			this.__MousePointerX = e.X;
			// Each move repaints only the top five rows; OnMouseLeave repaints the whole control
			// to remove the pointer.
			this.Invalidate(new Rectangle(0, 0, this.Width, 5));
		}

		protected override void OnMouseLeave(EventArgs e)
		{
			base.OnMouseLeave(e);
			this.__ShowMousePointer = false;
			this.Invalidate();}
	}
}
