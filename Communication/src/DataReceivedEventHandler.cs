/*
 * Signature for internal handlers that receive a sender and DataReceivedEventArgs.
 */
namespace Communication
{
    internal delegate void DataReceivedEventHandler(object sender, DataReceivedEventArgs e);
}
