using System;
using System.ComponentModel;
using System.Net;

namespace SollaTia.Update
{
    /// <summary>
    /// The end of an installer download: the HTTP status (ServiceUnavailable when no response
    /// came), the server's file name, and the Error or Cancelled of AsyncCompletedEventArgs.
    /// </summary>
    public class UpdateDownloadCompletedEventArgs(HttpStatusCode statusCode, string fileName, Exception error, bool cancelled)
        : AsyncCompletedEventArgs(error, cancelled, null)
    {
        public HttpStatusCode StatusCode { get; } = statusCode;
        public string FileName { get; } = fileName;
    }
}
