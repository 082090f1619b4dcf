/*
 * Options for profile wizard expansion, the profile view and edit modes (Vew is the viewing mode),
 * and connection statuses, each starting with None or Vew.
 */
namespace SollaTia.ViewModel
{
    public enum WireSockProfileEditWizardExpansion
    {
        None,
        SplitTunneling
    }

    public enum WireSockProfileViewMode
    {
        Vew,
        EditNew,
        EditNewText,
        EditText,
        EditProfile
    }

    public enum WireSockProfileStatus
    {
        None,
        Inactive,
        Connected,
        Disconnected,
    }
}
