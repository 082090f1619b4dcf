/*
 * Runs an application update check: it fetches an update description asynchronously, compares its
 * latest version with the running version, and may download the installer that matches the OS
 * architecture into the update folder and validate it. Progress, summary and download windows all
 * bind to one shared view model, whose callbacks route user actions back into this class. Control
 * passes through asynchronous completion lambdas and those callbacks; each finishing path clears
 * IsBusy and raises OnUpdateCheckComplete, passing true only when the installer should be
 * launched. The downloader and window fields are shared with Cancel and Dispose, which is why they
 * are read and cleared under lock(this). Callers run CheckUpdateAvailable first; InstallUpdate
 * later starts whatever file _tempUpdateFileName names, which is set only after a newer version
 * was found.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Windows;

using WireSock.Core.Extensions;
using WireSock.Core.Native;
using SollaTia.Controls.MsgBoxEx;
using SollaTia.Logger;
using SollaTia.Properties;
using SollaTia.Update.HttpProgress;

namespace SollaTia.Update
{
    /// <summary>
    /// Holds the state of a single check at a time; IsBusy rejects overlapping checks rather than
    /// queueing them.
    /// </summary>
    public class UpdateManager : IDisposable
    {
        /// <summary>
        /// Shared by all three windows, so download progress, release notes and error states set
        /// here appear in whichever window is open.
        /// </summary>
        private readonly UpdateViewModel _viewModel;
        /// <summary>
        /// Each window field is reused across checks when still present and is set to null once the
        /// window is closed, so null means no window is open.
        /// </summary>
        private UpdateJsonProgressWindow _jsonProgressWnd;
        private UpdateSummaryWindow _updateSummaryWnd;
        private UpdateDownloadWindow _downloadWnd;
        /// <summary>
        /// Non-null only while a JSON request is in flight; its completion disposes and clears it,
        /// which is why Cancel and OnProgressWindowClose test it for null under the lock.
        /// </summary>
        private UpdateJsonDownloader _jsonDownloader;
        /// <summary>
        /// Assigned only after a newer version has been found; GetUpdateInfoFromJson reads the
        /// download URL, size and hash from its first release.
        /// </summary>
        private UpdateJson _json;
        /// <summary>
        /// Non-null only while the installer download runs; OnUpdateDownloadWindowCloseRequest uses
        /// that to tell whether a completion callback is still pending.
        /// </summary>
        private UpdateFileDownloader _updateFileDownloader;
        /// <summary>
        /// Path of the installer to launch, set either when a download starts or when an installer
        /// already in the update folder is reused.
        /// </summary>
        private string _tempUpdateFileName;
        private bool _disposed;

        /// <summary>
        /// When true, no windows or message boxes are shown and failures finish the check at once;
        /// when false, some results stay in the progress window until the user closes it.
        /// </summary>
        public bool SilentMode { get; set; } = true;

        /// <summary>
        /// The subscriptions are made once here, so the view model's button and close actions reach
        /// this instance for every later check.
        /// </summary>
        public UpdateManager()
        {
            _viewModel = new UpdateViewModel();
            _viewModel.DownloadRequestCallback += OnDownloadRequest;
            _viewModel.ProgressWindowCloseCallback += OnProgressWindowClose;
            _viewModel.UpdateSummaryWindowCloseCallback += OnUpdateSummaryWindowCloseRequest;
            _viewModel.UpdateDownloadWindowCloseCallback += OnUpdateDownloadWindowCloseRequest;
            _viewModel.UpdateInstallCallback += OnUpdateInstallationRequest;
        }

        public bool UpdateAvailable { get; set; }
        public Version NewVersion { get; set; }
        /// <summary>
        /// Set at the start of a check and cleared on every finishing path; while true,
        /// CheckUpdateAvailable returns without doing anything.
        /// </summary>
        public bool IsBusy { get; set; }
        public bool ShowBalloon { get; set; }
        public Window OwnerWindow { get; set; }
        /// <summary>
        /// Reset at the start of each check; OnProgressWindowClose reads it to decide whether
        /// closing the window ends the check.
        /// </summary>
        public bool IsFailure { get; set; }
        /// <summary>
        /// Only read in silent mode, where it decides whether a newer version is downloaded right
        /// away or only reported.
        /// </summary>
        public bool AutoUpdate { get; set; }

        /// <summary>
        /// Cancelling a downloader does not end the check here; the check ends in that downloader's
        /// completion handler, which sees the cancellation.
        /// </summary>
        public void Cancel()
        {
            lock (this)
            {
                _jsonDownloader?.Cancel();

                _updateFileDownloader?.Cancel();

                _jsonProgressWnd?.CloseEx();
                _updateSummaryWnd?.CloseEx();
                _downloadWnd?.CloseEx();
            }
        }

        public event UpdateCheckCompleteHandler OnUpdateCheckComplete;

        /// <summary>
        /// bRestart is true only when called from OnUpdateInstallationRequest, meaning a validated
        /// installer is ready for InstallUpdate.
        /// </summary>
        protected virtual void NotifyUpdateCheckComplete(bool bRestart = false)
        {
            Logger.CommonLoggers.AppLogger.Info($"[NotifyUpdateCheckComplete] enter bRestart={bRestart}");
            OnUpdateCheckComplete?.Invoke(this, bRestart);
        }

        /// <summary>
        /// A call made while a check is running is dropped with only a debug log entry, and no
        /// completion event is raised for it.
        /// </summary>
        public void CheckUpdateAvailable()
        {
            if (IsBusy)
            {
                Logger.CommonLoggers.AppLogger.Debug("[CheckUpdateAvailable] IsBusy");
                return;
            }

            IsBusy = true;
            IsFailure = false;

            if (!SilentMode)
            {
                if (_jsonProgressWnd == null)
                {
                    _jsonProgressWnd = new UpdateJsonProgressWindow(_viewModel) { Owner = OwnerWindow };
                }
                else
                {
                    _jsonProgressWnd.Owner = OwnerWindow;
                }

                _jsonProgressWnd.Show();
            }

            // A new downloader is created for each check; the handler below runs once the request
            // finishes, fails or is cancelled.
            _jsonDownloader = new UpdateJsonDownloader();
            _jsonDownloader.GetJsonAsyncComplete += (s, e) =>
            {
                bool bError = false;
                bool bCancelled = e.Cancelled;
                UpdateAvailable = false;

                // The downloader is disposed and cleared under the lock so that a concurrent
                // Cancel never acts on a disposed instance.
                lock (this)
                {
                    if (_jsonDownloader != null)
                    {
                        _jsonDownloader.Dispose();
                        _jsonDownloader = null;
                    }
                }

                // A cancellation ends the check without setting IsFailure and without touching any
                // window.
                if (bCancelled)
                {
                    Logger.CommonLoggers.AppLogger.Info("[CheckUpdateAvailable] Json download was canceled");
                    IsBusy = false;
                    NotifyUpdateCheckComplete();
                    return;
                }

                {
                    UpdateJson json = null;
                    if (e.Error != null)
                    {
                        Logger.CommonLoggers.AppLogger.Error($"[CheckUpdateAvailable] getjson failed. error={e.Error.Message}");
                    }
                    else if (e.Result != null)
                    {
                        json = e.Result as UpdateJson;
                    }

                    Version newVersion = null;
                    // A missing description and a description without latest_version are handled
                    // the same way: both count as a failed check.
                    if (json?.latest_version == null)
                    {
                        if (json == null)
                        {
                            Logger.CommonLoggers.AppLogger.Error("[CheckUpdateAvailable] json == null");
                        }
                        else if (json.latest_version == null)
                        {
                            Logger.CommonLoggers.AppLogger.Error("[CheckUpdateAvailable] json.latest_version == null");
                        }

                        bError = true;
                    }
                    else
                    {
                        Logger.CommonLoggers.AppLogger.Info("[CheckUpdateAvailable] json=\n" + json?.DumpJsonString());

                        try
                        {
                            if (json != null && json.latest_version != null)
                            {
                                // Version parsing needs two to four dotted numeric parts, so
                                // "2.5.1" parses while "2" or "2.x" throws and is caught below as
                                // a failure.
                                newVersion = new Version(json.latest_version);
                            }
                        }
                        catch (Exception ex)
                        {
                            Logger.CommonLoggers.AppLogger.Error("Error while getting version from json. json.latest_version=" + json?.latest_version + ". error=" + ex.Message);
                            bError = true;
                        }
                    }

                    // In interactive mode the progress window stays open showing the error and
                    // IsBusy stays true; the check ends when that window closes and
                    // OnProgressWindowClose runs.
                    if (bError || newVersion == null)
                    {
                        IsFailure = true;

                        if (!SilentMode)
                        {
                            _viewModel.ProgressWindow_SetError();
                            _jsonProgressWnd?.InvalidateVisual();
                        }
                        else
                        {
                            IsBusy = false;
                            NotifyUpdateCheckComplete();
                        }

                        return;
                    }

                    // Only a result above zero counts as newer: with 2.5.1 running, 2.6.0 is an
                    // update while 2.5.1 or 2.4.0 is not.
                    if (newVersion != null && newVersion.CompareToEx(ApplicationEx.AppVersion) > 0)
                    {
                        Logger.CommonLoggers.AppLogger.Info($"[CheckUpdateAvailable] new version is availible {newVersion}");
                        UpdateAvailable = true;
                        NewVersion = newVersion;
                    }
                    else
                    {
                        Logger.CommonLoggers.AppLogger.Info($"[CheckUpdateAvailable] no new version Current version={ApplicationEx.AppVersion} New version={newVersion}");
                        UpdateAvailable = false;
                    }

                    // As with errors, interactive mode leaves the progress window showing its
                    // no-update state, and closing it ends the check.
                    if (!UpdateAvailable)
                    {
                        if (!SilentMode)
                        {
                            _viewModel.ProgressWindow_SetNoUpdate();
                        }
                        else
                        {
                            NotifyUpdateCheckComplete();
                            IsBusy = false;
                        }

                        return;
                    }

                    // From here on an update exists, so the progress window is closed before the
                    // summary window opens or the silent download starts.
                    lock (this)
                    {
                        _jsonProgressWnd?.CloseEx();
                        _jsonProgressWnd = null;
                    }

                    // Got new update
                    _json = json;

                    // Silent mode without AutoUpdate only reports the result; handlers can read
                    // UpdateAvailable and NewVersion when the event fires.
                    if (SilentMode)
                    {
                        // for silent mode we have AutoUpdate flag
                        if (AutoUpdate)
                        {
                            // A signed installer of the new version already in the update
                            // folder is reused instead of downloaded again.
                            if (!IsLocalUpdateAvailable(NewVersion, ApplicationEx.AppUpdateFolderPath))
                            {
                                // auto-download if needed
                                DownloadFile();
                            }
                            else
                            {
                                // The installer path names the reused installer, as after a download.
                                _tempUpdateFileName = GetTempFileName();
                                // The local installer has already passed the signature and version
                                // checks in IsLocalUpdateAvailable, so the check finishes without
                                // downloading.
                                NotifyUpdateCheckComplete();
                                IsBusy = false;
                            }
                        }
                        else
                        {
                            NotifyUpdateCheckComplete();
                            IsBusy = false;
                            return;
                        }
                    }
                    else
                    {
                        // The summary window shows the new version and the first release's notes;
                        // a download starts only when the user asks for one through
                        // OnDownloadRequest.
                        _viewModel.NewAppVersion = newVersion;

                        if (json?.releases?[0] != null)
                        {
                            // html, link
                            _viewModel.UpdateViewUpdateHtml = json.releases[0].release_notes_html;
                            _viewModel.UpdateViewUpdateUrl = json.releases[0].release_notes_url;
                        }

                        if (_updateSummaryWnd == null)
                        {
                            _updateSummaryWnd = new UpdateSummaryWindow(_viewModel) { Owner = OwnerWindow };
                        }
                        else
                        {
                            _updateSummaryWnd.Owner = OwnerWindow;
                        }
                        _updateSummaryWnd.Show();
                    }
                }
            };
            // Returns as soon as the request is started; everything else happens in the completion
            // handler above.
            _jsonDownloader.GetJsonAsync();
        }

        /// <summary>
        /// A 32-bit OS gets the x32 entries, a 64-bit ARM machine gets arm64, and any other 64-bit
        /// machine gets x64; any of the values may be null, and a null size or hash skips that
        /// check in ValidateUpdateBinary.
        /// </summary>
        private (string, long?, string) GetUpdateInfoFromJson(UpdateJson json)
        {
            string updateUrl;
            long? fileSize = null;
            string fileHash = null;

            if (!Environment.Is64BitOperatingSystem)
            {
                updateUrl = _json?.releases?[0].download?.windowsx32;
                fileSize = _json?.releases?[0].fileSizes?.windowsx32;
                fileHash = _json?.releases?[0].fileHashes?.windows_x32?.value;
            }
            else if (ArchitectureInfo.IsArm64())
            {
                updateUrl = _json?.releases?[0].download?.windowsarm64;
                fileSize = _json?.releases?[0].fileSizes?.windowsarm64;
                fileHash = _json?.releases?[0].fileHashes?.windows_arm64?.value;
            }
            else
            {
                // assuming x64
                updateUrl = _json?.releases?[0].download?.windowsx64;
                fileSize = _json?.releases?[0].fileSizes?.windowsx64;
                fileHash = _json?.releases?[0].fileHashes?.windows_x64?.value;
            }

            return (updateUrl, fileSize, fileHash);
        }

        private void DownloadFile(bool install = false)
        {
            // Progress<T> posts ProgressChanged to the synchronization context it was created on,
            // so when this is called from the UI thread the view model is updated there.
            Progress<ICopyProgress> progressHandler = new Progress<ICopyProgress>();
            // prepare progress
            progressHandler.ProgressChanged += (_, copyProgress) =>
            {
                _viewModel.DownloadTotalSize = copyProgress.ExpectedBytes;
                _viewModel.DownloadedBytes = copyProgress.BytesTransferred;
            };

            var (updateUrl, fileSize, fileHash) = GetUpdateInfoFromJson(_json);

            // The path is a fixed name in the update folder, and CleanupUpdateFolder below deletes
            // every file there first, including an earlier installer at this path.
            _tempUpdateFileName = GetTempFileName();
            Logger.CommonLoggers.AppLogger.Info($"[DownloadFile] starting update download url={updateUrl} filename={_tempUpdateFileName}");

            CleanupUpdateFolder();

            if (!Directory.Exists(ApplicationEx.AppUpdateFolderPath))
            {
                Directory.CreateDirectory(ApplicationEx.AppUpdateFolderPath);
            }

            FileStream fileStream = null;
            try
            {
                // If the file cannot be opened, the check ends immediately, and interactive mode
                // shows the exception text.
                fileStream = new FileStream(_tempUpdateFileName, FileMode.OpenOrCreate, FileAccess.Write);
            }
            catch (Exception ex)
            {
                Logger.CommonLoggers.AppLogger.Error($"[DownloadFile] access update file error={ex.Message}");

                if (!SilentMode)
                {
                    MessageBoxEx.Show(ex.Message, new object[] { OwnerWindow, ApplicationEx.ProductName, MessageBoxButton.OK, MessageBoxImage.Error });
                }

                _downloadWnd?.CloseEx();
                _downloadWnd = null;

                IsBusy = false;
                NotifyUpdateCheckComplete();
                return;
            }

            _updateFileDownloader = new UpdateFileDownloader(updateUrl, fileStream, 600);
            _updateFileDownloader.GetFileAsyncComplete += (s, e) =>
            {
                // The stream is closed before validation so that hashing, the signature check and
                // the size check all see the finished file.
                _viewModel.IsDownloadComplete = true;
                fileStream.Close();
                fileStream.Dispose();
                fileStream = null;

                lock (this)
                {
                    _updateFileDownloader?.Dispose();
                    _updateFileDownloader = null;
                }

                // validation
                bool success = false;
                if (e.Error != null)
                {
                    Logger.CommonLoggers.AppLogger.Error($"[DownloadFile] (http) update downloading failed (exception)  url={updateUrl} filename={_tempUpdateFileName} error={e.Error.Message}"); ;
                }
                else
                {
                    try
                    {
                        // Only 200 counts as success, so 404 or 206 is treated as a failed
                        // download.
                        success = e.StatusCode == HttpStatusCode.OK;
                        if (!success)
                        {
                            Logger.CommonLoggers.AppLogger.Error($"[DownloadFile] (http) update downloading failed  url={updateUrl} filename={_tempUpdateFileName} StatusCode={e.StatusCode}"); ;
                        }
                    }
                    catch (Exception)
                    { }
                }

                if (!success)
                {
                    // show error
                    if (!e.Cancelled && !SilentMode)
                    {
                        MessageBoxEx.Show(Resources.xstrErrorDownload, new object[] { OwnerWindow, ApplicationEx.ProductName, MessageBoxButton.OK, MessageBoxImage.Error });
                    }

                    _downloadWnd?.CloseEx();
                    _downloadWnd = null;

                    IsBusy = false;
                    NotifyUpdateCheckComplete();
                    return;
                }

                try
                {
                    // Throws on the first failed check; the catch below reports the error and ends
                    // the check without a restart.
                    ValidateUpdateBinary(_tempUpdateFileName, NewVersion, fileSize, fileHash);

                    // start installation
                    if (install)
                    {
                        OnUpdateInstallationRequest(this, EventArgs.Empty);
                    }
                    else
                    {
                        IsBusy = false;
                        NotifyUpdateCheckComplete();
                    }
                }
                catch (Exception ex)
                {
                    Logger.CommonLoggers.AppLogger.Error($"[DownloadFile] failed to validate downloaded binary url={updateUrl} filename={_tempUpdateFileName} error={ex.Message}\n stack={ex.StackTrace}");
                    if (!SilentMode)
                    {
                        MessageBoxEx.Show(ex.Message, new object[] { OwnerWindow, ApplicationEx.ProductName, MessageBoxButton.OK, MessageBoxImage.Error });
                    }
                    else
                    {
                        // remove file
                        try
                        {
                            File.Delete(_tempUpdateFileName);
                        }
                        catch (Exception deleteEx)
                        {
                            Logger.CommonLoggers.AppLogger.Error($"[DownloadFile] failed to delete update file after failed validation url={updateUrl} " +
                                $"filename={_tempUpdateFileName} error={deleteEx.Message}");
                        }
                    }

                    _downloadWnd?.CloseEx();
                    _downloadWnd = null;

                    IsBusy = false;
                    NotifyUpdateCheckComplete();
                }
            };

            _updateFileDownloader.GetFileAsync(progressHandler);
        }

        /// <summary>
        /// Returns the SHA-256 as uppercase hex without separators, so bytes AB 01 become "AB01";
        /// the caller compares it case-insensitively.
        /// </summary>
        private static string GetChecksum(string file)
        {
            using (var stream = File.OpenRead(file))
            {
                var sha = SHA256.Create();
                var checksum = sha.ComputeHash(stream);
                return BitConverter.ToString(checksum).Replace("-", string.Empty);
            }
        }

        // throw exception if error
        internal void ValidateUpdateBinary(string filePath, Version updateVersion, long? fileSize, string fileHash)
        {
            // The checks run in a fixed order, hash, then signature, then size, then file version,
            // and the first failure throws InvalidOperationException.
            Logger.CommonLoggers.AppLogger.Info($"[ValidateUpdateBinary] validating filename={_tempUpdateFileName} version={updateVersion}");

            // checksum validation
            if (fileHash != null)
            {
                if (!string.Equals(fileHash, GetChecksum(filePath), StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidOperationException("File hash mismatch");
                }

                Logger.CommonLoggers.AppLogger.Info("[ValidateUpdateBinary] update file hash is ok");
            }
            else
            {
                Logger.CommonLoggers.AppLogger.Info("[ValidateUpdateBinary] there is no file hash in update json");
            }

            // certificate validation
            if (!CertificateUtilities.IsFileSigned(filePath))
            {
                throw new InvalidOperationException(Resources.xstrFailedToValidateSignature);
            }

            Logger.CommonLoggers.AppLogger.Info("[ValidateUpdateBinary] certificate is valid");

            // filesize check
            if (fileSize != null)
            {
                // A size of zero in the update description is treated as unknown, just as a
                // missing size is.
                if (fileSize != 0 && fileSize != new FileInfo(filePath).Length)
                {
                    throw new InvalidOperationException("File size mismatch");
                }

                Logger.CommonLoggers.AppLogger.Info("[ValidateUpdateBinary] update file size is ok");
            }
            else
            {
                Logger.CommonLoggers.AppLogger.Info("[ValidateUpdateBinary] there is no file size in update json");
            }

            // The installer's embedded FileVersion must equal NewVersion exactly under
            // CompareToEx, so a signed file of a different version is rejected.
            var fileVersion = new Version(FileVersionInfo.GetVersionInfo(_tempUpdateFileName).FileVersion);
            if (fileVersion.CompareToEx(NewVersion) != 0)
            {
                throw new InvalidOperationException("File version mismatch");
            }

            Logger.CommonLoggers.AppLogger.Info($"[ValidateUpdateBinary] update has passedd validation");
        }

        /// <summary>
        /// Runs when the progress window closes and cancels a JSON request that is still in flight.
        /// </summary>
        private void OnProgressWindowClose(object sender, EventArgs e)
        {
            lock (this)
            {
                // user canceled
                if (_jsonDownloader != null)
                {
                    _jsonDownloader.Cancel();
                    _jsonDownloader.Dispose();
                    _jsonDownloader = null;
                }

                _jsonProgressWnd = null;
            }

            // When an update was found, the check continues in the summary window or the download,
            // so only a failure or a no-update result ends it here.
            if (IsFailure || !UpdateAvailable)
            {
                IsBusy = false;
                NotifyUpdateCheckComplete();
            }
        }

        /// <summary>
        /// Runs when the user asks for the download from the summary: it closes the summary, reuses
        /// or creates the download window, and downloads with install set to true.
        /// </summary>
        private void OnDownloadRequest(object sender, EventArgs e)
        {
            lock (this)
            {
                if (_updateSummaryWnd != null)
                {
                    _updateSummaryWnd.CloseEx();
                    _updateSummaryWnd = null;
                }

                if (_downloadWnd == null)
                {
                    _downloadWnd = new UpdateDownloadWindow(_viewModel);
                }
            }

            _downloadWnd.Owner = OwnerWindow;
            _downloadWnd.Show();

            DownloadFile(true);
        }

        /// <summary>
        /// Closing the summary without choosing to download ends the check without a restart
        /// request.
        /// </summary>
        private void OnUpdateSummaryWindowCloseRequest(object sender, EventArgs e)
        {
            _updateSummaryWnd = null;
            IsBusy = false;
            NotifyUpdateCheckComplete();
        }

        /// <summary>
        /// Closing the download window cancels any running download and ends the check; a
        /// cancelled download ends it from its own completion, so the check ends once.
        /// </summary>
        private void OnUpdateDownloadWindowCloseRequest(object sender, EventArgs e)
        {
            bool downloading;
            lock (this)
            {
                // The value is taken under the lock before cancelling, so it reflects whether a
                // completion callback is still pending that will finish the check.
                downloading = _updateFileDownloader != null;
                _updateFileDownloader?.Cancel();
                _downloadWnd = null;
            }

            if (!downloading)
            {
                IsBusy = false;
                NotifyUpdateCheckComplete();
            }
        }

        /// <summary>
        /// Closes the download window and reports bRestart true; the installer process itself is
        /// started only by InstallUpdate.
        /// </summary>
        private void OnUpdateInstallationRequest(object sender, EventArgs e)
        {
            Logger.CommonLoggers.AppLogger.Info("[OnUpdateInstallationRequest] enter " + _tempUpdateFileName);

            lock (this)
            {
                _downloadWnd?.CloseEx();
                _downloadWnd = null;
            }

            Logger.CommonLoggers.AppLogger.Info("Launching update installer " + _tempUpdateFileName);
            IsBusy = false;
            NotifyUpdateCheckComplete(true);
        }

        /// <summary>
        /// Launches the installer at _tempUpdateFileName and returns true if the process starts; on
        /// failure it logs and shows a message box whatever SilentMode is, then returns false.
        /// </summary>
        public bool InstallUpdate()
        {
            string installerPath = _tempUpdateFileName;
            bool bSuccess = false;

            Logger.CommonLoggers.AppLogger.Info($"Launching update {installerPath} /passive StartApp=1 DisplayMsiUI=0");

            // The app data folder path is quoted so that a path containing spaces reaches the
            // installer as a single argument.
            var args = $"/passive StartApp=1 DisplayMsiUI=0 MyLocalAppDataFolder=\"{ApplicationEx.AppdataFolderPath}\"";

            try
            {
                Process.Start(installerPath, args);
                bSuccess = true;
            }
            catch (Exception ex)
            {
                Logger.CommonLoggers.AppLogger.Error($"Failed to launch installer {installerPath}, error={ex.Message}");
                MessageBoxEx.Show(
                    Resources.xstrErrorStartUpdate + ":" + "\n" + ex.Message,
                    new object[] { OwnerWindow, ApplicationEx.ProductName, MessageBoxButton.OK, MessageBoxImage.Error }
                    );
            }

            return bSuccess;
        }

        /// <summary>
        /// This is the same fixed file name that IsLocalUpdateAvailable looks for, which lets a
        /// previously downloaded installer be found and reused.
        /// </summary>
        private string GetTempFileName()
        {
            return Path.Combine(ApplicationEx.AppUpdateFolderPath, "wiresock-secure-connect.exe");
        }

        /// <summary>
        /// Deletes only the files directly in the update folder and leaves subfolders in place; a
        /// file that cannot be deleted is skipped without error.
        /// </summary>
        public void CleanupUpdateFolder()
        {
            // remove all files from temp folder
            try
            {
                var updateFolder = new DirectoryInfo(ApplicationEx.AppUpdateFolderPath);

                // remove file only
                if (updateFolder.Exists)
                {
                    foreach (var file in updateFolder.GetFiles())
                    {
                        try
                        {
                            file.Delete();
                        }
                        catch (Exception)
                        {
                            // supress exception - not critical
                        }
                    }
                }
            }
            catch (Exception)
            {
                // supress exception - not critical
            }
        }

        /// <summary>
        /// Returns true only when the file exists, is signed, carries a FileVersion, and that
        /// version equals expectedVersion under CompareToEx.
        /// </summary>
        public static bool IsLocalUpdateAvailable(Version expectedVersion, string updateDirectory)
        {
            // Must match the name built by GetTempFileName, or a downloaded installer would never
            // be found for reuse.
            const string updateFileName = "wiresock-secure-connect.exe";
            string filePath = Path.Combine(updateDirectory, updateFileName);
            if (File.Exists(filePath) && CertificateUtilities.IsFileSigned(filePath))
            {
                string fileVersionStr = FileVersionInfo.GetVersionInfo(filePath).FileVersion;
                // Files without a version resource give null and are not reused; a FileVersion
                // string that Version cannot parse throws to the caller.
                if (fileVersionStr != null)
                {
                    Version fileVersion = new Version(fileVersionStr);
                    if (fileVersion.CompareToEx(expectedVersion) == 0)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Standard dispose pattern; there is no finalizer, so Dispose(false) does nothing.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (_disposed || !disposing)
            {
                return;
            }

            // Cancel locks this again on the same thread, which works because Monitor locks are
            // re-entrant; the cancelled downloaders are then disposed and all window references
            // are dropped.
            lock (this)
            {
                if (disposing)
                {
                    Cancel();

                    _jsonDownloader?.Dispose();
                    _updateFileDownloader?.Dispose();
                    _jsonDownloader = null;
                    _updateFileDownloader = null;

                    _jsonProgressWnd = null;
                    _updateSummaryWnd = null;
                    _downloadWnd = null;
                }

                _disposed = true;
            }
        }
    }
}
