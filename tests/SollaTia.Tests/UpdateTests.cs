/*
 * Exercises the update path against a feed served from this machine. UpdateFeedServer publishes
 * the stub folder over HTTP on a free loopback port, and ReadFeed points the update URL setting at
 * it and waits for the parsed feed. The tests then compare versions, or download the installer and
 * validate it. The event-based downloaders are bridged to await through TaskCompletionSource, and
 * each wait is capped at 30 seconds so a missing event fails the test instead of hanging it.
 */
using System.ComponentModel;
using System.Net;
using System.Net.Sockets;
using System.Text;
using SollaTia.Properties;
using SollaTia.Update;
using SollaTia.Update.HttpProgress;
using WireSock.Core.Extensions;
using WireSock.Core.Native;
using Xunit;

namespace SollaTia.Tests;

public class UpdateTests
{
    [Fact]
    public async Task FeedOnThisMachineOffersANewerVersion()
    {
        using var feed = new UpdateFeedServer();
        var json = await ReadFeed(feed);
        Assert.True(new Version(json.latest_version).CompareToEx(ApplicationEx.AppVersion) > 0);
    }

    [Fact]
    public async Task DownloadedInstallerIsRefusedOnAWrongHashAndWhenUnsigned()
    {
        using var feed = new UpdateFeedServer();
        var json = await ReadFeed(feed);
        var release = json.releases[0];
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".exe");
        // The using blocks close the file before validation, so the hash is taken over the
        // complete download.
        using (var file = new FileStream(path, FileMode.Create, FileAccess.Write))
        using (var downloader = new UpdateFileDownloader(release.download.windowsx64, file))
        {
            var done = new TaskCompletionSource<UpdateDownloadCompletedEventArgs>();
            downloader.GetFileAsyncComplete += (_, e) => done.SetResult(e);
            downloader.GetFileAsync(new Progress<ICopyProgress>());
            Assert.Equal(HttpStatusCode.OK, (await done.Task.WaitAsync(TimeSpan.FromSeconds(30))).StatusCode);
        }

        var manager = new UpdateManager();
        var version = new Version(json.latest_version);
        // A hash that differs from the file's must fail with the hash-mismatch message.
        var wrongHash = Assert.Throws<InvalidOperationException>(() =>
            manager.ValidateUpdateBinary(path, version, release.fileSizes.windowsx64, new string('0', 64)));
        Assert.Equal("File hash mismatch", wrongHash.Message);
        // The feed's hash matches; the signature, which cannot be verified here, still refuses it.
        var unsigned = Assert.Throws<InvalidOperationException>(() =>
            manager.ValidateUpdateBinary(path, version, release.fileSizes.windowsx64, release.fileHashes.windows_x64.value));
        Assert.Equal(Resources.xstrFailedToValidateSignature, unsigned.Message);
        File.Delete(path);
    }

    private static async Task<UpdateJson> ReadFeed(UpdateFeedServer feed)
    {
        // This changes the shared Settings.Default value, so later feed reads in the process go to
        // this server until the value is set again.
        Settings.Default.UpdateJsonUrl = feed.BaseUrl + "update.json";
        var done = new TaskCompletionSource<RunWorkerCompletedEventArgs>();
        using var downloader = new UpdateJsonDownloader();
        downloader.GetJsonAsyncComplete += (_, e) => done.SetResult(e);
        downloader.GetJsonAsync();
        var result = await done.Task.WaitAsync(TimeSpan.FromSeconds(30));
        Assert.Null(result.Error);
        return (UpdateJson)result.Result;
    }

    /// <summary>
    /// Serves stubs/update-feed on a free local port, the feed's addresses pointed at that port.
    /// </summary>
    private sealed class UpdateFeedServer : IDisposable
    {
        /// <summary>
        /// The stub folder is found by climbing five levels up from the test output folder.
        /// </summary>
        private static readonly string Folder = Path.Combine(AppContext.BaseDirectory, "../../../../../stubs/update-feed");
        private readonly HttpListener _listener = new();
        private readonly string _json;

        public UpdateFeedServer()
        {
            // Binding to port 0 lets the system choose a free port. The probe is stopped right
            // away so HttpListener can take that same port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            BaseUrl = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
            probe.Stop();
            // The stub feed names its files under localhost:8000, so those addresses are rewritten
            // to the chosen port before serving.
            _json = File.ReadAllText(Path.Combine(Folder, "update.json")).Replace("http://localhost:8000/", BaseUrl);
            _listener.Prefixes.Add(BaseUrl);
            _listener.Start();
            // The serving loop runs in the background and its task is discarded. Closing the
            // listener in Dispose ends the loop.
            _ = Task.Run(Serve);
        }

        public string BaseUrl { get; }

        private async Task Serve()
        {
            while (_listener.IsListening)
            {
                var context = await _listener.GetContextAsync();
                var name = context.Request.Url!.AbsolutePath.TrimStart('/');
                // Requests for update.json are answered from the rewritten text, and any other
                // path is read from the stub folder unchanged.
                var body = name == "update.json" ? Encoding.UTF8.GetBytes(_json) : File.ReadAllBytes(Path.Combine(Folder, name));
                await context.Response.OutputStream.WriteAsync(body);
                context.Response.Close();
            }
        }

        public void Dispose() => _listener.Close();
    }
}
