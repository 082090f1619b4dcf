using SollaTia.ViewModel;
using SollaTia.ZaltaVan;
using Xunit;

namespace SollaTia.Tests;

[Collection(ServiceTestCollection.Name)]
public sealed class LogsTests
{
    [Fact]
    public async Task LogPageListFollowsTheServiceLogThroughAConnection()
    {
        using var appClient = new WireSockRpcAppClient();
        using var client = new WireSockRpcClient();
        appClient.ImportProfile("journal", ServiceTests.ValidProfile);
        var logs = new LogsPageViewModel();
        var connected = WhenListed(logs, " Connected profile 'journal'");
        var disconnected = WhenListed(logs, " Disconnected profile 'journal'");

        logs.StartUpdate();
        await client.ConnectAsync("journal");
        await connected;
        await client.DisconnectAsync("journal");
        await disconnected;
        logs.StopUpdate();

        // The service answers with all its lines on each read; each line is listed once.
        foreach (var message in new[] { "Connecting", "Connected", "Disconnecting", "Disconnected" })
        {
            Assert.Single(logs.Logs, line => line.EndsWith($" {message} profile 'journal'"));
        }
    }

    /// <summary>
    /// Completes when the list holds a line with the text; checked in the list's change
    /// notification, on the thread that changed it.
    /// </summary>
    private static Task WhenListed(LogsPageViewModel logs, string text)
    {
        var listed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        logs.OnLogsNotifyCollectionChanged += _ =>
        {
            if (logs.Logs.Any(line => line.Contains(text)))
            {
                listed.TrySetResult();
            }
        };
        return listed.Task.WaitAsync(TimeSpan.FromSeconds(10));
    }
}
