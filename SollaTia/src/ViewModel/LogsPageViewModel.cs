using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Grpc.Core;
using SollaTia.ZaltaVan;

namespace SollaTia.ViewModel
{
    /// <summary>
    /// The service's log for the connection log page. While updating it reads the log once a
    /// second; the service answers with all its lines each time, so only those past the ones
    /// already shown are added. The loop resumes on the thread that started it, so when the page
    /// starts it the list changes on the UI thread.
    /// </summary>
    public class LogsPageViewModel
    {
        private static readonly TimeSpan UpdateInterval = TimeSpan.FromSeconds(1);

        private readonly WireSockRpcLogClient _logClient = new WireSockRpcLogClient();
        private CancellationTokenSource _updateCancellation;
        private int _linesRead;

        public ObservableCollection<string> Logs { get; } = [];

        public event LogsNotifyCollectionChangedEventHandler OnLogsNotifyCollectionChanged;

        public int LogLevel
        {
            get => AppSettings.Default.LogLevel;
            set
            {
                AppSettings.Default.LogLevel = value;
                AppSettings.Default.SaveRemote();
            }
        }

        public int LogLimit
        {
            get => AppSettings.Default.LogLimit;
            set
            {
                AppSettings.Default.LogLimit = value;
                AppSettings.Default.SaveRemote();
            }
        }

        public void StartUpdate()
        {
            if (_updateCancellation != null)
            {
                return;
            }

            _updateCancellation = new CancellationTokenSource();
            _ = UpdateAsync(_updateCancellation.Token);
        }

        public void StopUpdate()
        {
            _updateCancellation?.Cancel();
            _updateCancellation = null;
        }

        private async Task UpdateAsync(CancellationToken token)
        {
            try
            {
                while (true)
                {
                    await ReadNewLinesAsync();
                    await Task.Delay(UpdateInterval, token);
                }
            }
            catch (OperationCanceledException)
            {
                // StopUpdate.
            }
        }

        private async Task ReadNewLinesAsync()
        {
            try
            {
                var lines = (await _logClient.ReadLogsAsync()).Lines;

                // A service that started again answers from its first line.
                if (lines.Count < _linesRead)
                {
                    _linesRead = 0;
                }

                if (lines.Count == _linesRead)
                {
                    return;
                }

                foreach (var line in lines.Skip(_linesRead))
                {
                    Logs.Add(line);
                }
                _linesRead = lines.Count;
                OnLogsNotifyCollectionChanged?.Invoke(this);
            }
            catch (RpcException)
            {
                // The service is not there: the list stays as it is.
            }
        }
    }
}
