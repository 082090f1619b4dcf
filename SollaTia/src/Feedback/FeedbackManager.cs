using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using WireSock.Core.Native;
using SollaTia.Extensions;
using static SollaTia.Logger.CommonLoggers;
using SollaTia.ZaltaVan;

namespace SollaTia.Feedback
{
    public delegate void FeedbackManagerEventHandler(object sender, EventArgs e);

    /// <summary>
    /// One feedback through the service: build the archive from the client's folders, download it
    /// for review, send, finish or cancel. Each step runs off the caller's thread and ends with
    /// FeedbackManagerEvent on the caller's synchronization context; a failed step sets IsFailed.
    /// </summary>
    public class FeedbackManager
    {
        private const int StatusPollIntervalMs = 300;

        private readonly WireSockRpcAppClient _rpcClient;
        private readonly SynchronizationContext _context = SynchronizationContext.Current ?? new SynchronizationContext();
        private readonly CancellationTokenSource _cancel = new CancellationTokenSource();
        private FeedbackOperationStatus _status;

        public FeedbackManager(WireSockRpcAppClient rpcClient)
        {
            _rpcClient = rpcClient;
        }

        public event FeedbackManagerEventHandler FeedbackManagerEvent;

        public string Name { get; set; }
        public string Email { get; set; }
        public string Message { get; set; }
        public bool IncludeLogs { get; set; }
        public bool IncludeDumps { get; set; }

        /// <summary>
        /// Percent done of the running step.
        /// </summary>
        public int Progress { get; private set; }
        public bool IsFailed { get; private set; }
        public string ErrorMessage { get; private set; } = string.Empty;

        /// <summary>
        /// Where Download puts the archive for review.
        /// </summary>
        public string ArchivePath { get; } = Path.Combine(Path.GetTempPath(), $"{ApplicationEx.AppName}-Feedback-{DateTime.Now:yyyyMMdd-HHmmss}.zip");

        /// <summary>
        /// The service zips the app-data folder (the client's logs) when logs are included, and the
        /// dump folder when dumps are; a cancel during the build is passed on to the service.
        /// </summary>
        public void BuildFeedback() => Run(() =>
        {
            _rpcClient.FeedbackStart();
            _rpcClient.FeedbackBuild(IncludeLogs, IncludeDumps, ApplicationEx.AppdataFolderPath, ApplicationEx.AppDumpFolderPath);
            using (_cancel.Token.Register(() => Try(_rpcClient.FeedbackCancel)))
            {
                do
                {
                    Thread.Sleep(StatusPollIntervalMs);
                    _rpcClient.FeedbackGetStatus(ref _status);
                    Progress = (int)_status.Progress;
                }
                while (!_status.IsFinished);
            }
        });

        /// <summary>
        /// The built archive goes with the message when logs or dumps were included.
        /// </summary>
        public void SendFeedback() => Run(() =>
        {
            _rpcClient.FeedbackSend(Name, Email, Message, IncludeLogs || IncludeDumps);
            Progress = 100;
        });

        public void Download() => Run(() => _rpcClient.FeedbackDownloadFile(ArchivePath,
            new BasicProgress<int>(bytes => Progress = _status.FileSize > 0 ? (int)(bytes * 100L / _status.FileSize) : 100), _cancel.Token));

        public void Cancel() => _cancel.Cancel();

        /// <summary>
        /// The service drops the archive and is ready for the next feedback.
        /// </summary>
        public void Finish() => Try(_rpcClient.FeedbackFinish);

        public void OpenFeedbackArchive() => Try(() => Process.Start(new ProcessStartInfo(ArchivePath) { UseShellExecute = true }));

        /// <summary>
        /// A step blocks on the service's calls, so it gets a thread of its own.
        /// </summary>
        private void Run(Action step)
        {
            Task.Factory.StartNew(() =>
            {
                try
                {
                    step();
                }
                catch (Exception ex)
                {
                    ErrorMessage = ex.GetBaseException().Message;
                    IsFailed = true;
                }
                _context.Post(_ => FeedbackManagerEvent?.Invoke(this, EventArgs.Empty), null);
            }, TaskCreationOptions.LongRunning);
        }

        private static void Try(Action action)
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                AppLogger.Error("[FeedbackManager] " + ex.Message);
            }
        }
    }
}
