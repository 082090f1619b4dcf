/*
 * Backs a WPF licensing view. It reads license stores from the application's shared license
 * manager, flattens them into LicenseListItem rows, and exposes commands to add, remove, copy,
 * reload and activate licenses. Each command that changes licenses calls the manager first and
 * shows any error in a status string. It then rebuilds the rows through ReloadList and raises
 * change notifications, so bindings re-read the list and the active-license texts. Row actions
 * read the row at SelectedLicenseIndex, while one boolean flag drives two grid row heights that
 * show or hide the add-license panel.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using Grpc.Core;
using WireSock.Core.Native;
using SollaTia.Common;
using SollaTia.Controls.MsgBoxEx;
using SollaTia.Events;
using SollaTia.Licensing;
using SollaTia.Logger;
using SollaTia.Properties;

namespace SollaTia.ViewModel
{
    public class LicensingViewModel : MyNotifyPropertyChanged
    {
        /// <summary>
        /// Taken from WireSockAppManager.Current once, at construction. Every read and command goes
        /// through this reference, and the null-conditional calls skip the manager's work when it
        /// is null.
        /// </summary>
        private readonly LicenseManager _licenseManager;
        /// <summary>
        /// ReloadList replaces this collection as a whole rather than editing it in place, so
        /// bindings see new rows only once LicenseList is notified.
        /// </summary>
        public ObservableCollection<LicenseListItem> LicenseList { get; set; } = [];
        private string _encodedLicenceToAdd = string.Empty;
        /// <summary>
        /// -1 means no row is selected. Setting it raises no notification, so SelectedLicenseItem
        /// and the CanExecute lambdas read it fresh each time they are evaluated.
        /// </summary>
        public int SelectedLicenseIndex { get; set; } = -1;
        private string _statusMessageAddLicense = string.Empty;
        private string _statusMessage = string.Empty;

        public LicensingViewModel()
        {
            // The manager must be assigned before ReloadList runs, because ReloadList reads its
            // stores. The subscription made here is undone in the finalizer.
            _licenseManager = WireSockAppManager.Current.LicenseManager;
            AppSettings.Default.SettingsUpdated += OnSettingsUpdated;
            ReloadList();
        }

        ~LicensingViewModel()
        {
            AppSettings.Default.SettingsUpdated -= OnSettingsUpdated;
        }

        /// <summary>
        /// Falls back to the fixed text when either the manager or its ActiveLicenseId is null.
        /// </summary>
        public string ActiveLicense => _licenseManager?.ActiveLicenseId ?? "No active license";

        /// <summary>
        /// Always adds the parentheses; a null manager or null string concatenates as empty, giving
        /// "()".
        /// </summary>
        public string ActiveLicenseString => "(" + _licenseManager?.ActiveLicenseString + ")";

        /// <summary>
        /// Builds a fresh collection. A store without overlays gives one row. A store with overlays
        /// gives an effective row, then a base row, then one row per overlay, in that order. Stores
        /// without a base license are skipped. With a null manager or null store list, the current
        /// rows stay as they are.
        /// </summary>
        private void ReloadList()
        {
            var items = new ObservableCollection<LicenseListItem>();
            var stores = _licenseManager?.Stores;
            if (_licenseManager is null)
                return;

            if (stores is null)
                return;

            foreach (var store in stores)
            {
                var baseLicense = store.Base;
                var effective = store.Effective;
                if (baseLicense is null)
                    continue;

                // Seats text: a Device-metric base with 5 seats shows "5"; any other metric shows
                // the count, a middle dot and the metric name.
                if (store.Overlays.Count == 0)
                {
                    // Simple single license
                    items.Add(new LicenseListItem
                    {
                        Owner = baseLicense.Owner,
                        Type = baseLicense.Kind.ToString(),
                        LicenseId = baseLicense.LicenseId,
                        Seats = baseLicense.Metric == SeatMetric.Device ? $"{baseLicense.Seats}" : $"{baseLicense.Seats}·{baseLicense.Metric}",
                        ValidUntil = baseLicense.ContractUntilRaw,
                        Key = baseLicense.Key,
                        IsExpired = baseLicense.IsExpired,
                        IsEffective = true
                    });
                }
                else
                {
                    // A store that has overlays but no computed effective license adds no rows at
                    // all, not even its base or overlays. Otherwise the effective row counts as
                    // expired when the effective license is expired or does not allow the
                    // application's build date. Its Key is left empty.
                    if (effective is null)
                    {
                        continue;
                    }

                    // Effective line (computed from store)
                    items.Add(new LicenseListItem
                    {
                        Owner = baseLicense.Owner,
                        Type = baseLicense.Kind.ToString(),
                        LicenseId = baseLicense.LicenseId,
                        Seats = baseLicense.Metric == SeatMetric.Device ? $"{effective.EffectiveSeats}" : $"{effective.EffectiveSeats}·{baseLicense.Metric}",
                        ValidUntil = $"{effective.EffectiveContractUntil}",
                        Key = string.Empty,
                        IsExpired = effective is { IsExpired: true } || !effective.IsBuildAllowed(_licenseManager.AppBuildDate),
                        IsEffective = true
                    });

                    // Base line
                    items.Add(new LicenseListItem
                    {
                        Owner = baseLicense.Owner,
                        Type = "Base",
                        LicenseId = baseLicense.LicenseId,
                        Seats = $"{baseLicense.Seats ?? 0}",
                        ValidUntil = $"{baseLicense.ContractUntil}",
                        Key = baseLicense.Key,
                        IsExpired = baseLicense.IsExpired,
                        IsEffective = false
                    });

                    // Overlay lines
                    foreach (var overlay in store.Overlays)
                    {
                        // Overlay rows show SeatsDelta, or 0 when it is null, rather than a total.
                        // They are never effective, so SetActiveLicenseCommand stays disabled on
                        // them.
                        items.Add(new LicenseListItem
                        {
                            Owner = overlay.Owner,
                            Type = overlay.Kind.ToString(),
                            LicenseId = overlay.LicenseId,
                            Seats = $"{overlay.SeatsDelta ?? 0}",
                            ValidUntil = $"{overlay.ContractUntil}",
                            Key = overlay.Key,
                            IsExpired = overlay.IsExpired,
                            IsEffective = false
                        });
                    }
                }
            }

            // Assigning only after the loop means the view never sees a half-built list.
            LicenseList = items;
            NotifyPropertyChanged(nameof(LicenseList));
        }

        public string EncodedLicenceToAdd
        {
            get => _encodedLicenceToAdd;
            set
            {
                _encodedLicenceToAdd = value;
                NotifyPropertyChanged(nameof(EncodedLicenceToAdd));
            }
        }

        /// <summary>
        /// Bounds-checked on both sides, so it returns null for -1 or for an index past the end
        /// after the list shrank.
        /// </summary>
        public LicenseListItem? SelectedLicenseItem => SelectedLicenseIndex >= 0 && SelectedLicenseIndex < LicenseList.Count ? LicenseList[SelectedLicenseIndex] : null;

        public string StatusMessageAddLicense
        {
            get => _statusMessageAddLicense;
            set
            {
                _statusMessageAddLicense = value;
                NotifyPropertyChanged(nameof(StatusMessageAddLicense));
            }
        }

        public string StatusMessage
        {
            get => _statusMessage;
            set
            {
                _statusMessage = value;
                NotifyPropertyChanged(nameof(StatusMessage));
            }
        }

        private bool _addLicenseVisible;
        private GridLength _addLicenseVisibility;
        private readonly GridLength _gridHideRow = new(0, GridUnitType.Pixel);
        private readonly GridLength _gridShowRow = new(1, GridUnitType.Star);
        private readonly GridLength _gridShowRow2 = new(1, GridUnitType.Auto);

        /// <summary>
        /// Both heights depend only on the flag. When shown, the first row takes star sizing (1*)
        /// and the second sizes to its content; when hidden, both are 0 pixels.
        /// </summary>
        public GridLength AddLicenseVisibility { get => _addLicenseVisible ? _gridShowRow : _gridHideRow; set => _addLicenseVisibility = value; }
        public GridLength AddLicenseVisibility2 { get => _addLicenseVisible ? _gridShowRow2 : _gridHideRow; set => _addLicenseVisibility = value; }
        public bool AddLicenceVisible
        {
            get => _addLicenseVisible;
            set
            {
                // The early return keeps a repeated assignment from clearing the add-panel status
                // and re-raising the height notifications. Any real change, opening or closing,
                // clears StatusMessageAddLicense.
                if (_addLicenseVisible == value)
                    return;
                _addLicenseVisible = value;
                StatusMessageAddLicense = string.Empty;
                NotifyPropertyChanged(nameof(AddLicenseVisibility));
                NotifyPropertyChanged(nameof(AddLicenseVisibility2));
            }
        }

        #region Commands
        private ICommand? _clickShowAddLicense;

        /// <summary>
        /// Each command is created on first access and cached in its backing field, so bindings
        /// keep getting the same instance.
        /// </summary>
        public ICommand ShowAddLicenseCommand => _clickShowAddLicense ??= new CommandHandler(() => ShowAddLicenseAction(), () => true);
        public void ShowAddLicenseAction()
        {
            EncodedLicenceToAdd = string.Empty;
            StatusMessageAddLicense = string.Empty;
            AddLicenceVisible = true;
        }

        private ICommand? _clickAddLicense;
        /// <summary>
        /// CanExecute follows the input text, so adding is disabled while the pasted key is empty.
        /// </summary>
        public ICommand AddLicenseCommand => _clickAddLicense ??= new CommandHandler(() => AddLicenseAction(), () => !string.IsNullOrEmpty(EncodedLicenceToAdd));
        public void AddLicenseAction()
        {
            var licenseKey = EncodedLicenceToAdd;
            try
            {
                // Only leading and trailing spaces, carriage returns and line feeds are removed;
                // line breaks inside the key are passed on unchanged.
                _licenseManager?.AddLicense(licenseKey.Trim([' ', '\r', '\n']));
                EncodedLicenceToAdd = string.Empty;
                StatusMessageAddLicense = Resources.xstrLicenseAddedSuccessfully;
            }
            catch (LicenseValidationException e)
            {
                // Validation and RPC failures return early, keeping the typed key and the current
                // rows. Any other exception is reported but falls through to the reload below.
                StatusMessageAddLicense = e.Message ?? "";
                return;
            }
            catch (RpcException e)
            {
                StatusMessageAddLicense = string.Format(Resources.xstrFailedToUploadLicense, e.Message);
                return;
            }
            catch (Exception e)
            {
                StatusMessageAddLicense = string.Format(Resources.xstrFailedToAddLicense, e.Message);
            }
            // The reload and the notifications refresh the rows and both active-license texts from
            // the manager's state after the add.
            ReloadList();
            NotifyPropertyChanged(nameof(LicenseList));
            NotifyPropertyChanged(nameof(ActiveLicense));
            NotifyPropertyChanged(nameof(ActiveLicenseString));
        }

        private ICommand? _clickRemoveLicense;
        public ICommand RemoveLicenseCommand => _clickRemoveLicense ??= new CommandHandler(() => RemoveLicenseAction(), () => SelectedLicenseIndex >= 0);
        public void RemoveLicenseAction()
        {
            // CanExecute only checks that the index is not negative, so this depends on
            // SelectedLicenseIndex staying within the current rows.
            var selectedItem = LicenseList[SelectedLicenseIndex];
            if (string.IsNullOrEmpty(selectedItem.LicenseId))
            {
                CommonLoggers.AppLogger.Error("[LicensingViewModel.RemoveLicenseAction] Internal error, selectedItem.LicenseId is null");
                StatusMessage = Resources.xstrInternalError;
                return;
            }

            // An active row gets the active-license question. An effective or non-overlay row gets
            // the base question. Only a non-effective overlay row gets the overlay question.
            var questionString = selectedItem.IsActive
                ? Resources.xstrLicenseQuestionDeleteActive
                : selectedItem.IsEffective ||
                  !selectedItem.IsOverlay
                    ? Resources.xstrLicenseQuestionDeleteBase
                    : Resources.xstrLicenseQuestionDeleteOverlay;

            // When confirmation is on, a Yes/No box with a don't-show-again checkbox opens over
            // the settings window. Ticking the box turns confirmation off even if the answer is
            // No, and any answer but Yes cancels the removal.
            if (AppSettings.Default.ConfirmLicenseRemove)
            {
                var messageBoxEx = new MsgBoxExCheckBoxData
                {
                    CheckBoxIsChecked = false,
                    CheckBoxText = Resources.xstrDontShowMessage
                };

                var msgBoxExtendedFunctionality = new MsgBoxExtendedFunctionality
                {
                    CheckBoxData = messageBoxEx
                };

                var result = MessageBoxEx.ShowEx(
                    questionString,
                    [WireSockAppManager.Current.MainWindow?.SettingsWnd, ApplicationEx.ProductName,
                        MessageBoxImage.Question,
                        MessageBoxButtonEx.YesNo, msgBoxExtendedFunctionality]);

                if (messageBoxEx.CheckBoxIsChecked)
                {
                    AppSettings.Default.ConfirmLicenseRemove = false;
                }

                if (result != MessageBoxResultEx.Yes)
                    return;
            }

            try
            {
                // Unlike adding, every failure path here still reaches the reload below, so the
                // rows show whatever the manager holds after the attempt.
                _licenseManager?.RemoveLicense(selectedItem.LicenseId);
                StatusMessage = string.Empty;
            }
            catch (LicenseValidationException e)
            {
                StatusMessage = e.Message;
            }
            catch (RpcException e)
            {
                StatusMessage = string.Format(Resources.xstrFailedToUploadLicense, e.Message);
            }
            catch (Exception e)
            {
                StatusMessage = string.Format(Resources.xstrFailedToAddLicense, e.Message);
            }
            ReloadList();
            NotifyPropertyChanged(nameof(LicenseList));
            NotifyPropertyChanged(nameof(ActiveLicense));
            NotifyPropertyChanged(nameof(ActiveLicenseString));
        }

        private ICommand? _clickCloseAddLicense;
        public ICommand CloseAddLicense => _clickCloseAddLicense ??= new CommandHandler(() => CloseAddLicenseHandler(), () => true);
        public void CloseAddLicenseHandler()
        {
            // Clears the list-level StatusMessage. The add-panel message is cleared by the
            // AddLicenceVisible setter when the panel actually changes to closed.
            EncodedLicenceToAdd = string.Empty;
            StatusMessage = string.Empty;
            AddLicenceVisible = false;
        }

        private ICommand? _clickCopyLicense;
        public ICommand CopyLicenseCommand => _clickCopyLicense ??= new CommandHandler(() => CopyLicenseAction(), () => SelectedLicenseIndex >= 0);
        public void CopyLicenseAction()
        {
            var selectedItem = LicenseList[SelectedLicenseIndex];
            // Rows without a key, such as the computed effective rows, copy nothing.
            if (!string.IsNullOrEmpty(selectedItem.Key))
            {
                var outputStr = string.Empty;
                var length = selectedItem.Key.Length;
                // Splits the key into lines of up to 50 characters. For example, a 120-character
                // key gives lines of 50, 50 and 20, joined by Environment.NewLine with no trailing
                // break.
                for (var i = 0; i < length; i += 50)
                {
                    var moved = selectedItem.Key.Substring(i, Math.Min(50, length - i));
                    if (string.IsNullOrEmpty(outputStr))
                    {
                        outputStr = moved;
                    }
                    else
                    {
                        outputStr += Environment.NewLine + moved;
                    }
                }
                try
                {
                    Clipboard.SetText(outputStr);
                }
                catch (COMException) // ignore exceptions (ClipboardOpenException is subclass of COMException)
                {
                }
            }
        }

        private ICommand? _clickReload;
        public ICommand ReloadLicensesCommand => _clickReload ??= new CommandHandler(() => ReloadLicensesAction(), () => true);
        public void ReloadLicensesAction()
        {
            // The manager reloads before the rows are rebuilt, so the list reflects its reloaded
            // state.
            _licenseManager?.ReloadLicenses();
            ReloadList();
            NotifyPropertyChanged(nameof(LicenseList));
            NotifyPropertyChanged(nameof(ActiveLicense));
            NotifyPropertyChanged(nameof(ActiveLicenseString));
        }

        private ICommand? _setActiveLicenseCommand;

        /// <summary>
        /// Enabled only for effective rows, meaning single-license rows and the computed first line
        /// of a store with overlays. The handler takes the command parameter but ignores it.
        /// </summary>
        public ICommand SetActiveLicenseCommand => _setActiveLicenseCommand ??= new CommandHandler(SetActiveLicenseHandler, () => SelectedLicenseIndex >= 0 && LicenseList[SelectedLicenseIndex].IsEffective);

        private void SetActiveLicenseHandler(object parameter)
        {
            var selectedItem = LicenseList[SelectedLicenseIndex];
            if (string.IsNullOrEmpty(selectedItem.LicenseId))
                return;
            try
            {
                // Errors go to StatusMessage, and the rows are rebuilt either way; ReloadList
                // raises the LicenseList notification itself.
                _licenseManager?.SetActiveLicenseExternal(selectedItem.LicenseId);
            }
            catch (LicenseValidationException e)
            {
                StatusMessage = e.Message;
            }
            catch (RpcException e)
            {
                StatusMessage = string.Format(Resources.xstrFailedToReportLicense, e.Message);
            }
            catch (Exception e)
            {
                StatusMessage = string.Format(Resources.xstrFailedToAddLicense, e.Message);
            }

            ReloadList();
            NotifyPropertyChanged(nameof(ActiveLicense));
            NotifyPropertyChanged(nameof(ActiveLicenseString));
        }

        #endregion

        #region EventHandler
        protected void OnSettingsUpdated(object sender, SettingsUpdateEventArgs e)
        {
            if (e.Name == nameof(AppSettings.Culture))
            {
                // A null property name tells WPF bindings that every property changed, so all
                // bound texts are read again under the new culture before the rows are rebuilt.
                NotifyPropertyChanged(null);
                ReloadList();
            }
        }
        #endregion
    }
}
