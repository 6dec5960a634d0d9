/*
 * Scans the partition-class structures already found in the context and reports the partitions it
 * can rebuild from them. Each structure's sector is handled according to its validator. For an
 * MBR, the four primary entries are bounded against the disk size, and each non-extended entry
 * whose start has no known structure is reported with a type taken from its type byte. For an NTFS
 * boot sector, the partition is reported with a status raised by a matching backup boot sector or
 * a readable $MFT record. One sector-size scratch buffer, allocated at the start of JobProc, is
 * shared by the private read helpers. Sectors already accounted for are listed so the loop skips
 * them.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Linq;
using Common;

namespace NetFSTools
{
  [ManageableJobStopable]
  [ManageableJobPausable]
  public class BasePartitionFinder: PartitionFinder
  {    
    /// <summary>
    /// Null until JobProc allocates it with Context.SectorSize bytes. ReadNTFSBootSector and
    /// ReadMBR both read into it, so each read overwrites what the previous one left.
    /// </summary>
    private Segment __TmpSectorBuffer=null;
    /// <summary>
    /// Holds one MFT record of the default entry size and is reused by every CheckMFT call.
    /// </summary>
    private Segment __TmpMFTBuffer=new Segment(NetFSConstants.NTFS_DEFAULT_MFT_ENTRY_SIZE);
    private NTFSBootSectorValidator __NTFSBootSectorValidator=new NTFSBootSectorValidator();
    private MBRValidator __MBRValidator=new MBRValidator();
    #region Ctor
    public BasePartitionFinder(FSScannerContext Context,int ReportingPeriod)
      :base(Context,1,ReportingPeriod)
    {
    }//public BasePartitionFinder
    #endregion
    #region Private methods
    /// <summary>
    /// Reads 512 bytes at the byte offset and builds the boot sector whenever the validator returns
    /// anything other than Invalid. Any exception from reading or parsing yields false and leaves
    /// Result untouched.
    /// </summary>
    private bool ReadNTFSBootSector(ILinearSpace LinearSpace,ulong AbsolutePosition,ref NTFSBootSector Result)
    {
      try
      {
        LinearSpace.ReadData(AbsolutePosition,512,__TmpSectorBuffer);
        uint TagValue=0;
        if(__NTFSBootSectorValidator.Validate(__TmpSectorBuffer,null,ref TagValue)!=EStructureValidationStatus.Invalid)
        {
          Result=new NTFSBootSector(__TmpSectorBuffer);
          return true;
        }//if
        return false;
      }
      catch
      {
        return false;
      }
    }//private bool ReadNTFSBootSector
    
    /// <summary>
    /// Same scheme as ReadNTFSBootSector, using the MBR validator and the MBR parser on the shared
    /// sector buffer.
    /// </summary>
    private bool ReadMBR(ILinearSpace LinearSpace,ulong AbsolutePosition,ref MBR Result)
    {
      try
      {
        LinearSpace.ReadData(AbsolutePosition,512,__TmpSectorBuffer);
        uint TagValue=0;
        if(__MBRValidator.Validate(__TmpSectorBuffer,null,ref TagValue)!=EStructureValidationStatus.Invalid)
        {
          Result=new MBR(__TmpSectorBuffer);
          return true;
        }//if
        return false;
      }
      catch
      {
        return false;
      }
    }//private bool ReadMBR
    
    /// <summary>
    /// The MFT offset in bytes is MFTlcn*ClusterSize plus the partition start converted to bytes.
    /// For example, MFTlcn 786432, cluster 4096, start sector 2048 and sector 512 give
    /// 3221225472+1048576. The check succeeds only when one of the record's file names is exactly
    /// "$MFT". Read or parse failures count as not found.
    /// </summary>
    private bool CheckMFT(NTFSBootSector BootSector, ulong PartitionStartSector,uint SectorSize,ILinearSpace LinearSpace)
    {
      try
      {
        LinearSpace.ReadData(BootSector.MFTlcn*BootSector.ClusterSize+PartitionStartSector*SectorSize,__TmpMFTBuffer.Size,__TmpMFTBuffer);
        NTFSFileEntry file_entry=new NTFSFileEntry(__TmpMFTBuffer,SectorSize,false,NetFSConstants.NTFS_MFT_REF_UNKNOWN);
        foreach(NTFSFileNameAttr fn in file_entry.EnumFileNames()) if(fn.FileName=="$MFT") return true;
        return false;
      }
      catch
      {
        return false;
      }
    }//private bool CheckMFT
    #endregion Private methods
    protected override void JobProc(object Params)
    {
      SetupActionAndIncrement("Searching partitions");
      uint sector_size=Context.SectorSize;
      // Maps a sector number to the structure found there, so later steps can ask whether any
      // structure exists at a given sector. A later structure on the same sector replaces an
      // earlier one.
      Dictionary<uint,FSStructure> global_structures=new Dictionary<uint,FSStructure>();
      List<uint> processed_structures=new List<uint>();
      if(Context.StructuresByClass.ContainsKey(EStructureClass.PartitionFS))
      {
        foreach(FSStructure structure in Context.StructuresByClass[EStructureClass.PartitionFS].EnumItems())
        {
          global_structures[structure.Sector]=structure;
        }//foreach
      }
      else
      {
        // With no partition-class structures, progress jumps to 100 and the job ends without
        // reporting anything.
        SetupPercent(100);
        return;
      }//if
      __TmpSectorBuffer=new Segment(sector_size);
      // Whole sectors only, truncated. MBR entries that end beyond this are ignored.
      ulong max_sector=Context.Space.Size/sector_size;
      uint total_count=(uint)Context.StructuresByClass[EStructureClass.PartitionFS].Count;
      uint index=0;
      foreach(FSStructure structure in Context.StructuresByClass[EStructureClass.PartitionFS].EnumItems())
      {
        // Computed before index is incremented, so the first item reports 0%. The loop body only
        // runs when Count is nonzero, so the division is safe.
        SetupPercent(100*index/total_count);
        if(IsStopping) break;
        index++;
        // This skip and the stop check come before EnterPausableSection, so every Enter is paired
        // with the LeavePausableSection at the end of the body.
        if(processed_structures.Contains(structure.Sector)) continue;
        EnterPausableSection();
        //Если структура - MBR, парсим её в поисках разделов
        if(structure.GetValidator(Context) is MBRValidator)
        {
          // The uint sector is widened before multiplying. Sector 10,000,000 times 512 is
          // 5,120,000,000, which would overflow a uint.
          ulong absolute_position=structure.Sector;
          absolute_position*=sector_size;
          MBR mbr=null;

          if(ReadMBR(Context.Space,absolute_position,ref mbr))
          {
            for(int i=0;i<4;i++)
            {
              byte pt=mbr.Entries[i].partition_type;
              ulong starting_sector=mbr.Entries[i].starting_sector;
              ulong sectors_count=mbr.Entries[i].sectors_count;
              // Entries under 16 sectors, or whose stored start plus length passes max_sector, are
              // skipped. The bound uses the entry's start as stored in the MBR.
              if(sectors_count<16||starting_sector+sectors_count>max_sector) continue;
              //Если это не расширенная часть, пробуем искать стартовый сектор со структурой правильной FS                            
              if(pt!=MBR.PARTITION_XINT13_EXTENDED&&pt!=MBR.PARTITION_EXTENDED&&pt!=MBR.PARTITION_ENTRY_UNUSED)
                if(mbr.Entries[i].boot_state==0x00||mbr.Entries[i].boot_state==0x80)
                {
                  //Если структура в искомом секторе не встречалась, значит что-то надумали...
                  if(!global_structures.ContainsKey(structure.Sector+mbr.Entries[i].starting_sector))
                  {
                    // Reached only when nothing was found at the absolute start, which is the MBR
                    // sector plus the entry's start. Such partitions begin at status Poor.
                    PartitionInfo pi=new PartitionInfo();
                    pi.Status=EPartitionStatus.Poor;
                    pi.StartingSector=structure.Sector+mbr.Entries[i].starting_sector;
                    pi.SectorCount=mbr.Entries[i].sectors_count;
                    pi.PartitionType=EPartitionType.UNKPartition;                    
                    // Type bytes not listed here keep UNKPartition, which triggers the last-sector
                    // probe below.
                    if(pt==0x07) pi.PartitionType=EPartitionType.NTFSPartition;
                    else if(pt==0x01) pi.PartitionType=EPartitionType.FAT12Partition;
                    else if(pt==0x04||pt==0x06||pt==0x0E) pi.PartitionType=EPartitionType.FAT16Partition;
                    else if(pt==0x0b||pt==0x0c) pi.PartitionType=EPartitionType.FAT32Partition;
                    else if(pt==0x83) pi.PartitionType=EPartitionType.Ext2Partition;
                    // For unknown types, the last sector of the range is read as an NTFS boot
                    // sector. Finding one raises Status one enum step. A readable $MFT at the
                    // location it names raises Status another step.
                    if(pi.PartitionType==EPartitionType.UNKPartition)
                    {
                      //Еще раз проверяем, мало ли задан размер... Проверяем последний сектор
                      absolute_position=pi.StartingSector+pi.SectorCount-1;
                      absolute_position*=sector_size;
                      NTFSBootSector last_sector_bs=null;
                      if(ReadNTFSBootSector(Context.Space,absolute_position,ref last_sector_bs))
                      {
                        //Нашли NTFSBootSector, принцип работы ничем не лучше FAT32BootSector, так что зря время не теряем.
                        pi.Status++;
                        if(CheckMFT(last_sector_bs,pi.StartingSector,sector_size,Context.Space)) pi.Status++;
                      }//if
                    }//if                  
                    // Entries reaching here are always reported, even when the probe found nothing
                    // and the status stays Poor.
                    NotifyFoundPartition(pi);
                  }//if
                }//if
            }//for i
          }//if
        }//if        
        if(structure.GetValidator(Context) is NTFSBootSectorValidator)
        {
          NTFSBootSector nbs=null;
          ulong absolute_position=structure.Sector;
          absolute_position*=sector_size;
          // Marked before reading, so this sector is not handled twice even if the read fails.
          processed_structures.Add(structure.Sector);
          if(ReadNTFSBootSector(Context.Space,absolute_position,ref nbs))
          {            
            PartitionInfo info=new PartitionInfo();
            info.PartitionType=EPartitionType.NTFSPartition;
            info.SectorCount=(uint)nbs.NumberOfSectors;
            info.StartingSector=structure.Sector;
            info.Status=EPartitionStatus.Poor;
            bool MFTCorrected=false;
            //Если присутствует резервная копия бутсектора NTFS
            uint backup_start_sector=structure.Sector+(uint)nbs.NumberOfSectors;
            if(global_structures.ContainsKey(backup_start_sector)&&global_structures[backup_start_sector].GetValidator(Context) is NTFSBootSectorValidator)
            {
              absolute_position=backup_start_sector;
              absolute_position*=sector_size;                
              NTFSBootSector backup_nbs=null;
              if(ReadNTFSBootSector(Context.Space,absolute_position,ref backup_nbs))
              {
                // The backup counts only if both sector count and serial number match. Marking its
                // sector processed makes the loop skip it when reached later.
                if(backup_nbs.NumberOfSectors==nbs.NumberOfSectors&&backup_nbs.VolumeSerialNumber==nbs.VolumeSerialNumber)
                {                    
                  info.Status=EPartitionStatus.LooksGood;
                  processed_structures.Add(backup_start_sector);
                }//if
              }//if
            }//if                    
            else
            {              
              // Without a backup after it, this sector may itself be the backup. If an MFT is
              // found assuming the volume starts NumberOfSectors earlier, the start moves back;
              // for example, 206847 minus 204799 gives 2048.
              if(info.StartingSector>nbs.NumberOfSectors)
              {
                if(CheckMFT(nbs,info.StartingSector-nbs.NumberOfSectors,sector_size,Context.Space))
                {
                  info.StartingSector-=(uint)nbs.NumberOfSectors;
                  info.Status=EPartitionStatus.LooksGood;
                  MFTCorrected=true;
                }
              }
            }
            // When the start was not moved, a readable $MFT at the current start raises Status by
            // one step, from either Poor or LooksGood.
            if(!MFTCorrected)
              if(CheckMFT(nbs,info.StartingSector,sector_size,Context.Space)) info.Status++;
            NotifyFoundPartition(info);
          }//if
        }//if
        LeavePausableSection();
        if(IsStopping) break;
      }//foreach
      SetupPercent(100);
    }//protected override void JobProc
    public override string AlgorithmName
    {
      get
      {
        // Display name returned for this search algorithm.
        return "Advanced partition searching";
      }//get
    }//public override string AlgorithmName    
  }//public class BasePartitionFinder: PartitionFinder
}
