/*
 * Shows the connection log list: scrolling follows new entries, and the view model's updates run
 * only while the page is visible.
 */
using System.Windows;
using SollaTia.Extensions;
using SollaTia.ViewModel;

namespace SollaTia.Pages
{
    /// <summary>
    /// Interaction logic for ConnectionLogsPage.xaml
    /// </summary>
    public partial class ConnectionLogsPage
    {
        public ConnectionLogsPage()
        {
            InitializeComponent();

            if (FlowDirection == FlowDirection.RightToLeft)
            {
                this.FlipPageImages();
            }

            if (DataContext is LogsPageViewModel viewModel)
            {
                // DataContext is read right after InitializeComponent, so the subscription only
                // happens if the XAML sets a LogsPageViewModel.
                viewModel.OnLogsNotifyCollectionChanged += OnLogsCollectionChanged;
            }
        }

        private void OnLogsCollectionChanged(object? sender)
        {
            // Scrolls to the newest entry only when auto-scroll is on, the page is shown and the
            // list holds at least one item.
            if (AppSettings.Default.LogAutoScroll && IsVisible && ListBoxLogs.Items.Count > 0)
            {
                ListBoxLogs.Items.MoveCurrentToLast();
                ListBoxLogs.ScrollIntoView(ListBoxLogs.Items.CurrentItem);
            }
        }

        private void ConnectionLogsPage_OnIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (IsVisible)
            {
                // Log updates run only while the page is visible and stop as soon as it is hidden.
                if (DataContext is LogsPageViewModel viewModel)
                    viewModel.StartUpdate();
            }
            else
            {
                if (DataContext is LogsPageViewModel viewModel)
                    viewModel.StopUpdate();
            }
        }
    }
}
