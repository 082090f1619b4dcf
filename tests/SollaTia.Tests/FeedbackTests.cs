/*
 * Drives FeedbackManager's feedback flow against the shared in-process service, and checks the zip
 * helpers on their own. The constructor points XDG_DATA_HOME at a new folder under the service's
 * data folder and creates a logs folder there, so log files a test writes go into its archive.
 * Dispose puts the old value back. Each flow step is started and then awaited through the
 * manager's FeedbackManagerEvent, which Step turns into a task. The steps run in order: build,
 * download, then send, or after a cancel, a download that fails.
 */
using System.IO.Compression;
using SollaTia.CrashDump;
using SollaTia.Extensions;
using SollaTia.Feedback;
using SollaTia.ZaltaVan;
using WireSock.Core.Native;
using Xunit;

namespace SollaTia.Tests;

/// <summary>
/// The client's app-data folder is moved into the service's test folder (XDG_DATA_HOME is where
/// .NET puts LocalApplicationData here) for the time of each test.
/// </summary>
[Collection(ServiceTestCollection.Name)]
public sealed class FeedbackTests : IDisposable
{
    private readonly ServiceFixture _service;
    /// <summary>
    /// Read when the test object is built, so Dispose can restore the value the process had,
    /// including unset (null).
    /// </summary>
    private readonly string _oldDataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");

    public FeedbackTests(ServiceFixture service)
    {
        _service = service;
        // A GUID-named folder for each test keeps one test's log files out of another test's
        // archive. This must run before the next line, which creates the logs folder under the
        // moved app-data path.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(service.DataFolder, "ClientData" + Guid.NewGuid().ToString("N")));
        Directory.CreateDirectory(Path.Combine(ApplicationEx.AppdataFolderPath, "logs"));
    }

    public void Dispose() => Environment.SetEnvironmentVariable("XDG_DATA_HOME", _oldDataHome);

    [Fact]
    public async Task FeedbackWithLogsIsBuiltReviewedAndSentToTheOutbox()
    {
        var message = "Feedback " + Guid.NewGuid();
        // This single line is read back from the archive below to prove that the logs were
        // included.
        File.WriteAllText(Path.Combine(ApplicationEx.AppdataFolderPath, "logs", "client.log"), "client log line");
        var manager = new FeedbackManager(new WireSockRpcAppClient()) { Name = "Tester", Email = "tester@example.com", Message = message, IncludeLogs = true };

        // BuildFeedback only starts the build, and Step waits for the manager's next event. A
        // Progress of 100 afterwards shows that the build ran to its end.
        await Step(manager, manager.BuildFeedback);
        Assert.False(manager.IsFailed, manager.ErrorMessage);
        Assert.Equal(100, manager.Progress);
        await Step(manager, manager.Download);
        using (var zip = ZipFile.OpenRead(manager.ArchivePath))
        {
            // The entry is matched by its ending, so the test does not depend on what comes before
            // logs/ in the entry name. Single fails if there is no such entry or more than one.
            using var reader = new StreamReader(zip.Entries.Single(entry => entry.FullName.EndsWith("logs/client.log")).Open());
            Assert.Equal("client log line", reader.ReadToEnd());
        }
        await Step(manager, manager.SendFeedback);
        Assert.False(manager.IsFailed, manager.ErrorMessage);
        manager.Finish();

        // Each sent feedback is a folder under Outbox. The folder whose message.txt holds this
        // test's GUID-tagged message is the one picked, so folders left by other runs do not
        // match.
        var sent = Directory.GetDirectories(Path.Combine(_service.DataFolder, "Outbox"))
            .Single(folder => File.ReadAllText(Path.Combine(folder, "message.txt")).Contains(message));
        // Byte equality shows that the service received exactly the archive the client downloaded.
        Assert.Equal(File.ReadAllBytes(manager.ArchivePath), File.ReadAllBytes(Path.Combine(sent, "feedback.zip")));
        File.Delete(manager.ArchivePath);
    }

    [Fact]
    public async Task CancelledBuildEndsAsCancelled()
    {
        // 5000 log files make the build long enough that the cancel below arrives while it is
        // still running.
        for (var i = 0; i < 5000; i++)
        {
            File.WriteAllText(Path.Combine(ApplicationEx.AppdataFolderPath, "logs", $"client.{i}.log"), "line");
        }
        var manager = new FeedbackManager(new WireSockRpcAppClient()) { IncludeLogs = true };

        // Cancelled at once: the cancel reaches the service as soon as its build has started.
        await Step(manager, () =>
        {
            // Step attaches its handler before these two calls run, so whichever event the build
            // or the cancel raises first ends the wait.
            manager.BuildFeedback();
            manager.Cancel();
        });
        // A cancel is not reported as a failure on the manager.
        Assert.False(manager.IsFailed);
        var status = new FeedbackOperationStatus();
        // A new client asks the service directly, and the service's own status must show the build
        // as finished and cancelled.
        new WireSockRpcAppClient().FeedbackGetStatus(ref status);
        Assert.True(status.IsFinished && status.IsCanceled);

        // A download after a cancelled build is expected to fail.
        await Step(manager, manager.Download);
        Assert.True(manager.IsFailed);
        manager.Finish();
        File.Delete(manager.ArchivePath);
    }

    [Fact]
    public void NoDumpFolderMeansNoDumpToAttach() => Assert.Equal(string.Empty, CrashDumpManager.GetNewestDump());

    [Fact]
    public void ArchivesKeepTheirFoldersAndExtractOverOlderFiles()
    {
        var source = Directory.CreateTempSubdirectory().FullName;
        foreach (var folder in new[] { "logs/a", "logs/b", "dumps" })
        {
            Directory.CreateDirectory(Path.Combine(source, folder));
            File.WriteAllText(Path.Combine(source, folder, "x.txt"), folder);
        }
        // A Progress with no handler: the test checks the archives, not the progress reports.
        var progress = new Progress<double>();
        var single = Path.Combine(source, "one.zip");
        // Zipping one folder stores paths relative to that folder, so the logs/ prefix is dropped
        // and the entries are a/x.txt and b/x.txt.
        ZipFileWithProgress.CreateFromDirectory(Path.Combine(source, "logs"), single, progress);
        var several = Path.Combine(source, "several.zip");
        // Zipping a list of folders keeps each folder's own name at the top of its entries, so
        // both dumps/ and logs/ appear.
        ZipFileWithProgress.CreateFromDirectoryList([Path.Combine(source, "logs"), Path.Combine(source, "dumps")], several, progress);

        static string[] Names(string path)
        {
            using var zip = ZipFile.OpenRead(path);
            // Sorted so the assertions hold whatever order the entries were written in.
            return zip.Entries.Select(e => e.FullName).Order().ToArray();
        }
        Assert.Equal(["a/x.txt", "b/x.txt"], Names(single));
        Assert.Equal(["dumps/x.txt", "logs/a/x.txt", "logs/b/x.txt"], Names(several));

        // An archive with a folder entry, extracted over a longer file of the same name.
        using (var zip = ZipFile.Open(several, ZipArchiveMode.Update))
            zip.CreateEntry("empty/");
        var target = Path.Combine(source, "out");
        Directory.CreateDirectory(Path.Combine(target, "dumps"));
        // The existing file is longer than the archived text "dumps". Leftover bytes would show if
        // extraction wrote over the file without truncating it.
        File.WriteAllText(Path.Combine(target, "dumps", "x.txt"), "an older and longer file");
        ZipFileWithProgress.ExtractToDirectory(several, target, progress);
        Assert.Equal("dumps", File.ReadAllText(Path.Combine(target, "dumps", "x.txt")));
        Assert.Equal("logs/b", File.ReadAllText(Path.Combine(target, "logs", "b", "x.txt")));
        // The folder entry added above must come out as an empty directory.
        Assert.True(Directory.Exists(Path.Combine(target, "empty")));
        Directory.Delete(source, true);
    }

    /// <summary>
    /// Wraps a synchronous step so it goes through the same subscribe, run and wait sequence as an
    /// async one.
    /// </summary>
    private static async Task Step(FeedbackManager manager, Action step) => await Step(manager, () =>
    {
        step();
        return Task.CompletedTask;
    });

    private static async Task Step(FeedbackManager manager, Func<Task> step)
    {
        // The handler is attached before the step runs, so an event raised during the step is not
        // missed. TrySetResult ignores any later events. WaitAsync throws TimeoutException if no
        // event arrives within 30 seconds.
        var done = new TaskCompletionSource();
        FeedbackManagerEventHandler handler = (_, _) => done.TrySetResult();
        manager.FeedbackManagerEvent += handler;
        await step();
        await done.Task.WaitAsync(TimeSpan.FromSeconds(30));
        manager.FeedbackManagerEvent -= handler;
    }
}
