using System;
using System.Windows;

namespace SollaTia.Update;

/// <summary>
/// Shows the installer download; closing it cancels the download.
/// </summary>
public partial class UpdateDownloadWindow : Window
{
    private readonly UpdateViewModel _viewModel;
    private bool _bNotifyClosed = true;

    public UpdateDownloadWindow(UpdateViewModel viewModel)
    {
        _viewModel = viewModel;
        InitializeComponent();
        DataContext = viewModel;
    }

    private void Button_ClickCancel(object sender, RoutedEventArgs e)
    {
        Close();
    }

    /// <summary>
    /// The update logic is told only of closes by the user, not of closes through CloseEx.
    /// </summary>
    protected override void OnClosed(EventArgs e)
    {
        base.OnClosed(e);

        if (_bNotifyClosed)
        {
            _viewModel.UpdateDownloadWindowCloseAction();
        }
    }

    public void CloseEx()
    {
        _bNotifyClosed = false;
        Close();
    }
}
