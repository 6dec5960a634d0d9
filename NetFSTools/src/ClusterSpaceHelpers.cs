/*
 * Reads clusters straight into a managed byte array by pinning the array and wrapping its address
 * in a Segment that the cluster space fills.
 */
using System;

namespace NetFSTools
{
	public static class ClusterSpaceHelpers
	{
		public static void ReadClusters(Common.IClusterSpace space, UInt64 StartCluster, UInt32 ClusterCount, byte[] Destination)
		{
			unsafe
			{
				fixed (byte* b_ptr = &Destination[0])
				{
					Common.Segment s = new Common.Segment(new IntPtr(b_ptr), (uint)Destination.Length, false);
					try
					{
						space.ReadClusters(StartCluster, ClusterCount, s);
					}
					finally
					{
						// Stops the segment's finalizer from running after the array is unpinned.
						GC.SuppressFinalize(s);
					}
				}
			}
		}
	}
}
