/*
 * Holds what the update windows bind to and raises plain events that UpdateManager handles. Each
 * setter calls NotifyPropertyChanged so bindings refresh. Only three methods can change the
 * progress text, because its setter is private. Buttons and window closes do not act themselves:
 * they only invoke events, and each does nothing when no handler is subscribed.
 */
using System;
using System.Windows.Input;
using SollaTia.Common;
using SollaTia.Properties;

namespace SollaTia.Update
{
    /// <summary>
    /// What the update windows show, and the requests they send back to UpdateManager. One
    /// instance serves every check of its UpdateManager.
    /// </summary>
    public class UpdateViewModel : MyNotifyPropertyChanged
    {
        /// <summary>
        /// Starts on the checking text; ProgressWindowCloseAction restores it, so every check opens
        /// the same way.
        /// </summary>
        private string _progressWindowText = Resources.xstrCheckingForUpdates;
        private Version _newAppVersion;
        private string _updateViewUpdateHtml;
        private string _updateViewUpdateUrl;
        private long _downloadTotalSize;
        private long _downloadedBytes;
        private bool _isDownloadComplete;

        /// <summary>
        /// Raised only through DownloadCommand.
        /// </summary>
        public event ButtonEventHandler DownloadRequestCallback;
        public event ButtonEventHandler ProgressWindowCloseCallback;
        public event ButtonEventHandler UpdateSummaryWindowCloseCallback;
        public event ButtonEventHandler UpdateDownloadWindowCloseCallback;
        public event ButtonEventHandler UpdateInstallCallback;

        public string ProgressWindowText
        {
            get => _progressWindowText;
            private set { _progressWindowText = value; NotifyPropertyChanged(); }
        }

        public Version NewAppVersion
        {
            get => _newAppVersion;
            set { _newAppVersion = value; NotifyPropertyChanged(); }
        }

        public string UpdateViewUpdateHtml
        {
            get => _updateViewUpdateHtml;
            set { _updateViewUpdateHtml = value; NotifyPropertyChanged(); }
        }

        public string UpdateViewUpdateUrl
        {
            get => _updateViewUpdateUrl;
            set { _updateViewUpdateUrl = value; NotifyPropertyChanged(); }
        }

        public long DownloadTotalSize
        {
            get => _downloadTotalSize;
            set { _downloadTotalSize = value; NotifyPropertyChanged(); }
        }

        public long DownloadedBytes
        {
            get => _downloadedBytes;
            set { _downloadedBytes = value; NotifyPropertyChanged(); }
        }

        public bool IsDownloadComplete
        {
            get => _isDownloadComplete;
            set { _isDownloadComplete = value; NotifyPropertyChanged(); }
        }

        /// <summary>
        /// The summary window's download button.
        /// </summary>
        public ICommand DownloadCommand => new CommandHandler(() => DownloadRequestCallback?.Invoke(this, EventArgs.Empty), () => true);

        /// <summary>
        /// After a failed read the progress window shows the error text in place of the checking
        /// text.
        /// </summary>
        public void ProgressWindow_SetError() => ProgressWindowText = Resources.xstrCanNotCheckUpdate;

        public void ProgressWindow_SetNoUpdate() => ProgressWindowText = Resources.xstrVersionIsUpToDate;

        /// <summary>
        /// The user closed the progress window; its text is reset for the next check.
        /// </summary>
        public void ProgressWindowCloseAction()
        {
            // The reset comes before the callback, so a handler that starts another check already
            // sees the checking text.
            ProgressWindowText = Resources.xstrCheckingForUpdates;
            ProgressWindowCloseCallback?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// The close actions only pass the close on to whoever subscribed.
        /// </summary>
        public void UpdateSummaryWindowCloseAction() => UpdateSummaryWindowCloseCallback?.Invoke(this, EventArgs.Empty);

        public void UpdateDownloadWindowCloseAction() => UpdateDownloadWindowCloseCallback?.Invoke(this, EventArgs.Empty);
    }
}
