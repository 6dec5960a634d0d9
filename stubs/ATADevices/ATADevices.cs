// Stand-in for the ATA device layer (namespace ATADevices), which is outside this project: a device is not
// rebuilt here. It holds only the members GUILib calls; devices and channels are filled in by their creator.
using System.Diagnostics;

namespace ATADevices
{
	public enum ATADeviceLocation { Master, Slave }

	public enum IOMode { Byte, SConv_Blockx16 }

	// Decoded status and error registers.
	public class ATAStatus
	{
		public bool busy, ready, fault, drsc, dreq, corr, index, error;
		public bool erbbk, erunc, eridnf, erabrt, ert0nf, eramnf;
	}

	public class ATAChannel
	{
		// Master and slave.
		public ATADevice[] Devices = new ATADevice[2];
	}

	public class IDEChannel : ATAChannel
	{
		public ushort BasePort { get; set; }
	}

	public class ATADevice
	{
		public ATAChannel Channel { get; set; }
		public ATADeviceLocation Location { get; set; }
	}

	public class ATADisk : ATADevice
	{
		public string Model { get; set; }
		public string Serial { get; set; }
		public ulong Capacity { get; set; }
	}

	public class ATAUnknownDevice : ATADevice { }

	public class ATACDROM : ATADevice { }

	public static class Timers
	{
		public static bool QueryPerformanceCounter(out long count)
		{
			count = Stopwatch.GetTimestamp();
			return true;
		}
	}
}
