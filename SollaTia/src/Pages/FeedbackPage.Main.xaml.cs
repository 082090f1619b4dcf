using System.Windows;
using System.Windows.Controls;
using SollaTia.Extensions;
using SollaTia.ViewModel;

namespace SollaTia.Pages
{
    /// <summary>
    /// Interaction logic for FeedbackPage.Main.xaml
    /// </summary>
    public partial class FeedbackPageMain : Page
    {
        public FeedbackPageMain()
        {
            InitializeComponent();

            // in Windows, the value corresponding to right-to-left languages is written as "RightToLeft".
            if (this.FlowDirection == FlowDirection.RightToLeft)
            {
                // Same mirroring rule as the other feedback pages, applied only for right-to-left
                // layouts.
                this.FlipPageImages();
            }
        }
    }
}
