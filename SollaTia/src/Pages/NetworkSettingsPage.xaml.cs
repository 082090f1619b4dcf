/*
 * Supports the network settings page with a converter between a timeout in seconds and a
 * five-entry combo box index, and with the page's code-behind. ExpandSection lets callers open one
 * named section while collapsing the other seven. The Expanded handler scrolls the nearest
 * enclosing ScrollViewer to the section that opened. Double-clicks on list boxes go to the view
 * model's MouseDoubleClickCommand, with the list box and the names taken from its Tag, so the page
 * keeps no list logic of its own.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using SollaTia.ViewModel;

namespace SollaTia.Pages
{
    /// <summary>
    /// Maps a timeout in seconds to a combo box index and back; both directions use UInt32 for the
    /// seconds, so the source must hold that type.
    /// </summary>
    [ValueConversionAttribute(typeof(UInt32), typeof(int))]

    public class AppConnectionTimeoutConverter : IValueConverter
    {
        /// <summary>
        /// Buckets seconds into an index by the first upper bound reached: 0 alone gives 0, 1 to 10
        /// gives 1, 11 to 30 gives 2, 31 to 60 gives 3, and anything above 60 gives 4. A stored 45
        /// therefore shows index 3, and writing that index back through ConvertBack stores 60, so
        /// values between presets snap upward once edited.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // A null source is treated as 0 seconds and selects index 0.
            UInt32 seconds = 0;
            if (value != null)
            {
                seconds = (UInt32)value;
            }

            switch (seconds)
            {
                case 0:
                    return 0;
                // Relational patterns are tried in order, so each case only catches values above
                // the previous bound; because 0 is matched first, <= 10 covers 1 to 10.
                case <= 10:
                    return 1;
                case <= 30:
                    return 2;
                case <= 60:
                    return 3;
                default:
                    return 4; // 120 (other values will default to two minutes as well) 
            }
        }

        /// <summary>
        /// Index to seconds: 0 to 0, 1 to 10, 2 to 30, 3 to 60, anything else to 120; the result is
        /// a boxed UInt32, the source's type.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // A null index reads as 0 and stores 0 seconds.
            int index = 0;
            if (value != null)
            {
                index = (int)value;
            }

            switch (index)
            {
                case 0:
                    return 0u;
                case 1:
                    return 10u;
                case 2:
                    return 30u;
                case 3:
                    return 60u;
                // Any index outside 0 to 3, such as 4 or a negative one like -1, stores 120.
                default:
                    return 120u;
            }
        }
    }

    /// <summary>
    /// Interaction logic for NetworkSettingsPage.xaml
    /// </summary>
    public partial class NetworkSettingsPage : Page
    {
        public NetworkSettingsPage()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Opens the expander for the given section and collapses the other seven, so exactly one
        /// section is open afterwards; a section value with no case returns without touching any
        /// expander.
        /// </summary>
        public void ExpandSection(NetworkSettingsSection section) {
            
            switch (section) {

                // Each case below repeats the same eight assignments, with true only on its own
                // expander; a new expander has to be added to every case, or it keeps whatever
                // state it already had.
                case NetworkSettingsSection.SectionDpi:

                    ExpanderDpi.IsExpanded = true;
                    ExpanderSplitTunneling.IsExpanded = false;
                    ExpanderVirtualAdapter.IsExpanded = false;
                    ExpanderKillSwitch.IsExpanded = false;
                    ExpanderTerminateTcp.IsExpanded = false;
                    ExpanderBypassLanTraffic.IsExpanded = false;
                    ExpanderAutomaticReconnect.IsExpanded = false;
                    ExpanderConnectionTimeout.IsExpanded = false;
                    break;

                case NetworkSettingsSection.SectionSplitTunneling:

                    ExpanderDpi.IsExpanded = false;
                    ExpanderSplitTunneling.IsExpanded = true;
                    ExpanderVirtualAdapter.IsExpanded = false;
                    ExpanderKillSwitch.IsExpanded = false;
                    ExpanderTerminateTcp.IsExpanded = false;
                    ExpanderBypassLanTraffic.IsExpanded = false;
                    ExpanderAutomaticReconnect.IsExpanded = false;
                    ExpanderConnectionTimeout.IsExpanded = false;
                    break;

                case NetworkSettingsSection.SectionVirtualAdapter:

                    ExpanderDpi.IsExpanded = false;
                    ExpanderSplitTunneling.IsExpanded = false;
                    ExpanderVirtualAdapter.IsExpanded = true;
                    ExpanderKillSwitch.IsExpanded = false;
                    ExpanderTerminateTcp.IsExpanded = false;
                    ExpanderBypassLanTraffic.IsExpanded = false;
                    ExpanderAutomaticReconnect.IsExpanded = false;
                    ExpanderConnectionTimeout.IsExpanded = false;
                    break;

                 case NetworkSettingsSection.SectionKillSwitch:

                    ExpanderDpi.IsExpanded = false;
                    ExpanderSplitTunneling.IsExpanded = false;
                    ExpanderVirtualAdapter.IsExpanded = false;
                    ExpanderKillSwitch.IsExpanded = true;
                    ExpanderTerminateTcp.IsExpanded = false;
                    ExpanderBypassLanTraffic.IsExpanded = false;
                    ExpanderAutomaticReconnect.IsExpanded = false;
                    ExpanderConnectionTimeout.IsExpanded = false;
                    break;

                case NetworkSettingsSection.SectionTerminateTcp:

                    ExpanderDpi.IsExpanded = false;
                    ExpanderSplitTunneling.IsExpanded = false;
                    ExpanderVirtualAdapter.IsExpanded = false;
                    ExpanderKillSwitch.IsExpanded = false;
                    ExpanderTerminateTcp.IsExpanded = true;
                    ExpanderBypassLanTraffic.IsExpanded = false;
                    ExpanderAutomaticReconnect.IsExpanded = false;
                    ExpanderConnectionTimeout.IsExpanded = false;
                    break;

                case NetworkSettingsSection.SectionBypassLanTraffic:

                    ExpanderDpi.IsExpanded = false;
                    ExpanderSplitTunneling.IsExpanded = false;
                    ExpanderVirtualAdapter.IsExpanded = false;
                    ExpanderKillSwitch.IsExpanded = false;
                    ExpanderTerminateTcp.IsExpanded = false;
                    ExpanderBypassLanTraffic.IsExpanded = true;
                    ExpanderAutomaticReconnect.IsExpanded = false;
                    ExpanderConnectionTimeout.IsExpanded = false;
                    break;

                case NetworkSettingsSection.SectionAutomaticReconnect:

                    ExpanderDpi.IsExpanded = false;
                    ExpanderSplitTunneling.IsExpanded = false;
                    ExpanderVirtualAdapter.IsExpanded = false;
                    ExpanderKillSwitch.IsExpanded = false;
                    ExpanderTerminateTcp.IsExpanded = false;
                    ExpanderBypassLanTraffic.IsExpanded = false;
                    ExpanderAutomaticReconnect.IsExpanded = true;
                    ExpanderConnectionTimeout.IsExpanded = false;
                    break;

                case NetworkSettingsSection.SectionAppConnectionTimeout:

                    ExpanderDpi.IsExpanded = false;
                    ExpanderSplitTunneling.IsExpanded = false;
                    ExpanderVirtualAdapter.IsExpanded = false;
                    ExpanderKillSwitch.IsExpanded = false;
                    ExpanderTerminateTcp.IsExpanded = false;
                    ExpanderBypassLanTraffic.IsExpanded = false;
                    ExpanderAutomaticReconnect.IsExpanded = false;
                    ExpanderConnectionTimeout.IsExpanded = true;
                    break;

                default: return;
            }

        }
        /// <summary>
        /// Scrolls the nearest enclosing ScrollViewer to the expander's position so the newly
        /// opened section is brought into view; with no ScrollViewer above it, nothing happens.
        /// </summary>
        private void Expander_Expanded(object sender, System.Windows.RoutedEventArgs e)
        {
            var scrollViewer = GetNearestScrollViewerParent(sender);

            if (scrollViewer == null)
            {
                return;
            }

            var expander = (Expander)sender;
            var parent = VisualTreeHelper.GetParent(expander) as UIElement;
            // The position is the expander's top-left corner in its direct visual parent's
            // coordinates, and its Y is used as the vertical offset; an expander 240 units below
            // its parent's top scrolls to offset 240.
            var itemPositionOnPage = expander.TranslatePoint(new Point(0, 0), parent);
            scrollViewer.ScrollToVerticalOffset(itemPositionOnPage.Y);
        }

        /// <summary>
        /// Hands a double-click to the view model's command with the parameters its buttons use:
        /// the list box, then its input and list property names, which its Tag holds as
        /// "Input,List".
        /// </summary>
        private void ListBox_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Leaves the event alone unless the sender is a ListBox whose Tag is a string and the
            // page's DataContext is a NetworkSettingsViewModel, so a list box with no Tag does
            // nothing.
            if (sender is not ListBox { Tag: string names } listBox || DataContext is not NetworkSettingsViewModel viewModel)
            {
                return;
            }

            // Builds the list box followed by the Tag's comma-separated parts: a Tag of
            // "Input,List" gives [listBox, "Input", "List"]. Split does not trim, so "Input, List"
            // would pass " List" with its leading space.
            var parameter = new object[] { listBox }.Concat(names.Split(',')).ToArray();
            // CanExecute is asked first so that the command's own condition can veto the
            // double-click.
            if (viewModel.MouseDoubleClickCommand.CanExecute(parameter))
            {
                viewModel.MouseDoubleClickCommand.Execute(parameter);
            }
        }

        /// <summary>
        /// Walks up the visual tree from the sender's parent and returns the first ScrollViewer
        /// found, or null if it reaches the root or the sender is not a DependencyObject.
        /// </summary>
        public ScrollViewer GetNearestScrollViewerParent(object sender)
        {
            if (sender is not DependencyObject dependencyObject) return null;
            // The search starts at the parent, so a ScrollViewer passed as the sender is not
            // returned as its own result.
            var parent = VisualTreeHelper.GetParent(dependencyObject);
            while (parent != null)
            {
                if (parent is ScrollViewer scrollViewer) return scrollViewer;
                parent = VisualTreeHelper.GetParent(parent);
            }

            return null;
        }
    }
}
