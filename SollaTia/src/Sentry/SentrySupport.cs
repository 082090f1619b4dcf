using System.Threading.Tasks;

namespace SollaTia.Sentry;

using System;
using System.IO;
using global::WireSock.Core.Native;
using global::Sentry;
using global::WireSock.Core.Sentry;
using static SollaTia.Logger.CommonLoggers;

public static class SentrySupport {
    private static bool _isSentryInitialized;

    public static bool IsEnabled { get; set; }

    public static void InitSentrySupport() {
        var path = Path.Combine(ApplicationEx.AppConfigFolderPath, "Sentry");

        // if folder deleted Init will crash with message 'Couldn't find a valid folder to use for caching [attempted: '...'].'
        try {
            if (!Directory.Exists(path))
                Directory.CreateDirectory(path);
        }
        catch (Exception ex) {
            AppLogger.Error("Failed to re-create Sentry cache error="+ex.Message);
        }

        // ReSharper disable once AssignNullToNotNullAttribute
        SentrySdk.Init(o => {
            // Tells which project in Sentry to send events to:
            o.Dsn = "https://PUBLIC_KEY@sentry.example/PROJECT_ID";
            o.Environment = "production";
            o.Release = "zaltavan-secure-connect@" + ApplicationEx.AppVersionString;

            o.Debug = false;
            o.SendDefaultPii = false;
            // notify that this native app should use Global Sentry hub (SentrySdk.CaptureException(sample)).
            // see also SentryDiagnostics.AttachToCurrentScope()
            o.IsGlobalModeEnabled = true;
            o.CacheDirectoryPath = ApplicationEx.AppConfigFolderPath;
            // Events are dropped here while IsEnabled is false, so reporting can be switched at
            // runtime without re-initialising the SDK.
            o.SetBeforeSend((sentryEvent, hint) => IsEnabled ? sentryEvent : null);
            o.SetBeforeSendTransaction((sentryTransaction, hint) => IsEnabled ? sentryTransaction : null);
        });

        AppDomain.CurrentDomain.UnhandledException += (s, args) => {
            if (args.ExceptionObject is not Exception exception)
                return;
            exception.AttachToCurrentScope();
            SentrySdk.CaptureException(exception);
            // The process may end right after this handler, so queued events get up to 2 seconds
            // to send.
            SentrySdk.Flush(TimeSpan.FromSeconds(2));
        };

        TaskScheduler.UnobservedTaskException += (s, args) => {
            args.Exception.AttachToCurrentScope();
            SentrySdk.CaptureException(args.Exception);
            // Marking the exception observed stops the runtime's default escalation policy for it
            // after it has been captured.
            args.SetObserved(); // mark as handled
        };

        // Set last so ReleaseSentry only closes the SDK once Init has finished.
        _isSentryInitialized = true;
    }
    
    public static void ReleaseSentry() {
        // Close is only called after a completed Init; repeated calls do nothing.
        if (_isSentryInitialized)
            SentrySdk.Close();
        _isSentryInitialized = false;
    }
}
