namespace Communication
{
    /// <summary>
    /// The CommandReceivedEventHandler.
    /// </summary>
    public delegate void CommandReceivedEventHandler(object sender, CommandReceivedEventArgs e);
}
