using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Navigation;
using WireSock.Core;
using WireSock.Core.Native;
using SollaTia.Controls.MsgBoxEx;
using SollaTia.ViewModel;
using static SollaTia.Logger.CommonLoggers;

namespace SollaTia.Pages
{
    /// <summary>
    /// The profile list with, beside it, the details of the selected profile, its editor or the
    /// import page. The list starts with a header (index 0) and ends with the import entry, as
    /// ProfilesPageViewModel counts them.
    /// </summary>
    public partial class ProfilesPage : Page
    {
        private readonly ProfilesPageViewModel _viewModel = new();
        private readonly ProfileDetailsView _profileDetailsView = new();
        private readonly ProfileDetailsPage _profileDetailsPage;
        private readonly ImportProfilePage _importProfilePage;

        // The open editor's view model and mode; null while no editor is shown.
        private WireSockProfileView? _wireSockProfileView;
        private WireSockProfile? _editedProfile;
        private EditMode _editMode;
        private bool _revertingSelection;

        public double ToolbarHeight => 32;

        public ProfilesPage()
        {
            InitializeComponent();

            _profileDetailsPage = new ProfileDetailsPage(this, _profileDetailsView);
            _importProfilePage = new ImportProfilePage(this);

            var importItem = new ListBoxItem { Content = Properties.Resources.xstrImportProfile };
            importItem.SetBinding(VisibilityProperty, new Binding(nameof(ProfilesPageViewModel.ImportProfileVisible)) { Converter = new BooleanToVisibilityConverter() });
            ListBoxProfiles.ItemsSource = new CompositeCollection
            {
                new ListBoxItem { Content = Properties.Resources.xstrProfiles, Height = ToolbarHeight, IsEnabled = false },
                new CollectionContainer { Collection = _viewModel.Profiles },
                importItem
            };

            DataContext = _viewModel;
            _viewModel.InitializeView();
            ShowSelection();
        }

        private static WireSockAppManager AppManager => WireSockAppManager.Current;

        private void ListBoxProfiles_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_viewModel.UpdateInProgress || _revertingSelection)
            {
                return;
            }

            // A list reload selects the edited profile again; its editor stays open.
            if (_wireSockProfileView != null && (ListBoxProfiles.SelectedItem as ProfileItem)?.Name == _viewModel.SelectedProfile)
            {
                return;
            }

            // Leaving an editor with unsaved changes asks first; a no puts the selection back.
            if (_wireSockProfileView is { ConfigUpdated: true } &&
                MessageBoxEx.Show(Properties.Resources.xstrQuestionDiscardAndClose1, ApplicationEx.ProductName, MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            {
                _revertingSelection = true;
                _viewModel.RevertProfileSelection();
                _revertingSelection = false;
                return;
            }

            // Set here rather than bound both ways: the header and the import entry are no profiles.
            _viewModel.SelectedItem = ListBoxProfiles.SelectedItem as ProfileItem;
            ShowSelection();
        }

        // The frame keeps no history, so no back navigation leads to a stale page.
        private void ProfileFrame_Navigated(object sender, NavigationEventArgs e)
        {
            while (ProfileFrame.CanGoBack)
            {
                ProfileFrame.RemoveBackEntry();
            }
        }

        /// <summary>
        /// Shows the details of the selected profile, read again from the service, or the import
        /// page; an open editor is closed.
        /// </summary>
        private void ShowSelection()
        {
            _wireSockProfileView = null;
            _editedProfile = null;

            if (_viewModel.IsProfileSelected && _viewModel.SelectedItem != null)
            {
                try
                {
                    _profileDetailsView.OnSelectionChanged(AppManager.ProfileManager.LoadProfile(_viewModel.SelectedProfile), _viewModel.SelectedItem.IsActive);
                    ProfileFrame.Navigate(_profileDetailsPage);
                }
                catch (Exception ex)
                {
                    // Neither the details of the profile selected before nor a closed editor stay shown.
                    ProfileFrame.Content = null;
                    AppLogger.Error($"[ShowSelection] {_viewModel.SelectedProfile}: {ex.Message}");
                    MessageBoxEx.Show(Properties.Resources.xstrFailedToLoadProfile + "\n" + ex.Message, ApplicationEx.ProductName, MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            else if (_viewModel.IsImportSelected || _viewModel.ProfilesCount == 0)
            {
                ProfileFrame.Navigate(_importProfilePage);
            }
        }

        /// <summary>
        /// Opens the editor for the selected profile, in the form or as text; its text is read
        /// again from the service.
        /// </summary>
        public void NavigateToEditPage(EditMode mode)
        {
            var name = _viewModel.SelectedProfile;
            WireSockProfile profile;
            string body;
            try
            {
                body = AppManager.ProfileManager.LoadProfileAsString(name);
                profile = AppManager.ProfileManager.LoadProfileFromString(name, body);
            }
            catch (Exception ex)
            {
                AppLogger.Error($"[NavigateToEditPage] {name}: {ex.Message}");
                MessageBoxEx.Show(Properties.Resources.xstrFailedToLoadProfile + "\n" + ex.Message, ApplicationEx.ProductName, MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            var view = new WireSockProfileView { ProfileBody = body };
            view.LoadFromWireSockProfile(ref profile);
            _wireSockProfileView = view;
            _editedProfile = profile;
            _editMode = mode;

            var editPage = new EditProfilePage(this, ref view);
            editPage.SetEditMode(mode);
            ProfileFrame.Navigate(editPage);
        }

        public void OnReloadConfigFromFile()
        {
            NavigateToEditPage(_editMode);
        }

        /// <summary>
        /// Saves the edited profile through the service: the form's fields, or the text.
        /// </summary>
        public void OnSaveProfile()
        {
            var view = _wireSockProfileView;
            var profile = _editedProfile;
            if (view == null || profile == null)
            {
                return;
            }

            // The text is saved as typed, comments and every peer kept.
            var textMode = view.ViewMode is WireSockProfileViewMode.EditText or WireSockProfileViewMode.EditNewText;
            if (!textMode && !view.SaveToWireSockProfile(ref profile))
            {
                return;
            }

            try
            {
                if (textMode)
                {
                    AppManager.RpcAppClient.SetProfile(view.ProfileName, view.ProfileBody);
                }
                else
                {
                    AppManager.ProfileManager.SaveProfile(profile);
                }
            }
            catch (Exception ex)
            {
                AppLogger.Error($"[OnSaveProfile] {view.ProfileName}: {ex.Message}");
                MessageBoxEx.Show(Properties.Resources.xstrErrorSave + "\n" + ex.Message, ApplicationEx.ProductName, MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // The editor is closed first, so the list reload that follows asks nothing.
            ShowSelection();
            AppManager.ReloadProfiles();
            AppManager.OnProfileUpdated(view.ProfileName);
        }

        public void OnDiscardAndCloseEditPage()
        {
            if (_wireSockProfileView is { ConfigUpdated: true } &&
                MessageBoxEx.Show(Properties.Resources.xstrQuestionDiscardAndClose, ApplicationEx.ProductName, MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            {
                return;
            }

            ShowSelection();
        }

        /// <summary>
        /// Removes the selected profile, asking first when AppSettings.ConfirmProfileRemoval is on.
        /// </summary>
        public void Button_ClickDeleteProfile(object sender, RoutedEventArgs e)
        {
            var name = _viewModel.SelectedProfile;
            if (string.IsNullOrEmpty(name) ||
                AppSettings.Default.ConfirmProfileRemoval &&
                MessageBoxEx.Show(Properties.Resources.xstrConfirmProfileRemove, ApplicationEx.ProductName, MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            {
                return;
            }

            try
            {
                AppManager.ProfileManager.RemoveProfile(name);
            }
            catch (Exception ex)
            {
                AppLogger.Error($"[DeleteProfile] {name}: {ex.Message}");
                MessageBoxEx.Show(name + "\n" + ex.Message, ApplicationEx.ProductName, MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            AppManager.ReloadProfiles();
        }

        /// <summary>
        /// Renames the selected profile to a name no other profile has; the active profile stays
        /// active under its new name.
        /// </summary>
        public void Button_ClickRenameProfile(object sender, RoutedEventArgs e)
        {
            var name = _viewModel.SelectedProfile;
            if (string.IsNullOrEmpty(name))
            {
                return;
            }

            var dialog = new ProfileRenameDialog(name) { Owner = Window.GetWindow(this) };
            if (dialog.ShowDialog() != true)
            {
                return;
            }

            var newName = dialog.NewProfileName?.Trim();
            if (string.IsNullOrEmpty(newName) || newName == name)
            {
                return;
            }

            if (!newName.Equals(name, StringComparison.OrdinalIgnoreCase) && AppManager.ProfileManager.ProfileExists(newName))
            {
                MessageBoxEx.Show(string.Format(Properties.Resources.xstrProfileExistFormat, newName), ApplicationEx.ProductName, MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            try
            {
                AppManager.ProfileManager.RenameProfile(name, newName);
            }
            catch (Exception ex)
            {
                AppLogger.Error($"[RenameProfile] {name}: {ex.Message}");
                MessageBoxEx.Show(Properties.Resources.xstrCanNotRename + "\n" + ex.Message, ApplicationEx.ProductName, MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            if (AppManager.ActiveProfile == name)
            {
                AppManager.ActiveProfile = newName;
            }
            AppManager.ReloadProfiles();
            _viewModel.SelectedProfile = newName;
        }
    }
}
