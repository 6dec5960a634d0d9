/*
 * Drives WinForms controls placed on shown forms, which gives them handles and real sizes.
 * SpeedGraph's drawing is compared pixel by pixel with a label drawn by hand the same way.
 * ScanGraph is fed a native QuickGraph engine and simulated mouse events. Two small helpers are
 * also checked: the hex pattern validator and HDDInfo's device rows.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using ATADevices;
using GraphEngine;
using GUILib;
using GUILib.Controls;
using Xunit;

public class GUILibTests
{
    // The mouse as the form hands it to the graph.
    class MouseScanGraph : ScanGraph
    {
        /// <summary>
        /// These call the protected handlers directly, so tests move and click without a real
        /// mouse.
        /// </summary>
        public void MouseMoveTo(int x, int y) { OnMouseMove(new MouseEventArgs(MouseButtons.None, 0, x, y, 0)); }
        public void MouseClickAt(int x, int y) { OnMouseClick(new MouseEventArgs(MouseButtons.Left, 1, x, y, 0)); }
    }

    static Bitmap Draw(Control control)
    {
        var bitmap = new Bitmap(control.Width, control.Height);
        control.DrawToBitmap(bitmap, new Rectangle(0, 0, control.Width, control.Height));
        return bitmap;
    }

    /// <summary>
    /// It compares ARGB values because Color equality also compares how a colour was named, so a
    /// known colour would not equal the same pixel read back.
    /// </summary>
    static int CountPixels(Bitmap bitmap, Color color)
    {
        int count = 0;
        for (int y = 0; y < bitmap.Height; y++)
            for (int x = 0; x < bitmap.Width; x++)
                if (bitmap.GetPixel(x, y).ToArgb() == color.ToArgb())
                    count++;
        return count;
    }

    [Fact]
    public void SpeedGraphDrawsValuesInTheirScaleInBothSchemesAndClearValuesEmptiesIt()
    {
        using (var form = new Form { ClientSize = new Size(400, 300) })
        {
            var graph = new SpeedGraph { Dock = DockStyle.Fill };
            form.Controls.Add(graph);
            form.Show();
            // The size of "0" in the graph's font, used below to rebuild where the unit label
            // should be.
            SizeF chr;
            using (Graphics g = graph.CreateGraphics())
                chr = g.MeasureString("0", graph.Font);
            foreach (ISpeedGraphColorScheme scheme in new ISpeedGraphColorScheme[] { new BlackColorScheme(), new WhiteColorScheme() })
                foreach (var speed in new[] { Tuple.Create(500, "B/s"), Tuple.Create(50000, "KB/s"), Tuple.Create(50000000, "MB/s") })
                {
                    graph.ColorScheme = scheme;
                    // Values from the previous pass are cleared first. Then 100 points are added,
                    // one per 4096-byte block up to MaxX.
                    graph.ClearValues();
                    graph.BlockSize = 4096;
                    graph.MaxX = 4096 * 100;
                    for (long x = 0; x < graph.MaxX; x += graph.BlockSize)
                        graph.AddValue(new DataPoint(x, speed.Item1), CursorDirection.Forward);

                    using (Bitmap drawn = Draw(graph))
                    using (var expected = new Bitmap(graph.Width, graph.Height))
                    {
                        Assert.True(CountPixels(drawn, scheme.GraphPen.Color) > 50);
                        // The measure, drawn top left over the scheme's background.
                        RectangleF box;
                        using (Graphics g = Graphics.FromImage(expected))
                        {
                            g.FillRectangle(scheme.ColorBackground, 0, 0, graph.Width, graph.Height);
                            SizeF size = g.MeasureString(speed.Item2, graph.Font);
                            // The label starts half a character in and is centred vertically on
                            // chr.Height × TOP_MARGIN, truncated to whole pixels.
                            box = new RectangleF(chr.Width / 2, (int)(chr.Height * graph.TOP_MARGIN) - size.Height / 2, size.Width, size.Height);
                            g.DrawString(speed.Item2, graph.Font, scheme.MeasureBrush, box.Location);
                        }
                        // Only the label's rows, from the left edge to its right side, are
                        // compared, so the curve elsewhere does not matter.
                        for (int y = (int)box.Top; y < (int)box.Bottom; y++)
                            for (int x = 0; x < (int)box.Right; x++)
                                Assert.Equal(expected.GetPixel(x, y), drawn.GetPixel(x, y));
                    }
                }
            // Forward values up to the last slot of the graph's data.
            graph.ClearValues();
            graph.BlockSize = 1;
            // With one-unit blocks, the last 1000 positions before MAX_GRAPH_DATA reach the final
            // slot of the graph's data.
            graph.MaxX = SpeedGraph.MAX_GRAPH_DATA;
            for (long x = graph.MaxX - 1000; x < graph.MaxX; x++)
                graph.AddValue(new DataPoint(x, 50000), CursorDirection.Forward);
            using (Bitmap drawn = Draw(graph))
                Assert.True(CountPixels(drawn, graph.ColorScheme.GraphPen.Color) > 0);
            graph.ClearValues();
            using (Bitmap drawn = Draw(graph))
                Assert.Equal(0, CountPixels(drawn, graph.ColorScheme.GraphPen.Color));
        }
    }

    [Fact]
    public void ScanGraphShowsTheEngineBitmapWithThePointerAndAClickReportsTheLbaUnderIt()
    {
        IntPtr engine = IntPtr.Zero;
        using (var form = new Form { ClientSize = new Size(300, 120) })
        {
            var graph = new MouseScanGraph { Dock = DockStyle.Fill };
            // This handler runs whenever the form sizes the control, including during Show. It
            // frees the previous engine (IntPtr.Zero the first time) and makes one sized to the
            // control with one record at LBA 500 taking 700 ms. It then hands the control both the
            // handle and its bitmap.
            graph.ResizeEvent += (sender, e) =>
            {
                QuickGraph.FreeGraph(engine);
                engine = QuickGraph.CreateGraph(e.Width, e.Height, 1000);
                QuickGraph.AddRecord(engine, 500, 700);
                graph.QuickGraphHandle = engine;
                graph.GraphBitmapPtr = QuickGraph.GetGraphBitmap(engine);
            };
            GraphRecordArgs clicked = null;
            graph.MouseDataClick += (sender, e) => clicked = e;
            form.Controls.Add(graph);
            form.Show();

            int left, top, width, height;
            // engine is set only once Show has sized the control.
            QuickGraph.GetGraphDrawingRect(engine, out left, out top, out width, out height);
            // The drawing width spans 1000 LBAs, so LBA 500 lies halfway across. For example, with
            // a width of 280 the column is left + 140.
            int column = left + 500 * width / 1000;
            graph.MouseMoveTo(column, top + height / 2);
            using (Bitmap drawn = Draw(graph))
            {
                // The bottom row has one colour under the record's column and another 20 columns
                // to its left, so only that column carries the record.
                Assert.Equal(Color.FromArgb(unchecked((int)0xFFE02020)), drawn.GetPixel(column, top + height - 1));
                Assert.Equal(Color.FromArgb(unchecked((int)0xFF101010)), drawn.GetPixel(column - 20, top + height - 1));
                // Three pixels above the drawing area, the pointer marks the mouse column with a
                // grey of equal R, G and B brighter than 64. Elsewhere that row stays black.
                Color pointer = drawn.GetPixel(column, top - 3);
                Assert.True(pointer.R > 64 && pointer.R == pointer.G && pointer.G == pointer.B, pointer.ToString());
                Assert.Equal(Color.Black.ToArgb(), drawn.GetPixel(column - 20, top - 3).ToArgb());
            }

            graph.MouseClickAt(column, top + height / 2);
            Assert.Equal(500, clicked.Lba);
            Assert.Equal(700, clicked.TimeoutMs);
            Assert.Equal(MouseButtons.Left, clicked.MouseButtons);

            clicked = null;
            // One column to the right holds no record, so the click raises no event.
            graph.MouseMoveTo(column + 1, top + height / 2);
            graph.MouseClickAt(column + 1, top + height / 2);
            Assert.Null(clicked);
        }
        // The engine is freed only after the form is disposed, so the control no longer draws from
        // it.
        QuickGraph.FreeGraph(engine);
    }

    [Fact]
    public void HexPatternTakesOnlyHexDigitsAndSpaces()
    {
        // Hex digits of either case separated by spaces pass, while "0x1F" fails on the "x".
        Assert.True(SegmentPatternFill.ValidatePattern("DE ad 01"));
        Assert.False(SegmentPatternFill.ValidatePattern("0x1F"));
    }

    [Fact]
    public void HDDInfoRowsDescribeTheDevicesOfAChannel()
    {
        var ide = new IDEChannel { BasePort = 0x1F0 };
        var disk = new HDDInfo(new ATADisk { Channel = ide, Location = ATADeviceLocation.Master, Model = "WDC WD5000", Serial = "WD-42", Capacity = 976773168 });
        // Size is the capacity in decimal and Ports is the base port in hex.
        Assert.Equal(new[] { "WDC WD5000", "WD-42", "976773168", "1F0", "Master" }, new[] { disk.Model, disk.Serial, disk.Size, disk.Ports, disk.Location });
        // A CD-ROM with no model, serial or capacity falls back to the fixed texts expected below.
        var cdrom = new HDDInfo(new ATACDROM { Channel = new ATAChannel(), Location = ATADeviceLocation.Slave });
        Assert.Equal(new[] { "CD-ROM device", "Unknown", "0", "DDDD", "Slave" }, new[] { cdrom.Model, cdrom.Serial, cdrom.Size, cdrom.Ports, cdrom.Location });
    }
}
