/*
 * Callback signatures for progress reports and connection events.
 */
namespace SollaTia.wiresock
{
    public delegate void ReportProgressHandler();
    public delegate void ConnectEventHandler(object state);

    public delegate void SollaTiaionEventHandler(object connection);
}
