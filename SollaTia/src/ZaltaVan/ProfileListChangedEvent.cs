/*
 * Defines the parameterless callback raised when the profile list changes.
 */
namespace SollaTia.ZaltaVan
{
    public delegate void ProfileListChangedEvent();
}
