namespace Common
{
    public enum ManageableThreadJobState {
        Ready,
        Running,
        Paused,
        Finished,
        /// <summary>
        /// ManagableThreadJob never assigns this itself. A stopped job ends Finished, with
        /// CompleteonStatus Stopped.
        /// </summary>
        Stopped
    }
}
