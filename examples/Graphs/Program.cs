// Shows GUILib's two Windows Forms graphs with data this program makes: two SpeedGraphs (a disk read in MB/s on
// the black scheme, a slow USB read in KB/s on the white one) and a ScanGraph of a surface scan, drawn by the
// stand-in graph engine (stubs/GraphEngine). A click on the scan graph prints the LBA and time under the mouse.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using GraphEngine;
using GUILib;

static class Program
{
	const long MaxLba = 2000000;
	const int BlockSectors = 256;

	static IntPtr Graph = IntPtr.Zero;
	static List<KeyValuePair<long, int>> Reads = new List<KeyValuePair<long, int>>();

	[STAThread]
	static void Main()
	{
		var form = new Form { Text = "GUILib graphs", ClientSize = new Size(800, 600) };
		var scan = new ScanGraph { Dock = DockStyle.Fill };
		var usb = new SpeedGraph { Dock = DockStyle.Top, Height = 180, ColorScheme = new WhiteColorScheme() };
		var disk = new SpeedGraph { Dock = DockStyle.Top, Height = 200, ShowCurrentPosition = true };

		var random = new Random(1);
		for (long lba = 0; lba < MaxLba; lba += BlockSectors)
		{
			int ms = random.Next(1000) < 995 ? 2 + random.Next(8) : 20 + random.Next(600);
			Reads.Add(new KeyValuePair<long, int>(lba, ms));
		}

		scan.ResizeEvent += (sender, e) =>
		{
			QuickGraph.FreeGraph(Graph);
			Graph = QuickGraph.CreateGraph(e.Width, e.Height, MaxLba);
			if (Graph == IntPtr.Zero)
				return;
			foreach (var read in Reads)
				QuickGraph.AddRecord(Graph, read.Key, read.Value);
			scan.QuickGraphHandle = Graph;
			scan.GraphBitmapPtr = QuickGraph.GetGraphBitmap(Graph);
		};
		scan.MouseDataClick += (sender, e) =>
		{
			Console.WriteLine("{0} click: LBA {1}, {2} ms", e.MouseButtons, e.Lba, e.TimeoutMs);
			form.Text = string.Format("GUILib graphs - LBA {0:N0}: {1} ms", e.Lba, e.TimeoutMs);
		};

		form.Controls.Add(scan);
		form.Controls.Add(usb);
		form.Controls.Add(disk);
		form.Shown += (sender, e) =>
		{
			// 1 GB read in 1 MB blocks, 160 MB/s falling to 90 MB/s with a slow patch; then 8 MB at about 450 KB/s.
			disk.BlockSize = 1 << 20;
			disk.MaxX = 1L << 30;
			for (long x = 0; x < disk.MaxX; x += disk.BlockSize)
			{
				int speed = 160000000 - (int)(70000000 * x / disk.MaxX);
				if (x > disk.MaxX / 2 && x < disk.MaxX / 2 + (40 << 20))
					speed /= 4;
				disk.AddValue(new DataPoint(x, speed - random.Next(5000000)), CursorDirection.Forward);
			}
			usb.BlockSize = 64 << 10;
			usb.MaxX = 8 << 20;
			for (long x = 0; x < usb.MaxX; x += usb.BlockSize)
				usb.AddValue(new DataPoint(x, 420000 + random.Next(60000)), CursorDirection.Forward);
		};
		Application.Run(form);
		QuickGraph.FreeGraph(Graph);
	}
}
