/*
 * Delegate for handlers told that an update download has completed.
 */
namespace SollaTia.Update
{
    public delegate void UpdateDownloadCompletedEventHandler(object sender, UpdateDownloadCompletedEventArgs e);
}
