namespace SollaTia.Controls.SwitcherControl
{
    /// <summary>
    /// Off is the first member, so a default SwitcherState value is Off.
    /// </summary>
    public enum SwitcherState
    {
        Off,
        On
    }
}
