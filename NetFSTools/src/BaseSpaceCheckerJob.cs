/*
 * Abstract base for background jobs that check a cluster space and pass typed text messages to
 * listeners. OnEmit keeps its subscribers in a single delegate field. The constructor seeds that
 * field with the empty DoEmitCheckerMessage, so a delegate is present before anyone subscribes.
 * Emit hands the current delegate and its arguments to the inherited SyncronizedCall. The
 * parameterless Start forwards null to the inherited Start.
 */
using System;
using System.Collections.Generic;
using Common;

namespace NetFSTools
{
  public abstract class BaseSpaceCheckerJob: ReportableThreadJob
  {
    public delegate void EmitSpaceCheckerMessageProc(ESpaceCheckerMessageType MessageType,string Message);
    public enum ESpaceCheckerMessageType
    {
      fscmtNotify,
      fscmtError,
      fscmtWarning
    }//public enum ESpaceCheckerMessageType
    private Common.IClusterSpace __Space=null;
    private EmitSpaceCheckerMessageProc __EmitSpaceCheckerMessage;
    /// <summary>
    /// Both accessors use a compare-and-swap loop: read the field, build the combined or reduced
    /// delegate, then CompareExchange. If another thread changed the field in between, the
    /// comparison fails and the loop retries with the new value, so concurrent subscriptions are
    /// not lost.
    /// </summary>
    public event EmitSpaceCheckerMessageProc OnEmit
    {
      add
      {
        EmitSpaceCheckerMessageProc prev_value;
        do
        {
          prev_value=__EmitSpaceCheckerMessage;
          EmitSpaceCheckerMessageProc new_value=(EmitSpaceCheckerMessageProc)Delegate.Combine(prev_value,value);
          if(System.Threading.Interlocked.CompareExchange<EmitSpaceCheckerMessageProc>(ref __EmitSpaceCheckerMessage,new_value,prev_value)==prev_value) break;
        } while(true);
      }//add
      remove
      {
        EmitSpaceCheckerMessageProc prev_value;
        do
        {
          prev_value=__EmitSpaceCheckerMessage;
          EmitSpaceCheckerMessageProc new_value=(EmitSpaceCheckerMessageProc)Delegate.Remove(prev_value,value);
          if(System.Threading.Interlocked.CompareExchange<EmitSpaceCheckerMessageProc>(ref __EmitSpaceCheckerMessage,new_value,prev_value)==prev_value) break;
        } while(true);
      }//remove
    }//public event EmitSpaceCheckerMessageProc OnEmit
    protected Common.IClusterSpace Space
    {
      get
      {
        return __Space;
      }//get
    }//protected IClusterSpace Space    
    /// <summary>
    /// Has an empty body. It is the delegate the constructor installs as the first entry of the
    /// emit list.
    /// </summary>
    protected void DoEmitCheckerMessage(ESpaceCheckerMessageType MessageType,string Message)
    {
    }//protected void DoEmitCheckerMessage
    #region Ctor
    public BaseSpaceCheckerJob(IClusterSpace ASpace,uint TotalActions,int ReportPeriod)
      :base(TotalActions,ReportPeriod)
    {
      __EmitSpaceCheckerMessage=new EmitSpaceCheckerMessageProc(DoEmitCheckerMessage);
      __Space=ASpace;
    }//public BaseSpaceCheckerJob
    #endregion Ctor
    #region Protected methods
    protected void Emit(ESpaceCheckerMessageType MessageType,string Message)
    {
      // Passes the delegate read at call time, so subscribers added or removed afterwards do not
      // affect this call.
      SyncronizedCall(__EmitSpaceCheckerMessage,MessageType,Message);
    }//protected void Emit
    #endregion Protected methods
    #region Public methods
    public void Start()
    {
      Start(null);
    }//public void Start    
    #endregion Public methods
  }//public abstract class BaseSpaceCheckerJob: ReportableThreadJob
}
