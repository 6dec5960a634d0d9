// Stand-in for the native graph engine behind GUILib's ScanGraph (see GraphEngine.c): the host's calls that make
// a graph, record reads into it and free it. ScanGraph itself calls GetGraphDrawingRect and GetDataFromX.
using System;
using System.Runtime.InteropServices;

namespace GraphEngine
{
	public static class QuickGraph
	{
		[DllImport("GraphEngine", CallingConvention = CallingConvention.Cdecl)]
		public static extern IntPtr CreateGraph(int width, int height, long maxLba);

		[DllImport("GraphEngine", CallingConvention = CallingConvention.Cdecl)]
		public static extern void AddRecord(IntPtr graph, long lba, int timeoutMs);

		[DllImport("GraphEngine", CallingConvention = CallingConvention.Cdecl)]
		public static extern IntPtr GetGraphBitmap(IntPtr graph);

		[DllImport("GraphEngine", CallingConvention = CallingConvention.Cdecl)]
		public static extern void FreeGraph(IntPtr graph);

		[DllImport("GraphEngine", CallingConvention = CallingConvention.Cdecl)]
		public static extern void GetGraphDrawingRect(IntPtr graph, out int x, out int y, out int width, out int height);
	}
}
