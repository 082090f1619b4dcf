/*
 * Delegate for handlers told of a profile update, with sender and event details.
 */
namespace SollaTia.Events
{
    public delegate void ProfileUpdatedEventHandler(object sender, ProfileUpdatedEventArgs e);
}
