using System;

namespace SollaTia.Update.HttpProgress
{
    /// <summary>
    /// Interface for tracking progress of a stream copy operation.
    /// </summary>
    public interface ICopyProgress
    {
        /// <summary>
        /// Gets the number of bytes transferred per second.
        /// </summary>
        long BytesPerSecond { get; }

        /// <summary>
        /// Gets the number of bytes that have been transferred.
        /// </summary>
        long BytesTransferred { get; }

        /// <summary>
        /// Gets the total number of bytes that are expected to be transferred.
        /// </summary>
        long ExpectedBytes { get; }

        /// <summary>
        /// Gets the percentage of bytes that have been transferred.
        /// </summary>
        double PercentComplete { get; }

        /// <summary>
        /// Gets the amount of time the operation has been running.
        /// </summary>
        TimeSpan TransferTime { get; }
    }
}
