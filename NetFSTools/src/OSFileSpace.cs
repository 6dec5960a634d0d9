/*
 * Opens a device or file through native LLHelpers calls and presents it as a space of fixed-size
 * clusters, with byte-offset reads through a ClusterLinearizer and an optional CachedSpace in
 * front of the device. __Initialize opens the handle and sizes the space, either from device
 * geometry refined by the ATA identify sector or from the file size split into caller-given
 * clusters. Cluster reads go through the cache when one exists, writes go straight to the device
 * and then drop the written range from the cache, and Dispose closes the handle.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;

namespace NetFSTools {
public class OSFileSpace: IDisposable, Common.IClusterSpace, Common.ILinearSpace {
  IntPtr __Handle;

  uint __ClusterSize;
  ulong __ClusterCount;
  ulong __Size;
  string __FileName;
  ClusterLinearizer __Linear;
  CachedSpace __Cache;
  
  #region Methods imported from native code (LLHelpers)
  [DllImport("LLHelpers.dll", CharSet = CharSet.Unicode, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
  internal static extern IntPtr OpenDeviceWRO(String Name);

  [DllImport("LLHelpers.dll", CharSet = CharSet.Unicode, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
  internal static extern IntPtr OpenDeviceWRW(String Name);

  [DllImport("LLHelpers.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
  internal static extern bool CloseDevice(IntPtr H);

  [DllImport("LLHelpers.dll", CallingConvention = CallingConvention.Cdecl)]
  internal static extern bool GetDeviceGeometry(IntPtr Handle, ref uint SectorSize, ref ulong SectorCount );

  [DllImport("LLHelpers.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
  internal static extern bool ReadDevice(IntPtr Handle, ulong start_sector, uint sector_count, uint sector_size, IntPtr DstBuf);

  [DllImport("LLHelpers.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
  internal static extern bool WriteDevice(IntPtr Handle, ulong start_sector, uint sector_count, uint sector_size, IntPtr DataBuf);
  
  [DllImport("LLHelpers.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
  internal static extern bool WinATAReadIdentifySector(String DeviceName, IntPtr Buffer512);
  
  // Internal method to read Identify sector structure from the device.
  internal static IdSector ReadIdentifySector(String DeviceName) {
    // The buffer receives the raw 512-byte identify sector, which is marshalled into IdSector only
    // when the native call succeeds; otherwise the last Win32 error is thrown.
    Common.Segment IdSectorData  = new Common.Segment(512);
    
    bool Success = WinATAReadIdentifySector(DeviceName, IdSectorData.Data);
    if(Success) {
      return (IdSector) Marshal.PtrToStructure(IdSectorData.Data, typeof(IdSector));
    }
    throw new OSFileSpaceException(Marshal.GetLastWin32Error(), "Cannot obtain Identify sector for device: " + DeviceName +  ". Error code: " + Marshal.GetLastWin32Error(), DeviceName);    
  }

  #endregion
  public OSFileSpace(string FileName, OSFileOpenMode OpenMode) {
    __Initialize(FileName, OpenMode, false, 0, 0);        
  }

  /// <summary>
  /// Zero, the value left by the constructors that do not take it, makes __Initialize query device
  /// geometry; a nonzero value treats the target as a plain file with that cluster size.
  /// </summary>
  uint __DefaultClusterSize;
  public OSFileSpace(string FileName, OSFileOpenMode OpenMode, uint DefaultClusterSize) {
    __DefaultClusterSize = DefaultClusterSize;
    __Initialize(FileName, OpenMode, false, 0, 0);
  }

  public OSFileSpace(string FileName, OSFileOpenMode OpenMode, uint DefaultClusterSize, int CacheBits, uint CacheLines)
  {
    __DefaultClusterSize = DefaultClusterSize;
    __Initialize(FileName, OpenMode, true, CacheBits, CacheLines);
  }

  public OSFileSpace(string FileName, OSFileOpenMode OpenMode, int CacheBits, uint CacheLines) {
    __Initialize(FileName, OpenMode, true, CacheBits, CacheLines);
  }

  ~OSFileSpace() {
    Dispose();
  }

  IntPtr __OldHandle;
  
  void __Initialize(string FileName, OSFileOpenMode OpenMode, bool UseCache, int CacheBits, uint CacheLines) {
    
    if (OpenMode == OSFileOpenMode.ReadOnly)
      __Handle = OpenDeviceWRO(FileName);
    else
      __Handle = OpenDeviceWRW(FileName);

    // The native open reports failure as a handle value of -1, not as IntPtr.Zero.
    if (__Handle.ToInt64() == -1)
      throw new OSFileSpaceException(Marshal.GetLastWin32Error(), "Cannot open device: " + FileName + ", Code=" + Marshal.GetLastWin32Error(), FileName);

    __OldHandle = __Handle;

    __FileName = FileName;
    __ClusterCount = UInt64.MinValue;
    __ClusterSize  = UInt32.MinValue;
    
    if (__DefaultClusterSize == 0) {
      // Geometry fills the sector size and count first; the identify sector then overrides them,
      // and if reading it throws, the geometry values stay and model and serial become empty.
      if (GetDeviceGeometry(__Handle, ref __ClusterSize, ref __ClusterCount) == true) {
        try {
          ATADeviceInfo di = new ATADeviceInfo(ReadIdentifySector(FileName));
          __ClusterCount = di.SectorCount;
          __ClusterSize = di.SectorSize;
          __HDDModel = di.Model;
          __HDDSerial = di.Serial;
        } catch {
          __HDDModel = "";
          __HDDSerial = "";
        }
      } else {
        // When geometry fails, cluster size and count stay zero, so Size also becomes zero.
        __HDDSerial = "";
        __HDDModel = "file";
      }

      // For example, 1,000,000 sectors of 512 bytes give a Size of 512,000,000.
      __Size = __ClusterCount * __ClusterSize;
    } else {
      __HDDSerial = "";
      __HDDModel = "file";
      __ClusterSize = __DefaultClusterSize;
      long Size;
      WinHelpers.WinGetFileSizeEx(__Handle, out Size);
      __Size = (UInt64) Size;      
      // Integer division drops a partial last cluster: a 10,000-byte file with 4096-byte clusters
      // has 2 clusters, and its last 1,808 bytes lie outside any cluster.
      __ClusterCount = __Size / __ClusterSize;
    }
    // Both helpers take this object, so they are built only after the cluster size and count are
    // set.
    __Linear = new ClusterLinearizer(this);
    if (UseCache)
      __Cache = new CachedSpace(this, CacheBits, CacheLines);
  }

  string __HDDModel;
  string __HDDSerial;
  public string HDDModel {
    get {
      return __HDDModel;
    }
  }

  public string HDDSerial {
    get {
      return __HDDSerial;
    }
  }
  
  public UInt32 ClusterSize {
    get {
      return __ClusterSize;
    }
  }

  public UInt64 ClusterCount {
    get {
      
      return __ClusterCount;
    }
    set {
      // Only the count changes; __Size keeps the value computed at open.
      __ClusterCount = value;
    }
  }

  public void ReadClustersDirect(UInt64 StartCluster, UInt32 ClusterCount, Common.Segment Destination) {

    Common.SpaceException.AssertParameters((Common.IClusterSpace)this, StartCluster, ClusterCount, Destination);
    bool Result = ReadDevice(__Handle, StartCluster, ClusterCount, __ClusterSize, Destination.Data);

    if (Result == false)
      throw new Common.SpaceIOException(StartCluster, ClusterCount, Marshal.GetLastWin32Error());
  }

  public void WriteClusters(UInt64 StartCluster, UInt32 ClusterCount, Common.Segment DataToWrite) {
    Common.SpaceException.AssertParameters((Common.IClusterSpace)this, StartCluster, ClusterCount, DataToWrite);
    bool Result  = WriteDevice(__Handle, StartCluster, ClusterCount, __ClusterSize, DataToWrite.Data);
    // The cached range is invalidated even when the write failed, before the failure is thrown.
    if (__Cache != null)
      lock (__CacheLock)
        __Cache.Invalidate(StartCluster, ClusterCount);

    if (Result == false)
      throw new Common.SpaceIOException(StartCluster, ClusterCount, Marshal.GetLastWin32Error());
  }

  object __CacheLock = new object();
  public void ReadClusters(UInt64 StartCluster, UInt32 ClusterCount, Common.Segment Destination) {

    if (__Cache != null) {
      // The cache was built on this object, so a ReadClusters call that arrives while a cache read
      // holds the flag goes straight to the device instead of back into the cache.
      if (__UseDirectRead) {
        ReadClustersDirect(StartCluster, ClusterCount, Destination);
        return;
      }

      // The lock serializes cache use with WriteClusters' invalidation; the flag is set only while
      // the cache read runs.
      lock (__CacheLock) {
        __UseDirectRead = true;
        __Cache.ReadClusters(StartCluster, ClusterCount, Destination);
        __UseDirectRead = false;
      }

    } else {
      ReadClustersDirect(StartCluster, ClusterCount, Destination);
    }
  }

  public void ReadData(UInt64 StartPos, UInt32 Size, Common.Segment Destination) {
    __Linear.ReadData(StartPos, Size, Destination);
  }

  bool __UseDirectRead;
  public UInt64 Size {
    get {
      return __Size;
    }
  }

  public string FileName {
    get {
      return __FileName;
    }
  }

  public void Dispose() {
    // The handle is cleared after closing, so a second Dispose from the finalizer does nothing,
    // and finalization is suppressed once disposed.
    if(__Handle != IntPtr.Zero) {
      WinHelpers.WinCloseHandle(__Handle);
    }
    __Handle = IntPtr.Zero;
    GC.SuppressFinalize(this);
  }
}

}
