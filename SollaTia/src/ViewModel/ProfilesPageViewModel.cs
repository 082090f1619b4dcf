/*
 * Drives the profile list page: a collection of ProfileItem rows, the current selection and the
 * active profile. InitializeView subscribes to the app manager's active-profile and profile-list
 * events and to settings updates, then fills the list and selects the active profile. List-box
 * indexes are offset from Profiles: profiles sit at 1..ProfilesCount, ProfilesCount + 1 is the
 * import entry, and index 0 is not a profile. Selection is kept both by name (SelectedItem,
 * SelectedProfile) and by index (SelectedIndex, with LastSelectedIndex for reverting).
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using WireSock.Core;
using SollaTia.Common;
using SollaTia.Events;

namespace SollaTia.ViewModel
{
    /// <summary>
    /// One list row; IsActive raises its notification only when the value really changes.
    /// </summary>
    public class ProfileItem : MyNotifyPropertyChanged
    {
        public string? Name { get; set; } = null;
        public bool IsActive { 
            get => _isActive;
            set 
            {
                if (value == _isActive)
                    return;

                _isActive = value;
                NotifyPropertyChanged();
            }
        }
        public bool CanRemove
        {
            get
            {
                // Uses the same rule as CanRemove: an inactive row is always editable, the active
                // row only while the connection state is Null, Disconnected or Error.
                if (!IsActive)
                {
                    return true;
                }

                var state = WireSockAppManager.Current.ConnectionState;
                return (state == SollaTiaionState.Null ||
                        state == SollaTiaionState.Disconnected ||
                        state == SollaTiaionState.Error);
            }
        }

        public bool CanEdit
        {
            get
            {
                if (!IsActive)
                {
                    return true;
                }

                var state = WireSockAppManager.Current.ConnectionState;
                return (state == SollaTiaionState.Null ||
                        state == SollaTiaionState.Disconnected ||
                        state == SollaTiaionState.Error);
            }
        }

        public bool CanDuplicate => true;
        private bool _isActive;
    }

    public class ProfilesPageViewModel : MyNotifyPropertyChanged
    {
        /// <summary>
        /// -1 means nothing has been selected yet; OnActiveProfileChanged relies on it to select
        /// the new active profile on a fresh start.
        /// </summary>
        private int _listBoxSelectedIndex = -1;

        private ProfileItem? _selectedItem = null;
        private ICommand? _commandImportProfile;

        public ObservableCollection<ProfileItem> Profiles { get; set; } = [];

        public int LastSelectedIndex { get; set; } = -1;

        public void InitializeView()
        {
            var app = WireSockAppManager.Current;

            // Subscribed before the first fill so later list or active-profile changes are picked
            // up.
            app.ActiveProfileChanged += OnActiveProfileChanged;
            app.ProfileManager.ProfileListChangedEvent += OnProfileListChangedEvent;

            // Fills Profiles before ActiveProfile is assigned, and the ActiveProfile setter then
            // corrects every row's IsActive flag.
            OnProfileListChangedEvent();

            ActiveProfile = app.ActiveProfile ?? string.Empty;

            if (!string.IsNullOrEmpty(ActiveProfile))
            {
                SelectedProfile = ActiveProfile;
            }

            AppSettings.Default.SettingsUpdated += OnSettingsUpdated;
        }

        public bool UpdateInProgress { get; set; }

        public bool ImportProfileEnabled =>
            !AppSettings.Default.DisableProfileImport &&
            !WireSockAppManager.Current.ServiceAcl.ProhibitProfileImport;

        public bool ImportProfileVisible =>
            !AppSettings.Default.DisableProfileImport &&
            !WireSockAppManager.Current.ServiceAcl.ProhibitProfileImport;

        public bool EditProfileVisible => !AppSettings.Default.DisableProfileEdit && !WireSockAppManager.Current.ServiceAcl.ProhibitProfileSaving;

        public bool DuplicateProfileVisible => !AppSettings.Default.DisableProfileDuplicate &&
                                               !WireSockAppManager.Current.ServiceAcl.ProhibitProfileDuplication;

        public bool ExportProfileVisible => !AppSettings.Default.DisableProfileExport &&
                                            !WireSockAppManager.Current.ServiceAcl.ProhibitProfileExport;

        public bool ExportAllProfilesVisible => !AppSettings.Default.DisableProfileExportAll && 
                                                !WireSockAppManager.Current.ServiceAcl.ProhibitProfileExport;

        public int ProfilesCount => Profiles.Count;
        /// <summary>
        /// Compared by name, so assigning another item with the same Name is ignored; only
        /// SelectedProfile is raised here because the SelectedProfile setter raises SelectedItem
        /// itself.
        /// </summary>
        public ProfileItem? SelectedItem
        {
            get => _selectedItem;
            set
            {
                if (_selectedItem?.Name != value?.Name)
                {
                    _selectedItem = value;
                    NotifyPropertyChanged(nameof(SelectedProfile));
                }
            }
        }
        public string SelectedProfile
        {
            get => SelectedItem?.Name ?? string.Empty;
            set
            {
                // An unknown name yields null and clears the selection.
                SelectedItem = Profiles.FirstOrDefault(x => x.Name == value);
                NotifyPropertyChanged(nameof(SelectedItem));
            }
        }

        /// <summary>
        /// True only for list-box indexes that map to a profile, 1 through ProfilesCount.
        /// </summary>
        public bool IsProfileSelected => SelectedIndex > 0 && SelectedIndex <= ProfilesCount;

        public bool IsImportSelected => SelectedIndex == ProfilesCount + 1;

        public void SelectImportProfile()
        {
            // The import entry sits one past the last profile index.
            SelectedIndex = ProfilesCount + 1;
        }

        public void SelectActiveProfile()
        {
            // Does nothing when the list is empty.
            if (Profiles.Count > 0)
            {
                SelectedProfile = ActiveProfile;
            }
        }

        public int SelectedIndex
        {
            get => _listBoxSelectedIndex;
            set
            {
                // An equal value returns early, so LastSelectedIndex keeps the step before and
                // RevertProfileSelection can go back to it.
                if (value == _listBoxSelectedIndex)
                    return;

                LastSelectedIndex = _listBoxSelectedIndex;
                _listBoxSelectedIndex = value;
                NotifyPropertyChanged();
            }
        }

        private string _activeProfileName = string.Empty;

        public string ActiveProfile
        {
            get => _activeProfileName;
            set
            {
                // Every row is re-flagged: with rows A, B, C and value "B", only B ends with
                // IsActive true. There is no change check, so each set raises Profiles.
                _activeProfileName = value;

                foreach (var profile in Profiles)
                {
                    profile.IsActive = profile.Name == value;
                }

                // update view
                NotifyPropertyChanged(nameof(Profiles));
            }
        }

        public void RevertProfileSelection()
        {
            SelectedIndex = LastSelectedIndex;
        }

        /// <summary>
        /// Stricter than ProfileItem: only a selected, non-active item qualifies, whatever the
        /// connection state; no selection gives false.
        /// </summary>
        public bool CanRemove => SelectedItem is { IsActive: false };

        public bool CanEdit => SelectedItem is { IsActive: false };

        public bool CanDuplicate => false;

        /// <summary>
        /// fired when a profile gets added, removed or the list is updated
        /// </summary>
        protected void OnProfileListChangedEvent()
        {
            // Captured before the list is rebuilt so the old selection can be restored afterwards.
            var activeProfile = ActiveProfile;
            var currentSelectedProfile = SelectedProfile;
            var currentSelectedIndex = SelectedIndex;

            // A plain flag with no notification, true only while the rows are being refilled.
            UpdateInProgress = true;

            Profiles.Clear();
            // A null list counts as empty, which leads to selecting the import entry below.
            var profileList = WireSockAppManager.Current.ProfileManager.Profiles ?? [];

            foreach (var profile in profileList)
            {
                Profiles.Add(new ProfileItem
                {
                    Name = profile,
                    IsActive = profile == activeProfile
                });
            }

            NotifyPropertyChanged(nameof(Profiles));

            UpdateInProgress = false;

            if (ProfilesCount == 0)
            {
                SelectImportProfile();
                return;
            }

            // Try to preserve the currently selected profile
            var currentProfile = Profiles.FirstOrDefault(x => x.Name == currentSelectedProfile);
            // The field is set directly, so SelectedProfile is not raised and SelectedIndex is
            // left as it was.
            if (currentProfile != null)
            {
                // Profile still exists, keep it selected regardless of index position
                _selectedItem = currentProfile;
                NotifyPropertyChanged(nameof(SelectedItem));
            }
            else if (currentSelectedIndex >= 0)
            {
                // Profile was deleted, select the profile at the same index or the last one
                if (currentSelectedIndex > ProfilesCount)
                {
                    // Example: three profiles with index 3 selected and that profile removed gives
                    // ProfilesCount 2, so the index is clamped to 2 and profileList[1] is chosen.
                    currentSelectedIndex = ProfilesCount;
                }
                // Index 0 is not a profile, so it becomes 1, the first profile.
                if (currentSelectedIndex == 0)
                {
                    currentSelectedIndex = 1;
                }
                // profileList and Profiles share their order, so list-box index i maps to
                // profileList[i - 1].
                SelectedProfile = profileList[currentSelectedIndex - 1];
            }
        }

        /// <summary>
        /// handles currently active profile changed event
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        protected void OnActiveProfileChanged(object? sender, ActiveProfileEventArgs e)
        {
            ActiveProfile = e.Name;

            // select current active profile if no current selection
            // i.e. fresh start
            if (SelectedIndex == -1)
            {
                // Only the initial -1 state triggers automatic selection; later active-profile
                // changes keep the user's selection.
                SelectedProfile = e.Name;
            }
        }

        /// <summary>
        /// Created on first access and reused; it can always execute.
        /// </summary>
        public ICommand ClickImportProfile => _commandImportProfile
                                              ?? (_commandImportProfile = new CommandHandler(CommandImportProfile,
                                                  delegate { return true; }));

        public void CommandImportProfile()
        {
        }

        protected void OnSettingsUpdated(object? sender, SettingsUpdateEventArgs e)
        {
            // Only a culture change re-raises every property; other setting names are ignored
            // here.
            if (e.Name == "Culture")
            {
                NotifyPropertyChanged(null);
            }
        }
    }
}
