/*
 * Delegate raised when the log collection changes; it passes only the sender.
 */
namespace SollaTia.ViewModel
{
    public delegate void LogsNotifyCollectionChangedEventHandler(object sender);
}
