using System.Windows.Controls;

namespace SollaTia.Controls.ToggleSwitch
{
    /// <summary>
    /// An on/off switch, shown as a check box; bind IsChecked.
    /// </summary>
    public class ToggleSwitch : CheckBox
    {
    }
}
