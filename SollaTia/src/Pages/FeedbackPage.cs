using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using SollaTia.Extensions;
using SollaTia.ViewModel;

namespace SollaTia.Pages
{
    /// <summary>
    /// Interaction logic for FeedbackPage.xaml
    /// </summary>
    public partial class FeedbackPage : Page
    {
        public FeedbackPage()
        {
            InitializeComponent();

            // in Windows, the value corresponding to right-to-left languages is written as "RightToLeft".
            if (this.FlowDirection == FlowDirection.RightToLeft)
            {
                // Images are mirrored only when the page itself runs right-to-left.
                this.FlipPageImages();
            }
            var viewModel = this.DataContext as FeedbackManagerViewModel;
            if (viewModel != null)
            {
                // Child pages shown in this frame reach the view model through this property, so
                // it must be set before any navigation happens.
                viewModel.NavigationFrame = NavigateFeedbackFrame;
            }
            // The handler removes itself on first unload, so the view model is disposed at most
            // once per page instance.
            this.Unloaded += OnUnloaded;
        }

        private void Frame_LoadCompleted(object sender, NavigationEventArgs e)
        {
            // Set the data context of the page after it is fully loaded
            if (((Frame)sender).Content is FrameworkElement pageContent)
            {
                // Pages loaded into the frame do not inherit this page's data context, so each one
                // is given it here after it finishes loading.
                pageContent.DataContext = DataContext;
            }
        }

        private void OnUnloaded(object? sender, RoutedEventArgs e)
        {
            this.Unloaded -= OnUnloaded;
            if (this.DataContext is FeedbackManagerViewModel viewModel)
            {
                viewModel.Dispose();
            }
        }
    }
}
