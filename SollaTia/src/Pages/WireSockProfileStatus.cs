/*
 * Connection states a WireSock profile can report; None is zero.
 */
namespace SollaTia.Pages
{

    public enum WireSockProfileStatus
    {
        None = 0,

        Inactive = 1,

        Connected = 2,

        Disconnected = 3
    }
}
