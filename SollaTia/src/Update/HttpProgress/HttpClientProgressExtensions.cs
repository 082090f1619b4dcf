/*
 * Downloads a URL into a caller-supplied stream and reports progress along the way. The GET
 * returns once the headers arrive. On success, the body is read in 81920-byte blocks; each block
 * is written and then reported as a CopyProgress holding bytes so far, the expected length and the
 * elapsed time. The response is returned without being disposed here; only its content stream is
 * disposed.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace SollaTia.Update.HttpProgress
{
    public static class HttpClientProgressExtensions
    {
        /// <summary>
        /// GETs requestUri and, when the answer is a success, copies its body into destination,
        /// reporting the progress after each block. The response is returned either way.
        /// </summary>
        public static async Task<HttpResponseMessage> GetAsync(this HttpClient client, string requestUri, Stream destination, IProgress<ICopyProgress> progress, CancellationToken cancellationToken)
        {
            // ResponseHeadersRead lets the body be streamed instead of buffered whole.
            var response = await client.GetAsync(requestUri, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            if (!response.IsSuccessStatusCode)
            {
                return response;
            }

            // A missing Content-Length becomes 0, and PercentComplete then stays 0.
            var expected = response.Content.Headers.ContentLength ?? 0;
            var time = Stopwatch.StartNew();
            await using var source = await response.Content.ReadAsStreamAsync(cancellationToken);
            var buffer = new byte[81920];
            long transferred = 0;
            int read;
            while ((read = await source.ReadAsync(buffer, cancellationToken)) > 0)
            {
                await destination.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                transferred += read;
                progress?.Report(new CopyProgress(transferred, expected, time.Elapsed));
            }

            return response;
        }

        private sealed record CopyProgress(long BytesTransferred, long ExpectedBytes, TimeSpan TransferTime) : ICopyProgress
        {
            /// <summary>
            /// For example, 1,000,000 bytes in 2.5 s gives 400000; at zero elapsed time the raw
            /// byte count is returned.
            /// </summary>
            public long BytesPerSecond => TransferTime.TotalSeconds > 0 ? (long)(BytesTransferred / TransferTime.TotalSeconds) : BytesTransferred;

            /// <summary>
            /// For example, 40960 of 81920 bytes gives 50.0.
            /// </summary>
            public double PercentComplete => ExpectedBytes > 0 ? 100.0 * BytesTransferred / ExpectedBytes : 0;
        }
    }
}
