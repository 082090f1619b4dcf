// Stand-in for the FluentScheduler package, which is not served here. Own code written from its
// callers (the update-check jobs and their start in WireSockAppManager): each job runs on a
// thread-pool timer, once now or every interval.

namespace FluentScheduler
{
    public interface IJob
    {
        void Execute();
    }

    /// <summary>
    /// When a job runs: ToRunNow runs it once at once, ToRunEvery after each interval.
    /// </summary>
    public sealed class Schedule
    {
        internal TimeSpan DueTime { get; private set; }
        internal TimeSpan Period { get; private set; } = Timeout.InfiniteTimeSpan;

        public Schedule ToRunNow()
        {
            DueTime = TimeSpan.Zero;
            return this;
        }

        public Schedule ToRunEvery(TimeSpan interval)
        {
            DueTime = Period = interval;
            return this;
        }
    }

    public static class JobManager
    {
        private static readonly List<Timer> Timers = new();

        public static void AddJob(IJob job, Action<Schedule> schedule)
        {
            var when = new Schedule();
            schedule(when);
            lock (Timers)
            {
                Timers.Add(new Timer(_ => Run(job), null, when.DueTime, when.Period));
            }
        }

        public static void RemoveAllJobs()
        {
            lock (Timers)
            {
                Timers.ForEach(timer => timer.Dispose());
                Timers.Clear();
            }
        }

        /// <summary>
        /// A job that throws does not end the process; its next run still comes.
        /// </summary>
        private static void Run(IJob job)
        {
            try
            {
                job.Execute();
            }
            catch (Exception)
            {
            }
        }
    }
}
