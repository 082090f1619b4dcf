/*
 * Snapshot of a feedback operation: its progress value, finished and canceled flags, and file
 * size.
 */
namespace SollaTia.ZaltaVan
{
    public struct FeedbackOperationStatus
    {
        public double Progress;
        public bool IsFinished;
        public bool IsCanceled;
        public int FileSize;
    }
}
