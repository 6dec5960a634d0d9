/*
 * Reads the boot record of a FAT volume once and keeps the geometry derived from it. Most
 * properties come straight from the common boot-sector layout. The FAT type from
 * FATStruc.DetermineFatType selects the FAT32 layout or the FAT12/16 layout. That choice decides
 * the root location, FAT size, total sectors, maximum cluster number and FAT entry width. All
 * reading happens in the constructor, and the properties only return stored values.
 */
using System;
using System.Runtime.InteropServices;
using Common;
using NetFSTools;

namespace NetFSTools.FAT
{
  public class FATSystemData
  {
    #region Fields
    /// <summary>
    /// Holds a cluster number on FAT32 but a sector number on FAT12/16, as set in the constructor.
    /// </summary>
    private Int64 __RootClusterNumber;
    private UInt64 __SectorsPerFAT;
    private UInt64 __TotalSectorsCount;
    private UInt32 __BytesPerCluster;
    private UInt32 __MaxClusterNumber;
    /// <summary>
    /// Width of one FAT entry in bits: 32, 16 or 12.
    /// </summary>
    private UInt32 __FATEntrySize;
    private UInt64 __StartDataSector;    
    private FATStruc.SCommonBootSector __FatCommon;
    private FATType __FATType;
    #endregion Fields
    #region Class methods
    public FATSystemData(IClusterSpace space, UInt64 startSector)
    {
      // загружаем boot-сектор
      if(space==null) throw new ArgumentNullException("FATSytemData.IClusterSpace");
      Segment bootSector=new Segment(512);
      // Reads one cluster starting at startSector into the 512-byte buffer that the structures are
      // then read from.
      space.ReadClusters(startSector, 1, bootSector);
            
      // PtrToStructure copies the bytes at the segment's Data pointer into a managed struct. Later
      // changes to the buffer do not affect __FatCommon.
      __FatCommon = (FATStruc.SCommonBootSector)Marshal.PtrToStructure(bootSector.Data,typeof(FATStruc.SCommonBootSector));
      // определяем тип FAT      
      FATStruc.DetermineFatType(bootSector,ref __FATType);      
      // читаем
      if(__FATType==FATType.FAT32)
      {
        FATStruc.SFAT32BootSector FAT32bs = (FATStruc.SFAT32BootSector)Marshal.PtrToStructure(bootSector.Data, typeof(FATStruc.SFAT32BootSector));
        
        // On FAT32 the root directory is an ordinary cluster chain whose first cluster is stored
        // in the extended BPB.
        __RootClusterNumber = FAT32bs.ebpb.root_cluster;
        __SectorsPerFAT = FAT32bs.ebpb.fat_size_in_sectors;
        __TotalSectorsCount = FAT32bs.bpb.large_sectors;
        __MaxClusterNumber = 0x0FFFFFF8;
        __FATEntrySize = 32;

      }
      else
      {
        FATStruc.SFAT16BootSector FAT16bs = (FATStruc.SFAT16BootSector)Marshal.PtrToStructure(bootSector.Data, typeof(FATStruc.SFAT16BootSector));
        
        __SectorsPerFAT = FAT16bs.bpb.sectors_per_fat;
        // On FAT12/16 the root directory sits right after the FATs, so this value is its first
        // sector. For example, 1 reserved sector and 2 FATs of 256 sectors give 513.
        __RootClusterNumber = FAT16bs.bpb.reserved_sectors + FAT16bs.bpb.fats * (Int64)__SectorsPerFAT;
        // The 16-bit count is used unless it is zero, in which case the 32-bit large_sectors value
        // applies.
        __TotalSectorsCount = FAT16bs.bpb.sectors==0 ? FAT16bs.bpb.large_sectors : FAT16bs.bpb.sectors;
        
        if(__FATType == FATType.FAT16)
        {
          __MaxClusterNumber = 0xFFF8;
          __FATEntrySize = 16;
        }
        else // FAT12
        {
          __MaxClusterNumber = 0xFF8;
          __FATEntrySize = 12;
        }//if
      }//if

      // вычисляемые значения
      __BytesPerCluster = (UInt32)__FatCommon.bpb.sectors_per_cluster * (UInt32)__FatCommon.bpb.bytes_per_sector;
      // Bytes per cluster is sectors_per_cluster*bytes_per_sector, for example 8*512=4096. Data
      // starts after the reserved sectors and all FAT copies, and on FAT12/16 also after the fixed
      // root directory. For example, 513 plus 512 entries*32/512 gives 545. The division
      // truncates, and the result is relative to the volume start.
      __StartDataSector = (ulong)((__FATType == FATType.FAT32 ? __FatCommon.bpb.reserved_sectors + __FatCommon.bpb.fats * (Int64)__SectorsPerFAT :
        __FatCommon.bpb.reserved_sectors + __FatCommon.bpb.fats * (Int64)__SectorsPerFAT + __FatCommon.bpb.root_entries * 32 / __FatCommon.bpb.bytes_per_sector));      
    }//public FATSystemData
    #endregion Class methods
    #region Properties                
    public FATType FATType
    {
      get
      {
        return __FATType;
      }//get
    }//public FATType FATType
        
    public UInt64 StartDataSector
    {
      get
      {
        return __StartDataSector;
      }//get
    }//public UInt64 StartDataSector
    
    public UInt32 BytesPerCluster
    {
      get
      {
        return __BytesPerCluster;
      }//get
    }//public UInt32 BytesPerCluster
    
    public UInt16 BytesPerSector
    {
      get
      {
        return __FatCommon.bpb.bytes_per_sector;
      }//get
    }//public UInt16 BytesPerSector

    public Byte SectorsPerCluster
    {
      get
      {
        return __FatCommon.bpb.sectors_per_cluster;
      }//get
    }//public Byte SectorsPerCluster

    public UInt16 ReservedSectorsCount
    {
      get
      {
        return __FatCommon.bpb.reserved_sectors;
      }//get
    }//public UInt16 ReservedSectorsCount

    public Byte FATsCount
    {
      get
      {
        return __FatCommon.bpb.fats;
      }//get
    }//public Byte FATsCount

    public UInt16 DirectoryEntriesInRoot
    {
      get
      {
        return __FatCommon.bpb.root_entries;
      }//get
    }//public UInt16 DirectoryEntriesInRoot

    public UInt64 TotalSectorsCount
    {
      get
      {
        return __TotalSectorsCount;
      }//get
    }//public UInt64 TotalSectorsCount
    
    public Byte MediaType
    {
      get
      {
        return __FatCommon.bpb.media_type;
      }//get
    }//public Byte MediaType

    public UInt64 SectorsPerFAT
    {
      get
      {
        return __SectorsPerFAT;
      }//get
    }//public UInt64 SectorsPerFAT

    public UInt16 HeadsCount
    {
      get
      {
        return __FatCommon.bpb.heads;
      }//get
    }//public UInt16 HeadsCount

    public UInt32 HiddenSectorsCount
    {
      get
      {
        return __FatCommon.bpb.hidden_sectors;
      }//get
    }//public UInt32 HiddenSectorsCount

    /// <summary>
    /// Interpret according to FATType: a root cluster on FAT32, a root-directory sector on
    /// FAT12/16.
    /// </summary>
    public Int64 RootClusterNumber
    {
      get
      {
        return __RootClusterNumber;
      }//get
    }//public Int64 RootClusterNumber

    public UInt16 SectorsPerTrack
    {
      get
      {
        return __FatCommon.bpb.sectors_per_track;
      }//get
    }//public UInt16 SectorsPerTrack    
    
    public UInt32 MaxClusterNumber
    {
      get
      {
        return __MaxClusterNumber;
      }//get
    }//public UInt32 MaxClusterNumber
    
    public UInt32 FATEntrySize
    {
      get
      {
        return __FATEntrySize;
      }//get
    }//public UInt32 FATEntrySize    
    #endregion Properties
  }//public class FATSystemData
}
