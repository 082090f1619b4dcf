using System;
using System.Windows;

namespace SollaTia.Update;

/// <summary>
/// Shows that the update feed is being read, then that it failed or that no update exists.
/// </summary>
public partial class UpdateJsonProgressWindow : Window
{
    private readonly UpdateViewModel _viewModel;
    private bool _bNotifyClosed = true;

    public UpdateJsonProgressWindow(UpdateViewModel viewModel)
    {
        _viewModel = viewModel;
        InitializeComponent();
        DataContext = viewModel;
    }

    private void Button_ClickClose(object sender, RoutedEventArgs e)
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
            _viewModel.ProgressWindowCloseAction();
        }
    }

    public void CloseEx()
    {
        _bNotifyClosed = false;
        Close();
    }
}
