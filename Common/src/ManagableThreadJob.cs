/*
 * Runs a subclass's JobProc on its own dedicated thread and lets other threads pause, resume, stop
 * and wait for it. Start hands a context object to the thread, which marks the job Running, raises
 * OnStart, runs JobProc, records how it ended and raises OnFinish before signalling completion.
 * Lifecycle callbacks raised on the job thread go through SyncronizedCall, which marshals them
 * onto a WinForms control's thread or a WPF dispatcher when one is set. Pausing and stopping are
 * cooperative: JobProc must bracket its work with EnterPausableSection and LeavePausableSection
 * and poll IsStopping. Pause and Stop work only for classes marked with the matching attribute.
 */
using System;
using System.Threading;
using System.Windows.Forms;
using System.Windows.Threading;
using System.Security.Permissions;

namespace Common
{
    public abstract class ManagableThreadJob {
        public enum JobCompleteonStatus {
            Incomplete,
            Normal,
            Stopped,
            UnhandledException
        }
        public delegate void OnFinishProc(ManagableThreadJob Job);
        public delegate void OnJobExceptionProc(ManagableThreadJob Job, Exception Exception);
        public delegate void OnStartProc(ManagableThreadJob Job);
        public delegate void OnPauseProc(ManagableThreadJob Job);
        public delegate void OnResumeProc(ManagableThreadJob Job);
        public delegate void OnStopQueryProc(ManagableThreadJob Job);
        public static event OnJobExceptionProc OnUnhandledException = null;
        public event OnFinishProc OnFinish = null;
        public event OnStartProc OnStart = null;
        public event OnJobExceptionProc OnJobException = null;
        public event OnPauseProc OnPause = null;
        public event OnResumeProc OnResume = null;
        public event OnStopQueryProc OnStopQuery = null;
        #region public interface
        /// <summary>
        /// Moves Ready to Running, between Running and Paused, then to Finished; protected so
        /// subclasses can read or set it.
        /// </summary>
        protected ManageableThreadJobState __State = ManageableThreadJobState.Ready;
        bool __SuppressJobException = false;
        private JobCompleteonStatus __CompleteonStatus = JobCompleteonStatus.Incomplete;
        private System.Windows.Forms.Control __SyncronizationControl = null;
        private System.Windows.Threading.Dispatcher __WPFSyncronizationDispatcher = null;
        /// <summary>
        /// Binary semaphore guarding the two synchronization targets, so they are swapped and read
        /// as a consistent pair.
        /// </summary>
        private Semaphore __SyncControlSemaphore = new Semaphore(1, 1);
        /// <summary>
        /// Each event starts with its virtual DoOn hook subscribed, so subclasses can override the
        /// hook instead of subscribing, and the direct invocations of OnPause, OnResume and
        /// OnStopQuery below have a subscriber.
        /// </summary>
        public ManagableThreadJob() {
            __TargetThread = new Thread(__ThreadProc);
            OnFinish = new OnFinishProc(DoOnFinish);
            OnStart = new OnStartProc(DoOnStart);
            OnJobException = new OnJobExceptionProc(DoOnJobException);
            OnPause = new OnPauseProc(DoOnPause);
            OnResume = new OnResumeProc(DoOnResume);
            OnStopQuery = new OnStopQueryProc(DoOnStopQuery);
        }
        public System.Windows.Forms.Control SyncronizationControl {
            get {
                return __SyncronizationControl;
            }
            // Setting a control clears the WPF dispatcher, so at most one target is active; the
            // Disposed subscription moves from the old control to the new one so a disposed
            // control removes itself.
            set {
                __SyncControlSemaphore.WaitOne();
                __WPFSyncronizationDispatcher = null;
                if (__SyncronizationControl != null)
                    __SyncronizationControl.Disposed -= new EventHandler(__SyncronizationControl_Disposed);
                __SyncronizationControl = value;
                if (__SyncronizationControl != null)
                    __SyncronizationControl.Disposed += new EventHandler(__SyncronizationControl_Disposed);
                __SyncControlSemaphore.Release();
            }
        }
        public Dispatcher WPFSyncronizationDispatcher {
            get {
                return __WPFSyncronizationDispatcher;
            }
            // Mirrors the control setter: setting a dispatcher drops any control and its Disposed
            // subscription.
            set {
                __SyncControlSemaphore.WaitOne();
                __WPFSyncronizationDispatcher = value;
                if (__SyncronizationControl != null) {
                    __SyncronizationControl.Disposed -= new EventHandler(__SyncronizationControl_Disposed);
                    __SyncronizationControl = null;
                }
                __SyncControlSemaphore.Release();
            }
        }
        public ManageableThreadJobState State {
            get {
                return __State;
            }
        }
        /// <summary>
        /// Dropping the reference makes later SyncronizedCall calls fall back to invoking the
        /// delegate directly on the calling thread.
        /// </summary>
        private void __SyncronizationControl_Disposed(object sender, EventArgs e) {
            __SyncControlSemaphore.WaitOne();
            __SyncronizationControl.Disposed -= new EventHandler(__SyncronizationControl_Disposed);
            __SyncronizationControl = null;
            __SyncControlSemaphore.Release();
        }
        protected virtual void DoOnFinish(ManagableThreadJob Job) { }
        protected virtual void DoOnStart(ManagableThreadJob Job) { }
        protected virtual void DoOnStopQuery(ManagableThreadJob Job) { }
        protected virtual void DoOnResume(ManagableThreadJob Job) { }
        protected virtual void DoOnPause(ManagableThreadJob Job) { }
        protected virtual void DoOnJobException(ManagableThreadJob Job, Exception Exception) { }
        public ThreadPriority Priority {
            get {
                return __TargetThread.Priority;
            }
            set {
                __TargetThread.Priority = value;
            }
        }
        /// <summary>
        /// Allowed only from Ready, so each job runs once. Waits up to 2000 ms for the thread to
        /// signal it has set Running; on timeout it returns anyway.
        /// </summary>
        protected void Start(object Context) {
            if (__State != ManageableThreadJobState.Ready)
                throw new InvalidOperationException("Invalid usage of " + this.GetType().Name + " Start called, but state is " + __State.ToString());
            __TargetThread.Name = this.GetType().Name;
            __TargetThread.Start(Context);
            startedEvent.WaitOne(2000, false);
        }
        /// <summary>
        /// Takes the single pause permit: if the job thread is inside a pausable section, the
        /// caller blocks until it leaves, and the job then blocks at its next EnterPausableSection
        /// until Resume. OnPause runs on the calling thread.
        /// </summary>
        public void Pause() {
            if (this.GetType().GetCustomAttributes( typeof(ManageableJobPausableAttribute), true).Length == 0)
                throw new InvalidOperationException("Job class " + this.GetType().Name + " is not pausable");
            if (__State != ManageableThreadJobState.Running) {
                throw new InvalidOperationException("Invalid usage of " + this.GetType().Name + " Pause called, but state is " + __State.ToString());
            }
            __PauseSemaphore.WaitOne();
            __State = ManageableThreadJobState.Paused;
            OnPause(this);
        }
        /// <summary>
        /// Releasing the permit lets a job blocked in EnterPausableSection continue.
        /// </summary>
        public void Resume() {
            if (__State != ManageableThreadJobState.Paused) {
                throw new InvalidOperationException("Invalid usage of " + this.GetType().Name + " Resume called, but state is " + __State.ToString());
            }
            __PauseSemaphore.Release();
            __State = ManageableThreadJobState.Running;
            OnResume(this);
        }
        /// <summary>
        /// A Finished job is ignored; Ready throws. The stop event is set before resuming, so a
        /// paused job waking in EnterPausableSection already sees IsStopping true. The Stopped
        /// status set here is kept by the thread's finally block.
        /// </summary>
        public virtual void Stop() {
            if (this.GetType().GetCustomAttributes( typeof(ManageableJobStopableAttribute), true).Length == 0)
                throw new InvalidOperationException("Job class " + this.GetType().Name + " is not stopable");

            if (__State == ManageableThreadJobState.Finished)
                return;
            if (__State != ManageableThreadJobState.Running && __State != ManageableThreadJobState.Paused)
                throw new InvalidOperationException("Invalid usage of " + this.GetType().Name + " Stop called, but state is " + __State.ToString());
            __StopEvent.Set();
            __CompleteonStatus = JobCompleteonStatus.Stopped;
            if (__State == ManageableThreadJobState.Paused)
                Resume();
            OnStopQuery(this);
            OnStop();
        }
        public bool IsStopable {
            get {
                return this.GetType().GetCustomAttributes(typeof(ManageableJobStopableAttribute), true).Length != 0;
            }
        }
        protected virtual void OnStop() { }

        /// <summary>
        /// Returns only after the job thread has run the OnFinish handlers and set the finish
        /// event.
        /// </summary>
        public void WaitCompletion() {
            __FinishEvent.WaitOne();
        }
        public bool WaitCompletion(int TimeoutMs, bool ExitContext) {
            return __FinishEvent.WaitOne(TimeoutMs, ExitContext);
        }
        /// <summary>
        /// Called by the job thread around each unit of work that may be paused; holds the pause
        /// permit until LeavePausableSection.
        /// </summary>
        public void EnterPausableSection() {
            __PauseSemaphore.WaitOne();
        }
        public void LeavePausableSection() {
            __PauseSemaphore.Release();
        }
        #endregion
        #region protected interface
        protected abstract void JobProc(object Context);
        /// <summary>
        /// Polls without blocking; the stop event is manual-reset, so this stays true once Stop has
        /// run.
        /// </summary>
        protected bool IsStopping {
            get {
                return __StopEvent.WaitOne(0, false);
            }
        }
        public bool SuppressJobException {
            get {
                return __SuppressJobException;
            }
            set {
                __SuppressJobException = value;
            }
        }
        /// <summary>
        /// Returns the delegate's result, or null when D is null or a failure was handed to a
        /// static handler.
        /// </summary>
        protected Object SyncronizedCall(Delegate D, params object[] args) {
            if (D == null)
                return null;
            // the semaphore guards reading the targets only: the UI thread may set them while a call waits for it
            __SyncControlSemaphore.WaitOne();
            System.Windows.Forms.Control syncronizationControl = __SyncronizationControl;
            Dispatcher wpfSyncronizationDispatcher = __WPFSyncronizationDispatcher;
            __SyncControlSemaphore.Release();
            try {
                if (syncronizationControl != null) {
                    // For a disposed or disposing control, the delegate runs directly on the
                    // calling thread.
                    if (!syncronizationControl.Disposing && !syncronizationControl.IsDisposed)
                        return syncronizationControl.Invoke(D, args);
                    else
                        return D.DynamicInvoke(args);
                }
                else if (wpfSyncronizationDispatcher != null) {
                    // This Dispatcher.Invoke overload takes the first argument separately and the
                    // rest as an array; for args {job, E}, obArg is job and newargs is {E}.
                    if (args.Length > 0) {
                        object[] newargs = new object[args.Length - 1];
                        object obArg = args[0];
                        Array.Copy(args, 1, newargs, 0, args.Length - 1);
                        return wpfSyncronizationDispatcher.Invoke(DispatcherPriority.Normal, D, obArg, newargs);
                    }
                    else
                        return wpfSyncronizationDispatcher.Invoke(DispatcherPriority.Normal, D);
                }
                else
                    return D.DynamicInvoke(args);
            }
            catch (Exception E) {
                // With no static handler subscribed, DoOnUnhandledException rethrows, so the
                // exception leaves SyncronizedCall.
                ManagableThreadJob.DoOnUnhandledException(this,E);
                return null;
            }
        }
        /// <summary>
        /// Writes the exception to the console, then raises the static event shared by all jobs, or
        /// rethrows when nobody subscribed.
        /// </summary>
        static public void DoOnUnhandledException(ManagableThreadJob Job, Exception e) {
            Console.WriteLine(e);
            if (OnUnhandledException != null)
                OnUnhandledException(Job, e);
            else
                throw e;
        }
        #endregion
        #region internal logic
        protected Thread __TargetThread = null;
        private EventWaitHandle __FinishEvent = new EventWaitHandle(false, EventResetMode.ManualReset);
        private EventWaitHandle __StopEvent = new EventWaitHandle(false, EventResetMode.ManualReset);
        private Semaphore __PauseSemaphore = new Semaphore(1, 1);
        protected AutoResetEvent startedEvent = new AutoResetEvent(false);
        /// <summary>
        /// State becomes Running before startedEvent is set, so Start normally returns with the job
        /// already Running.
        /// </summary>
        private void __ThreadProc(object Context) {
            System.Windows.Threading.Dispatcher.CurrentDispatcher.UnhandledException += new DispatcherUnhandledExceptionEventHandler(CurrentDispatcher_UnhandledException);
            __State = ManageableThreadJobState.Running;
            startedEvent.Set();
            SyncronizedCall(OnStart, this);
            // The job is counted only after the OnStart handlers have returned.
            IncrementThreadsCount();
            try {
                JobProc(Context);
            }
            catch (Exception E) {
                // The status is recorded before OnJobException runs, so its handlers can read it.
                __CompleteonStatus = JobCompleteonStatus.UnhandledException;
                SyncronizedCall(OnJobException,this,E);
                DoUnhandledException(E);
            }
            finally {
                // Keeps Stopped or UnhandledException; only a run nothing else marked becomes
                // Normal.
                if (__CompleteonStatus == JobCompleteonStatus.Incomplete)
                    __CompleteonStatus = JobCompleteonStatus.Normal;
                try {
                    // OnFinish runs before the finish event, so waiters wake after its handlers.
                    // State becomes Finished only afterwards, so a woken waiter may briefly still
                    // read Running.
                    SyncronizedCall(OnFinish, this);
                    __FinishEvent.Set();
                }
                catch (Exception E) {
                    DoUnhandledException(E);
                    __FinishEvent.Set();
                    DecrementThreadsCount();
                    throw E;
                }
                __State = ManageableThreadJobState.Finished;
                DecrementThreadsCount();
            }
        }

        /// <summary>
        /// Lock object and count shared by all job instances across the process.
        /// </summary>
        private static Object __ThreadsCountObj = new Object();
        private static int __ThreadsCount = 0;

        private static void DecrementThreadsCount() {
            lock (__ThreadsCountObj) {
                __ThreadsCount--;
            }
        }
        private static void IncrementThreadsCount() {
            lock (__ThreadsCountObj) {
                __ThreadsCount++;
            }
        }
        public static int ThreadsCount {
            get {
                return __ThreadsCount;
            }
        }
        private void CurrentDispatcher_UnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e) {
        }
        /// <summary>
        /// When SuppressJobException is true the exception ends here, after OnJobException has run;
        /// otherwise it goes to the static event or is rethrown on the job thread.
        /// </summary>
        private void DoUnhandledException(Exception E) {
            if (SuppressJobException)
                return;
            if (OnUnhandledException != null)
                OnUnhandledException(this, E);
            else
                throw E;
        }
        #endregion
        public JobCompleteonStatus CompleteonStatus {
            get {
                return __CompleteonStatus;
            }
        }
        /// <summary>
        /// Call before Start, since a thread's apartment can be set only before it starts.
        /// </summary>
        public void SetAppartmentState(ApartmentState state) {
            __TargetThread.SetApartmentState(state);
        }
    }
    /// <summary>
    /// Stop and IsStopable look this up by reflection with inheritance, so subclasses of a marked
    /// class are stoppable too.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = true)]
    public class ManageableJobStopableAttribute : Attribute {
        public ManageableJobStopableAttribute() { }
    }
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = true)]
    public class ManageableJobPausableAttribute : Attribute {
        public ManageableJobPausableAttribute() { }
    }
}
