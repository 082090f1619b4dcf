/*
 * Fetch outcomes; ErrorNotSupported has ErrorHttp's value, so the two compare equal.
 */
namespace SollaTia.Update
{
    public enum JsonDownloadError
    {
        NoError,
        ErrorHttp,
        ErrorNotSupported = ErrorHttp,
        ErrorJson,
        ErrorCanceled,
        ErrorTimeout,
        ErrorUnknown
    }
}
