// Stand-in for the VPN engine: feedback. It zips the folders the client names, and "sends" by
// keeping the message and the archive in an outbox folder, as there is no upload server.
using System.IO.Compression;

namespace ZaltaVan.Engine;

/// <summary>
/// Progress is a percentage; Error is set when the build failed.
/// </summary>
public sealed record FeedbackStatus(double Progress, bool Finished, bool Canceled, int FileSize, string Error);

public sealed class FeedbackBuilder
{
    private static readonly FeedbackStatus Idle = new FeedbackStatus(0, false, false, 0, null);

    private readonly string _folder;
    private readonly string _outbox;
    private readonly EngineLog _log;
    private readonly Lock _lock = new Lock();
    private CancellationTokenSource _cancel = new CancellationTokenSource();
    private Task _build = Task.CompletedTask;
    private FeedbackStatus _status = Idle;

    public FeedbackBuilder(string folder, string outbox, EngineLog log)
    {
        _folder = folder;
        _outbox = outbox;
        _log = log;
        Directory.CreateDirectory(folder);
    }

    private string ArchivePath => Path.Combine(_folder, "feedback.zip");

    public FeedbackStatus Status
    {
        get
        {
            lock (_lock)
            {
                return _status;
            }
        }
    }

    /// <summary>
    /// Starts over: stops a running build and drops the archive.
    /// </summary>
    public void Start()
    {
        StopBuild();
        File.Delete(ArchivePath);
        SetStatus(Idle);
    }

    /// <summary>
    /// Returns at once; a background task zips the log files of appDataDirectory (with the engine's
    /// log) when includeLogs, and of appTempDirectory when includeDumps.
    /// </summary>
    public void Build(bool includeLogs, bool includeDumps, string appDataDirectory, string appTempDirectory)
    {
        Start();
        var folders = new List<(string Entry, string Path, string Pattern)>();
        if (includeLogs && Directory.Exists(appDataDirectory))
        {
            folders.Add(("AppData", appDataDirectory, "*.log"));
        }
        if (includeDumps && Directory.Exists(appTempDirectory))
        {
            folders.Add(("AppTemp", appTempDirectory, "*"));
        }
        var cancel = new CancellationTokenSource();
        lock (_lock)
        {
            _cancel = cancel;
            _build = Task.Run(() => Zip(folders, includeLogs, cancel.Token));
        }
    }

    public void Cancel()
    {
        lock (_lock)
        {
            _cancel.Cancel();
        }
    }

    public void Finish() => Start();

    /// <summary>
    /// The archive of a finished build, to be read from the start.
    /// </summary>
    public Stream OpenArchive()
    {
        var status = Status;
        if (!status.Finished || status.Canceled || status.Error != null || !File.Exists(ArchivePath))
        {
            throw new InvalidOperationException("No feedback archive has been built.");
        }
        return File.OpenRead(ArchivePath);
    }

    public void Send(string name, string email, string message, bool includeAttachment)
    {
        if (includeAttachment)
        {
            OpenArchive().Dispose();
        }
        var folder = Path.Combine(_outbox, DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fff"));
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, "message.txt"), $"Name: {name}\nEmail: {email}\n\n{message}\n");
        if (includeAttachment)
        {
            File.Copy(ArchivePath, Path.Combine(folder, "feedback.zip"));
        }
        _log.Write($"Feedback from '{name}' kept in the outbox: {folder}");
        SetStatus(Status with { Progress = 100, Finished = true });
    }

    private void Zip(List<(string Entry, string Path, string Pattern)> folders, bool includeLogs, CancellationToken cancel)
    {
        try
        {
            var files = folders
                .SelectMany(folder => Directory.EnumerateFiles(folder.Path, folder.Pattern, SearchOption.AllDirectories)
                    .Select(file => (Entry: folder.Entry + "/" + Path.GetRelativePath(folder.Path, file).Replace('\\', '/'), File: file)))
                .ToList();
            using (var archive = ZipFile.Open(ArchivePath, ZipArchiveMode.Create))
            {
                if (includeLogs)
                {
                    using var writer = new StreamWriter(archive.CreateEntry("service.log").Open());
                    writer.Write(string.Join(Environment.NewLine, _log.Lines));
                }
                for (var i = 0; i < files.Count; i++)
                {
                    cancel.ThrowIfCancellationRequested();
                    // Log files may still be open for writing by their owner.
                    using (var source = new FileStream(files[i].File, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                    using (var target = archive.CreateEntry(files[i].Entry).Open())
                    {
                        source.CopyTo(target);
                    }
                    SetStatus(Idle with { Progress = 100.0 * (i + 1) / files.Count });
                }
            }
            SetStatus(new FeedbackStatus(100, true, false, (int)new FileInfo(ArchivePath).Length, null));
        }
        catch (OperationCanceledException)
        {
            File.Delete(ArchivePath);
            SetStatus(Idle with { Finished = true, Canceled = true });
        }
        catch (Exception e)
        {
            _log.Write("Feedback build failed: " + e.Message);
            SetStatus(Idle with { Finished = true, Error = e.Message });
        }
    }

    private void StopBuild()
    {
        Task build;
        lock (_lock)
        {
            _cancel.Cancel();
            build = _build;
        }
        build.Wait();
    }

    private void SetStatus(FeedbackStatus status)
    {
        lock (_lock)
        {
            _status = status;
        }
    }
}
