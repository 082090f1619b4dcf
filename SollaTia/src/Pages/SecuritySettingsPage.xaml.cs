/*
 * Loads the page's XAML markup, then calls the FlipPageImages extension when the page flows right
 * to left.
 */
using System.Windows.Controls;
using SollaTia.Extensions;

namespace SollaTia.Pages
{
    /// <summary>
    /// Interaction logic for SecuritySettingsPage.xaml
    /// </summary>
    public partial class SecuritySettingsPage : Page
    {
        public SecuritySettingsPage()
        {
            InitializeComponent();
            // Checked after InitializeComponent so that any FlowDirection set in the XAML has
            // already been applied.
            if (this.FlowDirection == System.Windows.FlowDirection.RightToLeft)
            {
                this.FlipPageImages();
            }
        }
    }
}
