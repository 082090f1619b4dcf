// Stand-in for the vendor core library (not the vendor's code): puts an exception's details on the
// current Sentry scope, through the Sentry package, so the next captured event carries them.
using System.Collections;

namespace WireSock.Core.Sentry;

public static class SentryDiagnostics
{
    /// <summary>Does nothing for null. Without an initialised Sentry SDK the scope call is a no-op.</summary>
    public static void AttachToCurrentScope(this Exception? ex)
    {
        if (ex == null)
        {
            return;
        }

        global::Sentry.SentrySdk.ConfigureScope(scope =>
        {
            scope.SetTag("exception.type", ex.GetType().FullName ?? ex.GetType().Name);
            scope.SetExtra("exception.message", ex.Message);
            scope.SetExtra("exception.hresult", ex.HResult);
            scope.SetExtra("exception.details", ex.ToString());
            foreach (DictionaryEntry entry in ex.Data)
            {
                scope.SetExtra("exception.data." + entry.Key, entry.Value);
            }
        });
    }
}
