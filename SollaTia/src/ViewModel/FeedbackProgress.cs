/*
 * Stages of a feedback submission, from none through preparing, downloading, review and sending to
 * failed.
 */
namespace SollaTia.ViewModel
{
    public enum FeedbackProgress
    {
        FeedbackProgressNone,
        FeedbackProgressPreparing,
        FeedbackProgressDownloading,
        FeedbackProgressReview,
        FeedbackProgressSending,
        FeedbackProgressFailed
    }
}
