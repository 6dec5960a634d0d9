/*
 * SegmentWriter is an abstract sink for Segment data with a settable position and a termination
 * flag. FileSegmentWriter implements it over a Win32 file handle through WinHelpers. A target
 * named "null", in any case, turns every operation into a no-op. Setting Position past the end of
 * a non-sparse file fills the gap with zeros in 2 MiB blocks. During the fill it reports progress
 * through FillZeroNotification and checks the termination flag before each block; on sparse files
 * the pointer is just moved. Writes that fall short of the requested length throw.
 */
using System;
using Common;
using Service = OSServices.Service;


namespace NetFSTools
{
  public abstract class SegmentWriter: IDisposable
  {
    #region Fields
    
    /// <summary>
    /// Set by Terminate and checked during zero filling. No code here clears it again.
    /// </summary>
    protected bool terminated = false;
    #endregion Fields
    #region Class methods
    public abstract void Write(Segment s, uint dataLength);
    public void Terminate()
    {
      terminated = true;
    }//public void Terminate

    public abstract long Position
    {
      get;
      set;
    }//public abstract long Position

    public abstract void Dispose();
    #endregion Class methods
  }//public abstract class SegmentWriter: IDisposable

  public class FileSegmentWriter: SegmentWriter
  {
    private const int INSUFFICIENT_SPACE_ERROR_CODE = 112;
    private Segment zeroSeg=null;
    #region Events
    public event EventHandler<FillZeroArgs> FillZeroNotification = null;
    #endregion
    #region Private methods
    private void DoNotifyFillZero(bool isFillZero, int progressInPercents, long requiredSize)
    {
      // Copying the handler to a local first means an unsubscribe between the null test and the
      // call cannot leave a null to invoke.
      EventHandler<FillZeroArgs> handler = FillZeroNotification;
      if (handler != null)
      {        
        handler(this, new FillZeroArgs(isFillZero,requiredSize,progressInPercents));
      }//if
    }//private void DoNotifyFillZero
    #endregion Private methods
    #region Fields
    private IntPtr streamFile =IntPtr.Zero;
    
    private bool __IsNulFile=false;
    private bool __IsFileSparse=false;
    #endregion Fields
    #region Class methods
    /// <summary>
    /// When CreateNew is true, CREATE_ALWAYS replaces any existing file. Otherwise the file is
    /// opened, and if that fails with code 2 it is created and treated as new. The file is made
    /// sparse only when newly created, requested and supported; a failed FSCTL_SET_SPARSE leaves it
    /// ordinary. Any remaining nonzero error code throws SegmentWriterException with the system
    /// message.
    /// </summary>
    public FileSegmentWriter(string OutFile, bool CreateNew, bool createSparceFileIfPossible=false)
    {
      const uint GENERIC_WRITE = 0x40000000;
      const uint GENERIC_READ = 0x80000000;
      const uint FILE_SHARE_READ = 0x00000001;
      const uint CREATE_NEW = 1;
      const uint OPEN_EXISTING = 3;
      const uint CREATE_ALWAYS = 2;
      const uint FILE_ATTRIBUTE_NORMAL = 128;
      uint error_code=0;
      if(OutFile.ToLower()=="null")
      {
        __IsNulFile=true;
        return;
      }
      if(CreateNew)        
      {
        streamFile = WinHelpers.WinCreateFile(OutFile, GENERIC_READ | GENERIC_WRITE, FILE_SHARE_READ, CREATE_ALWAYS, FILE_ATTRIBUTE_NORMAL, out error_code);        
      }//if
      else
      {
        streamFile = WinHelpers.WinCreateFile(OutFile, GENERIC_READ | GENERIC_WRITE,FILE_SHARE_READ, OPEN_EXISTING, FILE_ATTRIBUTE_NORMAL, out error_code);
        if(error_code==2)
        {
          streamFile = WinHelpers.WinCreateFile(OutFile, GENERIC_READ | GENERIC_WRITE,FILE_SHARE_READ, CREATE_NEW, FILE_ATTRIBUTE_NORMAL, out error_code);
          CreateNew = true;
        }//if
      }//if
      if(CreateNew && error_code==0)
      {
        if(createSparceFileIfPossible && CheckSparceSupported(OutFile))
        {
          Int16 lpInBuffer = 0;
          int bytesReturned = 0;
          if(WinHelpers.DeviceIoControl(streamFile, WinHelpers.FSCTL_SET_SPARSE, ref lpInBuffer, 0, IntPtr.Zero, 0, ref bytesReturned, IntPtr.Zero)!=0)
          {
            __IsFileSparse=true;
          }//if
        }//if
      }//if
      if(error_code!=0) throw new SegmentWriterException(new System.ComponentModel.Win32Exception(unchecked((int)error_code)).Message);      
    }//public FileSegmentWriter
    /// <summary>
    /// Queries the volume at the path's root. It returns true only when flag bit 0x40 is set, and
    /// false when the query itself fails.
    /// </summary>
    private bool CheckSparceSupported(string OutFile)
    {
      string root=System.IO.Path.GetPathRoot(OutFile);
      UInt32 max_component_length=0;
      UInt32 flags=0;
      UInt32 serial=0;
      if(!WinHelpers.GetVolumeInformation(root,null,0,out serial, out max_component_length, out flags,null,0)) return false;
      return (flags&0x40)==0x40;
    }//CheckSparceSupported
    
    public long Length
    {
      get
      {
        if(__IsNulFile) return 0;
        long file_size=0;
        bool got_size=WinHelpers.WinGetFileSizeEx(streamFile, out file_size);
        if(!got_size) throw new SegmentWriterException("GetFileSizeEx file size failed");
        return file_size;
      }
    }//public long Length
    public IntPtr FileHandle
    {
      get
      {
        return streamFile;
      }
    }//public IntPtr FileHandle
    public override long Position
    {
      get
      {
        if(__IsNulFile) return 0;
        long new_pos=0;
        // A move of 0 relative to the current position (method 1) returns the current offset
        // without changing it.
        WinHelpers.WinSetFilePointerEx(streamFile, 0, out new_pos, 1);
        return new_pos;
      }
      set
      {
        if(__IsNulFile) return;
        long new_pos=0;
        long file_length=0;
        WinHelpers.WinGetFileSizeEx(streamFile, out file_length);        
        // Positions inside the file, or any position in a sparse file, are a plain seek. Otherwise
        // the gap is zero-filled from the current end.
        if(file_length>=value||__IsFileSparse)
          WinHelpers.WinSetFilePointerEx(streamFile, value, out new_pos, 0);
        else
        {
          
          DoNotifyFillZero(true, 0, value);
          try
          {
            if(zeroSeg==null)
            {
              zeroSeg=new Segment(2*1024*1024);
              zeroSeg.FillZero();
            }//if
            WinHelpers.WinSetFilePointerEx(streamFile, file_length, out new_pos, 0);
            // For example, a 5 MiB file extended to 10 MiB has a 5242880-byte gap. That gives two
            // full 2 MiB blocks, and the 1048576-byte remainder is written afterward.
            long segmentCount = (value - file_length) / (long)zeroSeg.Size;
            int progressInPercents = 0;
            int newProgressInPercents = 0;
            for (long i = 0; i < segmentCount; i++)
            {
              if (terminated) throw new SegmentWriterTerminatedException("Operation was terminated");
              // Progress is i*100/segmentCount, and a notification is sent only when the whole
              // percent changes.
              newProgressInPercents = (int)(((long)100 * i) / segmentCount);
              if (newProgressInPercents != progressInPercents)
              {
                DoNotifyFillZero(true, newProgressInPercents, value);
              }//if
              progressInPercents = newProgressInPercents;
              this.Write(zeroSeg, zeroSeg.Size);
            }//for
            this.Write(zeroSeg, (uint)((value - file_length) % (long)zeroSeg.Size));
          }
          finally
          {
            // The closing notification is sent even when termination or a write error throws.
            DoNotifyFillZero(false, 0, value);
          }//try
        }//if
        WinHelpers.WinSetFilePointerEx(streamFile, 0, out new_pos, 1);
      }//set
    }//public override long Position
    public override void Write(Segment s, uint dataLength)
    {      
      if(__IsNulFile) return;
      uint bytesWritten;
      // A short write is judged from bytesWritten. The last Win32 error then decides between the
      // out-of-space exception and the generic one.
      WinHelpers.WinWriteFile(streamFile, s.Data, dataLength, out bytesWritten);
      if(bytesWritten!=dataLength)
      {
        int error_code=Service.GetLastError();
        if(error_code==INSUFFICIENT_SPACE_ERROR_CODE) throw new SegmentWriterOutOfSpaceException("Not all data was written. Out of disk space.");
        throw new SegmentWriterException(string.Format("Not all data was written ({0})",error_code));
      }//if
    }//public override void Write
    /// <summary>
    /// Closes the handle and zeroes it. A writer opened on "null" has no handle, so there is
    /// nothing to close.
    /// </summary>
    public override void Dispose()
    {      
      GC.SuppressFinalize(this);
      if(__IsNulFile) return;
      WinHelpers.WinCloseHandle(streamFile);
      streamFile=IntPtr.Zero;
    }
    #endregion Class methods
  }//public class FileSegmentWriter: SegmentWriter
}
