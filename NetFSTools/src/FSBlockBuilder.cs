using System;
using System.Linq;

namespace NetFSTools {
public abstract class FSBlockBuilder : ReportableThreadJob {

  /// <summary>
  /// Bundles the four Start arguments into one value, so that they can travel to the worker thread
  /// as a single object.
  /// </summary>
  protected struct FSBlockBuilderParameters {
    public FileSystemBlock FSBlock;
    public FSScannerContext Context;
    public FSProvider Provider;
    public uint UserManuallySelectedClusterSize;
  }
      

  protected abstract void _BuilderThreadProc(FSBlockBuilderParameters Params);

  public FSBlockBuilder(uint TotalStages, int ReportingInterval) : base(TotalStages, ReportingInterval) { }
  
  /// <summary>
  /// Job procedure run by the worker thread; forwards the parameters to _BuilderThreadProc.
  /// Do not implement this method in child classes.
  /// </summary>
  protected override void JobProc(object Context) {
    // Unboxes the value that Start passed in. The cast throws if the job was started with anything
    // other than FSBlockBuilderParameters.
    FSBlockBuilderParameters Params = (FSBlockBuilderParameters)Context;
    _BuilderThreadProc(Params);
  }
      

  /// <summary>
  /// Starts analize process in dedicated thread.
  /// </summary>
  /// <param name="FSBlock">File system block to work with.</param>
  /// <param name="Context">Context, including detected providers, etc</param>
  /// <param name="Provider">The provider, that should build the FSBlock file system from</param>
  /// <param name="UserManuallySelectedClusterSize">Cluster size being manually set</param>
  public void Start(FileSystemBlock FSBlock, FSScannerContext Context, FSProvider Provider, UInt32 UserManuallySelectedClusterSize) {
    FSBlockBuilderParameters Params = new FSBlockBuilderParameters();

    Params.Context = Context;
    Params.FSBlock = FSBlock;
    Params.UserManuallySelectedClusterSize = UserManuallySelectedClusterSize;
    Params.Provider = Provider;

    // Params is boxed here and reaches JobProc as its Context argument.
    base.Start(Params);
  }
}

}
