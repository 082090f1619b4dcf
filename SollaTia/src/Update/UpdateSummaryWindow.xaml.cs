/*
 * Shows an update summary bound to an UpdateViewModel and mirrors its layout for right-to-left UI
 * cultures. A normal close clears the view model's HTML and calls its close action; CloseEx skips
 * that call.
 */
using System.ComponentModel;
using System.Threading;
using System.Windows;
using SollaTia.Extensions;

namespace SollaTia.Update;

/// <summary>
/// Interaction logic for UpdateSummaryWindow.xaml
/// </summary>
public partial class UpdateSummaryWindow : Window
{
    private readonly UpdateViewModel _viewModel;
    /// <summary>
    /// Only CloseEx sets this to false.
    /// </summary>
    private bool _bNotifyClosed = true;

    public UpdateSummaryWindow(UpdateViewModel viewModel)
    {
        _viewModel = viewModel;
        InitializeComponent();
        DataContext = viewModel;
        // Owner is read at SourceInitialized rather than in the constructor, so an owner assigned
        // after construction still gives CenterOwner.
        SourceInitialized += (_, _) => WindowStartupLocation = Owner == null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner;
    }

    public override void OnApplyTemplate()
    {
        // Saves the previous direction. The title icon flips whenever it was RightToLeft, and the
        // images flip only when the direction changes; for example, LeftToRight under ar-SA flips
        // the images but not the icon.
        var flowDirection = FlowDirection;
        FlowDirection = Thread.CurrentThread.CurrentUICulture.Name is "fa-IR" or "ar-SA" or "ur-PK" ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;

        base.OnApplyTemplate();

        if (FlowDirection == FlowDirection.RightToLeft && flowDirection == FlowDirection.RightToLeft)
        {
            this.FlipWindowTitleIcon();
        }
        else if (FlowDirection == FlowDirection.LeftToRight && flowDirection == FlowDirection.RightToLeft)
        {
            this.FlipWindowTitleIcon();
        }

        if (FlowDirection == FlowDirection.RightToLeft && flowDirection != FlowDirection)
        {
            this.FlipWindowImages();
        }
        else if (FlowDirection == FlowDirection.LeftToRight && flowDirection != FlowDirection)
        {
            this.FlipWindowImages();
        }
    }

    private void Button_ClickCancel(object sender, RoutedEventArgs e)
    {
        Close();
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        _viewModel.UpdateViewUpdateHtml = string.Empty;
        base.OnClosing(e);

        if (_bNotifyClosed)
        {
            _viewModel.UpdateSummaryWindowCloseAction();
        }
    }

    public void CloseEx()
    {
        // Cleared before Close because OnClosing runs inside Close and checks this flag.
        _bNotifyClosed = false;
        Close();
    }
}
