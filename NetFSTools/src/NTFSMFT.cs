using System;
using System.Collections.Generic;
using System.Linq;

namespace NetFSTools {
/// <summary>
/// The $MFT file itself. It inherits NTFSFile and reads records by reference through the MFT's own
/// extent map.
/// </summary>
public class NTFSMFT : NTFSFile {
    Common.IClusterSpace __VolumeSpace;
    uint __MFTRecordSize;

    MappedClusterSpace __MFTMappedSpace;
    ClusterLinearizer __LinearVolumeSpace;
    ClusterLinearizer __LinearMFTSpace;
    uint __SectorSize;

    #region Construction

    public NTFSMFT(Common.IClusterSpace VolumeSpace, uint AMFTRecordSize, ExtentList Map, uint SectorSize) {
      __VolumeSpace = VolumeSpace;
      __MFTRecordSize = AMFTRecordSize;
      __MFTMappedSpace = new MappedClusterSpace(VolumeSpace, Map);

      __LinearVolumeSpace = new ClusterLinearizer(VolumeSpace);
      __LinearMFTSpace = new ClusterLinearizer(__MFTMappedSpace);

      __SectorSize = SectorSize;
    }

    /// <summary>
    /// Starts with an empty extent map.
    /// </summary>
    public NTFSMFT(Common.IClusterSpace VolumeSpace, uint AMFTRecordSize, uint SectorSize) {
      __VolumeSpace = VolumeSpace;
      __MFTRecordSize = AMFTRecordSize;
      __MFTMappedSpace = new MappedClusterSpace(VolumeSpace, new ExtentList());

      __LinearVolumeSpace = new ClusterLinearizer(VolumeSpace);
      __LinearMFTSpace = new ClusterLinearizer(__MFTMappedSpace);
      __SectorSize = SectorSize;

    }
    /// <summary>
    /// Creates NTFSMFT object on top of the mapped cluster space. During the operation
    /// is tries to read complete MFT information.
    /// </summary>
    /// <param name="VolumeSpace">Volume cluster space. </param>
    /// <param name="AMFTRecordSize">MFT default record size for the volume.</param>
    /// <param name="MFTStartCluster">Guessed MFT cluster start, read from the boot sector.</param>
    /// <param name="MFTMirrStartCluster">Guessed MFT mirror cluster start, read from the boot sector.</param>
    public NTFSMFT(Common.IClusterSpace VolumeSpace, uint AMFTRecordSize, UInt64 MFTStartCluster, UInt64 MFTMirrStartCluster, uint SectorSize, bool FaultTolerant) {
      __VolumeSpace = VolumeSpace;
      __MFTRecordSize = AMFTRecordSize;
      __MFTMappedSpace = null;
      __LinearMFTSpace = null;
      __LinearVolumeSpace = new ClusterLinearizer(VolumeSpace);
      __SectorSize = SectorSize;

      // Read MFT at guessed position MFTStartCluster. This method will be used
      // to read first MFT entries to get proper MFT mapping.
      UInt64 ClusterToRead = MFTStartCluster;
      NTFSFileEntry MFTBase0 = null;

      // If record 0 fails at the boot-sector position, the mirror is tried. ClusterToRead
      // remembers which copy succeeded, so records 1 to 3 are later read from the same place.
      try {
        MFTBase0 = __ReadMFTBaseEntry(0, MFTStartCluster);
      }
      catch {         
        ClusterToRead = MFTMirrStartCluster;
        // Second attempt at mirror. If fails - we cannot proceed.
        try {        
          MFTBase0 = __ReadMFTBaseEntry(0, MFTMirrStartCluster);
        } catch (Exception exc2) {
          throw new NTFSException("Cannot initialize $MFT - origianl and mirror data damaged: " + exc2);
        }
      }

      // Initialize with first entry
      InitializeWithEntry(MFTBase0, __VolumeSpace, FaultTolerant);
      
      // Try to setup nested MFT space first - there is no chicken - egg problem.
      if (HasDefaultDataStream) {
        // Once record 0 yields the default data stream, its extents map the whole MFT. Records 4
        // and up can then be read through ReadMFTEntry.
        NTFSDataStreamDescriptor dsd = DataDescriptorForName("");
        if (dsd is NTFSBigDataStreamDescriptor == false)
          throw new NTFSException("Invalid default data stream type for $MFT - is too small data stream");

        NTFSBigDataStreamDescriptor bdsd = (NTFSBigDataStreamDescriptor) dsd;
        __MFTMappedSpace = new MappedClusterSpace(__VolumeSpace, bdsd.ExtentList);
        __LinearMFTSpace = new ClusterLinearizer(__MFTMappedSpace);
      }

      // How about the others ?
      if (IsCompletellyDefined == false) {
        // Each reference in MFTRefs that is not yet in Entries is read and merged. Records below 4
        // come from the contiguous copy at ClusterToRead, and higher ones need the mapping built
        // above.
        foreach (var item in MFTRefs) {
          if(Entries.ContainsKey(item) == false) {
            try {
              NTFSFileEntry Entry;


              if (item < 4)
                Entry = __ReadMFTBaseEntry(item, ClusterToRead);
              else {
                if (__MFTMappedSpace == null)
                  throw new NTFSException("Cannot initialize $MFT - not enough data");

                Entry = ReadMFTEntry(item);
              }
              InitializeWithEntry(Entry, __VolumeSpace, FaultTolerant);
            } 
            catch (Exception exc) {
               // With FaultTolerant set, unreadable records are skipped and initialization
               // continues with what is known.
               if(!FaultTolerant) 
                 throw new NTFSException("Cannot initialize $MFT completelly: " + exc);
            }
          }
        }

        if(IsCompletellyDefined == false && !FaultTolerant)
          throw new NTFSException("Not enough data to completelly initialize $MFT");
      }

      // Even fault-tolerant mode requires a default data stream, because every later record read
      // goes through it.
      if (!HasDefaultDataStream)
        throw new NTFSException("$MFT was not completelly initialized - no default data stream found");

      // Now search for LCN#0 - all clusters  
      if (__MFTMappedSpace == null) {
        // Reached when the stream appeared only after other records were merged.
        NTFSDataStreamDescriptor dsd = DefaultDataStreamDescriptor;

        if (dsd is NTFSBigDataStreamDescriptor == false)
          throw new NTFSException("Invalid default data stream type for $MFT - is too small data stream. Stage#2.");

        NTFSBigDataStreamDescriptor bdsd = (NTFSBigDataStreamDescriptor)dsd;
    __MFTMappedSpace = new MappedClusterSpace(__VolumeSpace, bdsd.ExtentList);
        __LinearMFTSpace = new ClusterLinearizer(__MFTMappedSpace);
      }
    }
    #endregion

    public UInt64 TotalMFTRecords {
      get {
        // Record count from the mapped bytes. For example, 256 clusters of 4096 bytes with
        // 1024-byte records gives 1024 records.
        return __MFTMappedSpace.Mapping.MappingLength*__MFTMappedSpace.ClusterSize/__MFTRecordSize;
      }
    }

    public ExtentList MFTMap {
      get {
        return __MFTMappedSpace.Mapping;
      }
    }

    public UInt32 MFTRecordSize {
      get {
        return __MFTRecordSize;
      }
    }

    public bool IsRootDirEntry(UInt64 MFTRef) {
      // Record 5 is the root directory. Only the masked reference bits are compared.
      return (MFTRef & NetFSConstants.NTFS_MFT_REF_MASK) == 5UL;
    }

    NTFSFileEntry __ReadMFTBaseEntry(UInt64 MFTRef, UInt64 StartCluster) {
      UInt64 RealRef = (MFTRef & NetFSConstants.NTFS_MFT_REF_MASK);

      // Only records 0 to 3 are read by direct offset from a start cluster.
      if(RealRef >= 4)
        throw new Exception("Internal error: access for base MFT entry " + MFTRef);

      Common.Segment Seg = new Common.Segment(__MFTRecordSize);

      // The byte offset is StartCluster * ClusterSize + RealRef * record size. With 4096-byte
      // clusters, start cluster 786432 and 1024-byte records, record 2 is at 3221225472 + 2048 =
      // 3221227520.
      __LinearVolumeSpace.ReadData((StartCluster * __VolumeSpace.ClusterSize) + (RealRef * __MFTRecordSize), __MFTRecordSize, Seg);
      
      return new NTFSFileEntry(Seg, __SectorSize, false, RealRef);
    }

    /// <summary>
    /// Reads MFT entry for file with given MFT reference.
    /// </summary>
    /// <param name="MFTRef">MFT reference of the entry.</param>
    /// <returns>MFT File Entry object</returns>
    public NTFSFileEntry ReadMFTEntry(UInt64 MFTRef) {
      UInt64 RealRef = (MFTRef & NetFSConstants.NTFS_MFT_REF_MASK);

      // References past the mapped MFT throw NTFSException, which EnumEntries passes to its
      // handler.
      if (RealRef >= TotalMFTRecords)
        throw new NTFSException("Invalid MFT reference: " + MFTRef);

      Common.Segment Seg = new Common.Segment(__MFTRecordSize);

      __LinearMFTSpace.ReadData(RealRef * __MFTRecordSize, __MFTRecordSize, Seg);
      return new NTFSFileEntry(Seg, __SectorSize, false, RealRef);
    }

    public bool IsRootDirDescriptor(ulong mft_ref) {
      if ( (mft_ref & NetFSConstants.NTFS_MFT_REF_MASK) == 5UL)
        return true;

      return false;
    }

    /// <summary>
    /// Returning true skips the failing record and continues. Returning false ends the enumeration.
    /// </summary>
    public delegate bool MFTEnumExceptionHandler(NTFSException exc, ulong mft_ref);

    /// <summary>
    /// Tolerant handler that can be used when invoking EnumEntries.
    /// </summary>
    /// <param name="exc">Exception caught by EnumEntries</param>
    /// <param name="mft_ref">MFT entry refernece</param>
    public static bool MFTEnumTolerantHandler (NTFSException exc, UInt64 mft_ref) {
        return true;
    }

    /// <summary>
    /// Tolerant handler that can be used when invoking EnumEntries. Prints exception details to the console.
    /// </summary>
    /// <param name="exc">Exception caught by EnumEntries</param>
    /// <param name="mft_ref">MFT entry refernece</param>
    public static bool MFTEnumTolerantConsoleHandler(NTFSException exc, UInt64 mft_ref) {
      Console.WriteLine("NTFS MFT scanning error at[" + mft_ref + "]: " + exc.Message);
      return true;
    }
    
    public IEnumerable<NTFSFileEntry> EnumEntries(MFTEnumExceptionHandler Handler) {
      for (UInt64 RecNo = 0; RecNo < TotalMFTRecords; RecNo++) {

        NTFSFileEntry Fe = null;
        
        try {           
            Fe = ReadMFTEntry(RecNo);
        } catch (NTFSException exc) {
          // Without a handler, the exception propagates and ends the enumeration.
          if(Handler != null) {
            if (Handler(exc, RecNo) == false)
              break;
          } else
            throw exc;          
        }

        if (Fe != null)
          yield return Fe;
      }
    }

    public IEnumerable<NTFSFile> EnumFiles(MFTEnumExceptionHandler Handler, NTFS_FS FileSystem) {
      foreach (NTFSFileEntry Fe in EnumEntries(Handler)) {
        // Only base records start a file. Extension records are not yielded on their own.
        if (Fe.IsBaseEntry) {
          NTFSFile F = null;
          try {
             F = new NTFSFile();
             F.Initialize(Fe, FileSystem.Space, FileSystem.MFT);            
          } 
          catch (NTFSException exc) {
            if (Handler != null) {
              // The handler receives the entry's MFT reference. True skips this file and false
              // stops the enumeration.
              if (Handler(exc, Fe.MFTRef) == false)
                break;
              else
                continue;
            } else
              throw exc;
          }

          if (F != null)
            yield return F;
        }
      }
    }
}

}
