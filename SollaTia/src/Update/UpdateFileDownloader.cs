/*
 * Downloads an update file over HTTP into a writable stream supplied by the caller, and reports
 * the outcome through the GetFileAsyncComplete event. GetFileAsync runs DownloadFileAsync on a
 * BackgroundWorker thread. DownloadFileAsync creates an HttpClient and a timed
 * CancellationTokenSource, then passes the stream and progress to a GetAsync overload. Failures
 * are stored in _error instead of being thrown. The completion handler builds event args from the
 * response status, the Content-Disposition file name, the stored error and the cancel flag.
 */
using NLog;
using System;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using WireSock.Core.Native;
using SollaTia.Logger;
using SollaTia.Update.HttpProgress;
using static SollaTia.Logger.CommonLoggers;

namespace SollaTia.Update
{
    public class UpdateFileDownloader : IDisposable
    {
        /// <summary>
        /// The value is in seconds because DownloadFileAsync uses TimeSpan.FromSeconds, so 600
        /// gives ten minutes for the whole request.
        /// </summary>
        private const int DefaultTimeout = 600;
        /// <summary>
        /// A new source is created for each download, so it stays null until the first download
        /// starts.
        /// </summary>
        private CancellationTokenSource _cancellationToken;
        /// <summary>
        /// This flag goes into the completion args even when the transfer finished before the token
        /// was observed.
        /// </summary>
        private bool _bCancelled;
        /// <summary>
        /// Either catch block can set this, and so can the worker's own Error. GetFileAsync does
        /// not clear it.
        /// </summary>
        private Exception _error;

        private readonly string _url;
        private readonly FileStream _fileStream;
        private readonly int _timeout;
        private bool _disposed;

        public UpdateFileDownloader(string url, FileStream fileStream, int timeout = DefaultTimeout)
        {
            // The null checks run before the whitespace check, so null gives ArgumentNullException
            // and "  " gives ArgumentException.
            _url = url ?? throw new ArgumentNullException(nameof(url));
            _fileStream = fileStream ?? throw new ArgumentNullException(nameof(fileStream));
            _timeout = timeout;

            if (string.IsNullOrWhiteSpace(url))
                throw new ArgumentException("URL cannot be empty", nameof(url));

            if (!fileStream.CanWrite)
                throw new ArgumentException("FileStream must be writable", nameof(fileStream));
        }

        public void Cancel()
        {
            _bCancelled = true;
            // The null-conditional is needed because Cancel before any download only sets the
            // flag.
            _cancellationToken?.Cancel();
        }

        public event UpdateDownloadCompletedEventHandler GetFileAsyncComplete;

        protected virtual void OnGetFileAsyncComplete(object sender, UpdateDownloadCompletedEventArgs e)
        {
            // The sender parameter is ignored, so handlers always receive this downloader.
            GetFileAsyncComplete?.Invoke(this, e);
        }

        public void GetFileAsync(Progress<ICopyProgress> progress)
        {
            var backgroundWorker = new BackgroundWorker();

            backgroundWorker.DoWork += (s, e) =>
            {
                try
                {
                    // The worker thread blocks here. GetFileHttpClient catches its own exceptions
                    // and returns null, so task.Result may be null.
                    var task = DownloadFileAsync(ConstructDownloadUrl(_url), _fileStream, progress, _timeout);
                    task.Wait();
                    e.Result = task.Result;

                    // A non-success status is only logged. The response is still returned so
                    // completion can report its code.
                    if (task.Result is not null && !task.Result.IsSuccessStatusCode)
                    {
                        AppLogger.Error($"[UpdateFileDownloader.GetFileAsync] download failed code={task.Result.StatusCode}");
                    }
                }
                catch (Exception ex)
                {
                    AppLogger.Error("[UpdateFileDownloader.GetFileAsync] DoWork exception: " + ex.Message);
                    _error = ex;
                    e.Result = null;
                }
            };

            backgroundWorker.RunWorkerCompleted += (s, e) =>
            {
                try
                {
                    // e.Error is set only if DoWork throws outside its own try, and it replaces
                    // any stored error.
                    if (e.Error is not null)
                    {
                        AppLogger.Error("[UpdateFileDownloader.GetFileAsync] BackgroundWorker error: " + e.Error.Message);
                        // If the background worker exception is set, override stored error
                        _error = e.Error;
                    }

                    var response = e.Result as HttpResponseMessage;
                    var fileName = string.Empty;
                    // This 503 default is reported whenever there is no response, for example
                    // after a timeout or an exception.
                    var statusCode = HttpStatusCode.ServiceUnavailable;

                    if (response is not null)
                    {
                        statusCode = response.StatusCode;
                        fileName = response.Content.Headers.ContentDisposition?.FileName;

                        if (!string.IsNullOrEmpty(fileName))
                        {
                            // Backslashes and single quotes are stripped from both ends, so
                            // 'setup.msi' becomes setup.msi.
                            fileName = fileName.Trim('\\', '\'');
                        }
                    }

                    var args = new UpdateDownloadCompletedEventArgs(statusCode, fileName, _error, _bCancelled);
                    OnGetFileAsyncComplete(s, args);
                }
                catch (Exception ex)
                {
                    AppLogger.Error("[UpdateFileDownloader.GetFileAsync] RunWorkerCompleted exception: " + ex.Message);
                    // If building the args or a handler throws, completion is reported again with
                    // 500, a null file name and that exception.
                    var args = new UpdateDownloadCompletedEventArgs(HttpStatusCode.InternalServerError, null, ex, _bCancelled);
                    try
                    {
                        OnGetFileAsyncComplete(s, args);
                    }
                    catch
                    {
                        // swallow to avoid crashing the app
                    }
                }
            };

            // RunWorkerAsync returns at once, and the result arrives only through the completion
            // event.
            backgroundWorker.RunWorkerAsync();
        }

        private async Task<HttpResponseMessage> DownloadFileAsync(string url, FileStream fileStream, Progress<ICopyProgress> progress, int timeout)
        {
            // The client is disposed when this method returns, which is after the awaited request
            // finishes.
            using var httpClient = new HttpClient();
            // The timeout clock starts here. Cancel from another thread cancels this same source.
            _cancellationToken = new CancellationTokenSource(TimeSpan.FromSeconds(timeout));

            return await GetFileHttpClient(httpClient, url, fileStream, _cancellationToken, progress);
        }

        private async Task<HttpResponseMessage> GetFileHttpClient(HttpClient httpClient, string uri, FileStream fileStream, CancellationTokenSource cts, Progress<ICopyProgress> progress)
        {
            try
            {
                return await httpClient.GetAsync(uri, fileStream, progress, cts.Token);
            }
            catch (Exception ex)
            {
                AppLogger.Error($"[[UpdateFileDownloader.GetFileHttpClient] exception url={uri} error={ex.Message}");
                _error = ex;
                return null;
            }
        }

        private static string ConstructDownloadUrl(string url)
        {
            string reqUrl = url;
            // Each parameter is joined with '&', so the given url must already contain a query. A
            // url ending in ?id=1 becomes ?id=1&channel=application&app-product=... with every
            // value URL-encoded.
            reqUrl = reqUrl + $"&channel=application&app-product={HttpUtility.UrlEncode(ApplicationEx.ProductName)}&app-version={HttpUtility.UrlEncode(ApplicationEx.AppVersionString)}&app-instance-id={HttpUtility.UrlEncode(AppSettings.Default.InstanceID.ToString())}&app-os-version={HttpUtility.UrlEncode(Environment.OSVersion.ToString())}&app-platform={HttpUtility.UrlEncode(ArchitectureInfo.GetCurrentArch())}";
            return reqUrl;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (_disposed)
                return;

            // When called from a finalizer, disposal does nothing.
            if (!disposing)
                return;

            lock (this)
            {
                if (disposing)
                {
                    // Cancel also sets _bCancelled, so a completion that runs after Dispose
                    // reports cancelled. The file stream stays with the caller.
                    Cancel();
                    _cancellationToken?.Dispose();
                }
                _disposed = true;
            }
        }
    }
}
