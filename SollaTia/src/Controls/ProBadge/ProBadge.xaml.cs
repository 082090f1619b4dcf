using System.Windows.Controls;

namespace SollaTia.Controls.ProBadge
{
    /// <summary>
    /// Interaction logic for ProBadge.xaml
    /// </summary>
    public partial class ProBadge : UserControl
    {
        public ProBadge()
        {
            // Loads the XAML markup that defines the badge's content.
            InitializeComponent();
        }
    }
}
