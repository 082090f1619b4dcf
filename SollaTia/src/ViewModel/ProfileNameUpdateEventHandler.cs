/*
 * Delegate for handlers of a profile name update, with its event arguments.
 */
namespace SollaTia.ViewModel
{
    public delegate void ProfileNameUpdateEventHandler(object sender, ProfileNameUpdateEventArgs e);
}
