/*
 * Decodes an ATA identify sector into drive facts: LBA support, sector count, lock status, and the
 * serial, model and firmware strings. The constructor does all of the decoding once. It marshals
 * the struct into unmanaged memory and reads words at fixed byte offsets. Most properties then
 * return the stored results, but HPASupported and EnhancedEraseSupported test bits of the kept
 * IdSector on every read.
 */
using System;
using System.Runtime.InteropServices;
namespace NetFSTools
{
	/// <summary>
	/// ATA device HDD manufacturer specific  information.
	/// ATA-6 based.
	/// </summary>	
	public class ATADeviceInfo
	{
		private string __Model = "";		
		private string __Serial = "";
		private string __Firmware = "";
		private bool   __LBA28Supported = false;
		private bool   __LBA48Supported = false;
		private uint   __SectorSize = 0;
		private ulong  __SectorCount = 0;
		private LockedStatus __LockedStatus = LockedStatus.lsUnknown;
		private IdSector idSector;
		private bool   __SCT_LongSectorSupported = false;

		public ATADeviceInfo()
		{			
		}	

		public ATADeviceInfo(IdSector Passport)
		{
			idSector = Passport;
			// The struct is copied into a 512-byte unmanaged buffer so words can be read by byte
			// offset; the finally block frees it even if marshaling or a read throws.
			IntPtr Buf = Marshal.AllocHGlobal(512);
			try
			{
				Marshal.StructureToPtr(Passport, Buf, false);
				__LBA28Supported = (Marshal.ReadInt16(Buf, 98) & 0x200) == 0x200;
				__LBA48Supported = (Marshal.ReadInt16(Buf, 166) & 0x400) == 0x400;
				if (__LBA28Supported)
				{
					// Two 16-bit words are joined with the high word, at offset 122, first: 0x0001
					// and 0x2345 give 0x12345 = 74565 sectors; the UInt16 casts stop sign
					// extension.
					__SectorCount = (UInt16)Marshal.ReadInt16(Buf, 122);
					__SectorCount <<= 16;
					__SectorCount += (UInt16)Marshal.ReadInt16(Buf, 120);
				}
				if (__LBA48Supported)
				{
					// This runs after the LBA28 branch, so when both flags are set the 64-bit
					// count from offsets 200 to 206 wins; with neither flag set, SectorCount stays
					// 0.
					__SectorCount = (UInt16)Marshal.ReadInt16(Buf, 206);
					__SectorCount <<= 16;
					__SectorCount += ((UInt16)Marshal.ReadInt16(Buf, 204));
					__SectorCount <<= 16;
					__SectorCount += ((UInt16)Marshal.ReadInt16(Buf, 202));
					__SectorCount <<= 16;
					__SectorCount += ((UInt16)Marshal.ReadInt16(Buf, 200));
				}
				__SectorSize = 512; // bytes for ATA LBA28/48
				__LockedStatus = LockedStatus.lsNotLocked;
				if ((Marshal.ReadInt16(Buf, 256) & 4) == 4)
					__LockedStatus = LockedStatus.lsLockedHigh;
				// This test runs after the bit-2 test, so a word with both 0x100 and 0x004 set
				// ends as lsLockedMaximum; bit 2 alone gives lsLockedHigh.
				if ((Marshal.ReadInt16(Buf, 256) & 0x104) == 0x104)
					__LockedStatus = LockedStatus.lsLockedMaximum;
				char[] TrimChars = new char[] { (Char)32, Convert.ToChar(0), Convert.ToChar(0xff) };
				// Characters come in swapped pairs, so the odd index is emitted first ("eSir"
				// becomes "Seri"); spaces, NULs and 0xFF are then trimmed from both ends.
				for (int i = 0; i < 10; ++i)
					__Serial += Passport.sSerialNumber[i * 2 + 1].ToString() + Passport.sSerialNumber[i * 2];
				__Serial = __Serial.Trim(TrimChars);
				for (int i = 0; i < 20; ++i)
					__Model += Passport.sModelNumber[i * 2 + 1].ToString() + Passport.sModelNumber[i * 2];
                __Model = __Model.Trim(TrimChars);
                for (int i = 0; i < 4; ++i)
                    __Firmware += Passport.sFirmwareRev[i * 2 + 1].ToString() + Passport.sFirmwareRev[i * 2];
                __Firmware = __Firmware.Trim(TrimChars);
				if((idSector.wSCT & 1) != 0 && (idSector.wSCT & 2) != 0)
					__SCT_LongSectorSupported = true;
			}
			finally
			{
				Marshal.FreeHGlobal(Buf);
			}
		}		

		public bool HPASupported { get { return (idSector.CommandSet82 & 0x400) > 0; } }
		public string Firmware { get { return __Firmware; } }
		public bool LBA28Supported { get { return __LBA28Supported; } }
		public bool LBA48Supported { get { return __LBA48Supported; } }
		public bool EnhancedEraseSupported { get { return (this.IdSector.wSecurityStatus & 0x20) > 0; } }
		public string Model { get { return __Model; } }
		public string Serial { get { return __Serial; } }
		public uint SectorSize { get { return __SectorSize; } }
		public ulong SectorCount { get { return __SectorCount; } }
		public LockedStatus LockedStatus { get { return __LockedStatus; } }
		public IdSector IdSector { get { return idSector; } }
		public bool SCT_LongSectorSupported { get { return __SCT_LongSectorSupported; } }
	}
}
