/*
 * Fetches the update feed JSON on a BackgroundWorker thread and passes the worker's completed args
 * straight to GetJsonAsyncComplete. One CancellationTokenSource is shared by every call, so Cancel
 * aborts the HTTP request in flight, and Dispose releases it once no check is running.
 */
using System;
using System.ComponentModel;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using SollaTia.Properties;

namespace SollaTia.Update
{
    /// <summary>
    /// Reads the update feed at Settings.UpdateJsonUrl on a worker thread. GetJsonAsyncComplete
    /// carries the UpdateJson as Result, the failure as Error, or Cancelled after Cancel.
    /// </summary>
    public class UpdateJsonDownloader : IDisposable
    {
        private readonly CancellationTokenSource _cancellation = new();

        public event GetJsonAsyncCompleteHandler GetJsonAsyncComplete;

        public void GetJsonAsync()
        {
            // The URL is read on the calling thread, before the worker starts.
            var url = Settings.Default.UpdateJsonUrl;
            var backgroundWorker = new BackgroundWorker();
            backgroundWorker.DoWork += (_, e) =>
            {
                try
                {
                    using var httpClient = new HttpClient();
                    // GetResult blocks the worker until the body arrives; any exception other than
                    // a requested cancellation reaches the completed args as Error.
                    e.Result = JsonSerializer.Deserialize<UpdateJson>(httpClient.GetStringAsync(url, _cancellation.Token).GetAwaiter().GetResult());
                }
                catch (OperationCanceledException) when (_cancellation.IsCancellationRequested)
                {
                    // Setting Cancel makes the completed args report Cancelled instead of an
                    // error.
                    e.Cancel = true;
                }
            };
            backgroundWorker.RunWorkerCompleted += (_, e) => GetJsonAsyncComplete?.Invoke(this, e);
            backgroundWorker.RunWorkerAsync();
        }

        public void Cancel() => _cancellation.Cancel();

        public void Dispose() => _cancellation.Dispose();
    }
}
