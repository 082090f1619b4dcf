using System.Windows;
using System.Windows.Controls;
using SollaTia.Extensions;

namespace SollaTia.Pages
{
    /// <summary>
    /// Interaction logic for FeedbackPage.Success.xaml
    /// </summary>
    public partial class FeedbackPageSuccess : Page
    {
        public FeedbackPageSuccess()
        {
            InitializeComponent();
            // in Windows, the value corresponding to right-to-left languages is written as "RightToLeft".
            if (this.FlowDirection == FlowDirection.RightToLeft)
            {
                // The success screen mirrors its images the same way as the other feedback pages.
                this.FlipPageImages();
            }
        }

    }
}
