/*
 * Static helpers over the IFileSystem abstraction. They format sizes, resolve slash-separated
 * paths by walking directory listings from the root, and look up names with the file system's case
 * rule. They also walk trees recursively, rebuild every path of an object from its names' parent
 * directories, and copy data streams to host files. Path lookups run FSObjectForPath, then
 * FindDirectoryByName or FindByName, then EnumDirContents. IsFile, IsDirectory, DirectoryForPath
 * and FileForPath only classify what FSObjectForPath returns.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Common;

namespace NetFSTools
{
  public static class FSHelpers
  {
    /// <summary>
    /// Units are chosen by threshold and the value is truncated by shifting: 1536 gives "1 KB", 5
    /// GiB gives "5 GB", and GB is the largest unit. The final else belongs to the outer
    /// UNKNOWN_SIZE test.
    /// </summary>
    public static string FriendlySizeStr(ulong size)
    {
      if(size!=NetFSConstants.UNKNOWN_SIZE)
        if(size<1024) return size.ToString()+" B"; else
        if(size<1024*1024)
        {
          ulong v=size>>10;
          return v.ToString()+" KB";
        }
        else
        if(size<1024*1024*1024)
        {
          ulong v=size>>20;
          return v.ToString()+" MB";
        }
        else
        {
          ulong v=size>>30;
          return v.ToString()+" GB";
        }
        else return "Unknown";
    }//FriendlySizeStr
    /// <summary>
    /// Splits on both '/' and '\', and skips empty parts from leading or doubled separators. For
    /// example, "/a/b.txt" gives "", "a", "b.txt". Middle parts must be directories and the last
    /// part may be either kind; a missing part returns null. An empty path returns the root. With a
    /// trailing separator the last part is empty, so the preceding directory is returned.
    /// </summary>
    public static IFSFile FSObjectForPath(string Path,IFileSystem FileSystem)
    {
      bool CaseSensitive=FileSystem.IsFSCaseSensitive;
      string[] parts=Path.Split(new Char[]{'/','\\'});
      IFSDirectory dir=FileSystem.RootDirectory;
      int idx=0;
      foreach(string name in parts)
      {
        idx++;
        if(name=="") continue;
        if(idx==parts.Length)
        {
          IFileNameInfo file_entry=FindByName(dir,FileSystem,name);           
          if(file_entry==null) return null;
          if(FileSystem.IsDirectory(file_entry.Descriptor)) return FileSystem.DirectoryForDescriptor(file_entry.Descriptor); else return FileSystem.FileForDescriptor(file_entry.Descriptor);
        }
        else
        {
          IFileNameInfo nested_dir_info=FindDirectoryByName(dir,FileSystem,name);
          if(nested_dir_info==null) return null;
          dir=FileSystem.DirectoryForDescriptor(nested_dir_info.Descriptor);
        }//if
      }//foreach
      return dir;
    }//public static IFSFile FSObjectForPath
    
    public static bool IsFile(string Path,IFileSystem FileSystem)
    {
      IFSFile obj=FSObjectForPath(Path,FileSystem);
      return obj!=null&&!(obj is IFSDirectory);
    }//public static bool IsFile
    
    public static bool IsDirectory(string Path,IFileSystem FileSystem)
    {
      IFSFile obj=FSObjectForPath(Path,FileSystem);
      return obj is IFSDirectory;
    }//public static bool IsDirectory
    
    public static IFSDirectory DirectoryForPath(string Path,IFileSystem FileSystem)
    {      
      IFSFile obj=FSObjectForPath(Path,FileSystem);
      return obj as IFSDirectory;
    }//public static IFSDirectory DirectoryForPath
    
    public static IFSFile FileForPath(string Path,IFileSystem FileSystem)
    {
      IFSFile obj=FSObjectForPath(Path,FileSystem);
      // Returns null both when nothing is found and when the path names a directory.
      return (obj is IFSDirectory?null:obj);
    }//public static IFSFile FileForPath
    
    public static IFileNameInfo FindFileByName(IFSDirectory Directory, IFileSystem FileSystem, string FileName)
    {
      IFileNameInfo f=FindByName(Directory,FileSystem,FileName);
      if(f!=null&&!FileSystem.IsDirectory(f.Descriptor)) return f; else return null;
    }//public static IFileNameInfo FindFileByName
    
    public static IFileNameInfo FindDirectoryByName(IFSDirectory Directory, IFileSystem FileSystem, string DirName)
    {
      IFileNameInfo d=FindByName(Directory,FileSystem,DirName);
      if(d!=null&&FileSystem.IsDirectory(d.Descriptor)) return d; else return null;
    }//public static IFileNameInfo FindDirectoryByName
    
    /// <summary>
    /// When the file system is case-insensitive, both sides are uppercased before comparing. The
    /// first match in enumeration order wins.
    /// </summary>
    public static IFileNameInfo FindByName(IFSDirectory Directory, IFileSystem FileSystem, string DirOrFileName)
    {
      bool CaseSensitive=FileSystem.IsFSCaseSensitive;
      if(!CaseSensitive) DirOrFileName=DirOrFileName.ToUpper();
      foreach(IFileNameInfo info in FileSystem.EnumDirContents(Directory))
      {
        if(CaseSensitive)
        {
          if(info.FileName==DirOrFileName) return info;
        }
        else
          if(info.FileName.ToUpper()==DirOrFileName) return info;
      }//foreach
      return null;
    }//public static IFileNameInfo FindByName
    
    public delegate bool WalkFunction(IFileSystem FileSystem,IFSDirectory Directory, IFileNameInfo FileNameInfo,params object[] extra_args);

    /// <summary>
    /// Depth-first and pre-order: the walker sees each entry before its contents, and a false
    /// return ends the whole walk. Aliases are skipped unless ProcessAliases is set. Entries whose
    /// descriptor is the root directory are not descended into, so the root is not walked again.
    /// </summary>
    public static bool Walk(IFileSystem FileSystem, IFSDirectory StartDirectory, FSHelpers.WalkFunction Walker, bool ProcessAliases, params object[] ExtraParams)
    {
      foreach(IFileNameInfo info in FileSystem.EnumDirContents(StartDirectory))
        if(!info.IsAlias||ProcessAliases)
        {          
          if(!Walker(FileSystem,StartDirectory,info,ExtraParams)) return false;
          if(info.IsDirectory&&!FileSystem.IsRootDirDescriptor(info.Descriptor))
          {
            IFSDirectory ent=FileSystem.DirectoryForDescriptor(info.Descriptor);                                               
            if(!Walk(FileSystem,ent,Walker,ProcessAliases,ExtraParams)) return false;
          }//if
        }//if
      return true;
    }//public static bool Walk

    /// <summary>
    /// Recursive. The root yields ".", and every other object gets each parent path with "/name"
    /// appended, for example "./a/b". An object with several names yields several paths. Aliases
    /// are followed only when ProcessAliases is set.
    /// </summary>
    public static string[] PathForDescriptor(object Descriptor, IFileSystem FileSystem, bool ProcessAliases) 
    {
      IFSFile obj = FileSystem.FSObjectForDescriptor(Descriptor);
      if(obj==FileSystem.RootDirectory) return new string[]{"."};
      List<IFileNameInfo> names = new List<IFileNameInfo>(obj.EnumFileNames());
      List<string> paths = new List<string>();
      int i = 0;
            
      foreach(IFileNameInfo info in names)
      {
        if(!info.IsAlias || ProcessAliases)
        {
          object parent_dir_desc=info.ParentDirectoryDescriptor;
          string[] nested_paths=PathForDescriptor(parent_dir_desc,FileSystem,ProcessAliases);
          foreach(string p in nested_paths)
          {
            paths.Add(p+"/"+info.FileName);
          }//foreach
          i++;
        }//if
      }//foreach                              
      string[] final_paths=new string[paths.Count];
      i=0; for(;i<paths.Count;i++) final_paths[i]=paths[i];      
      return final_paths;
    } //public static string[] PathForDescriptor

    /// <summary>
    /// Copies the whole space in BlockSize chunks and shortens the last one. For example, 150000
    /// bytes with 65536 gives 65536, 65536 and 18928. FileMode.Create overwrites an existing
    /// destination.
    /// </summary>
    public static void CopySpace(ILinearSpace space, string DestName, uint BlockSize)
    {
      Segment buf = new Segment(BlockSize);
      byte[] bytes=new byte[buf.Size];
      using(FileStream fs = System.IO.File.Open(DestName, FileMode.Create))
      {
        ulong read_pos=0;
        ulong size=space.Size;
        while(size>0)
        {
          uint l=buf.Size;
          if(l>size) l=(uint)size;
          space.ReadData(read_pos,l,buf);
          buf.ReadData(0,l,bytes);
          fs.Write(bytes,0,(int)l);
          size-=l;
          read_pos+=l;
        }//while
      }//using
    }//public static void CopySpace

    /// <summary>
    /// Each data stream goes to its own file named DestPrefix followed by its index 0, 1, and so
    /// on, in 64 KiB chunks.
    /// </summary>
    public static void CopyFile(IFileSystem FileSystem, IFSFile FileObject, string DestPrefix)
    {
      uint i = 0;
      foreach(ILinearSpace space in FileObject.EnumDataStreams(FileSystem.Space))
      {
        CopySpace(space, DestPrefix+i, 65536);
        i++;
      }
    } //CopyFile

  }//public static class FSHelpers
}
