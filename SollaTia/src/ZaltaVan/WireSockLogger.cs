/*
 * Collects log text through a delegate, exposed as LogPrinter, and delivers each message to an
 * optional callback through a background pipeline. PrintLog stamps each message with the local
 * time and adds it to a blocking queue, but only while Enabled is true. A BackgroundWorker started
 * in the constructor takes the messages in order and passes them back through ReportProgress,
 * whose handler invokes LogMessageCallbackFunc. Disposal frees the handle on the delegate, marks
 * the queue complete so the worker loop can end, and requests cancellation if the worker is still
 * busy.
 */
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Runtime.InteropServices;
using WGBoosterDLL;

namespace SollaTia.ZaltaVan
{
    /// <summary>
    /// Asynchronous logging object that can handle logging events from the WGBoosterDLL.
    /// </summary>
    internal class WireSockLogger : IDisposable
    {
        private readonly WgbLogPrinterPtr _logPrinter;
        /// <summary>
        /// Keeps _logPrinter reachable for the garbage collector until Dispose frees it, so the
        /// delegate handed out through LogPrinter is not collected while the handle is allocated.
        /// </summary>
        private GCHandle _logPrinterHandle;
        private readonly BlockingCollection<LogMessage> _logQueue;
        private readonly BackgroundWorker _worker;
        private bool _disposed;

        /// <summary>
        /// Create an instance of the WireSockLogger supplying an optional custom log message handler.
        /// </summary>
        /// <param name="logMessageCallback">WireSockLogger.LogMessageCallback delegate pointing to a custom log message handler</param>
        public WireSockLogger(LogMessageCallback logMessageCallback = null)
        {
            // The logger starts disabled, so messages printed before Enabled is set are dropped
            // rather than queued.
            Enabled = false;
            _logPrinter = new WgbLogPrinterPtr(PrintLog);
            LogMessageCallbackFunc = logMessageCallback;
            _logPrinterHandle = GCHandle.Alloc(_logPrinter);
            _logQueue = new BlockingCollection<LogMessage>(new ConcurrentQueue<LogMessage>());
            _worker = InitializeLogWorker();
            _worker.RunWorkerAsync();
        }

        ~WireSockLogger()
        {
            Dispose();
        }
        public struct LogMessage
        {
            private string _message;
            public DateTime Timestamp;
            public string Message
            {
                get => _message;
                set
                {
                    // Setting Message also stamps the time, so the initializer in PrintLog records
                    // when the message was queued; assigning Timestamp afterwards would overwrite
                    // that stamp.
                    Timestamp = DateTime.Now;
                    _message = value;
                }
            }
        }

        public WgbLogPrinterPtr LogPrinter => _logPrinter;
        public delegate void LogMessageCallback(LogMessage message);
        public LogMessageCallback LogMessageCallbackFunc { get; set; }
        public bool Enabled { get; set; }

        private void PrintLog(string message)
        {
            if (Enabled)
            {
                _logQueue.Add(new LogMessage { Message = message });
            }
        }

        private BackgroundWorker InitializeLogWorker()
        {
            var worker = new BackgroundWorker
            {
                WorkerSupportsCancellation = true,
                WorkerReportsProgress = true
            };

            worker.DoWork += (s, e) =>
            {
                while (!_logQueue.IsCompleted)
                {
                    try
                    {
                        // Blocks until a message arrives; once CompleteAdding has run and the
                        // queue is drained, Take throws and the loop condition ends the worker.
                        LogMessage queueMessage = _logQueue.Take();
                        // The message travels as UserState, and ProgressChanged is raised through
                        // the synchronization context captured when RunWorkerAsync was called.
                        worker.ReportProgress(0, queueMessage);
                    }
                    catch (InvalidOperationException)
                    {
                        // complete adding was called before take finished
                    }
                }
            };

            worker.ProgressChanged += (s, e) =>
            {
                if (e.UserState is LogMessage message)
                {
                    // With no callback set, taken messages are discarded.
                    LogMessageCallbackFunc?.Invoke(message);
                }
            };
            return worker;
        }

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
            lock (this)
            {
                if (disposing)
                {
                    if (_logPrinterHandle.IsAllocated)
                    {
                        _logPrinterHandle.Free();
                    }
                    // The worker keeps draining messages already queued, then exits its loop.
                    _logQueue.CompleteAdding();
                    if (_worker is { IsBusy: true })
                    {
                        _worker.CancelAsync();
                    }
                }
                _disposed = true;
            }
        }
    }
}
