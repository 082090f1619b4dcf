/*
 * FluentScheduler job that runs the app update check on the WPF UI thread, with the second
 * argument chosen per instance.
 */
using FluentScheduler;
using System.Windows;

namespace SollaTia.Update
{
    public class UpdateCheckJob : IJob
    {
        /// <summary>
        /// Set once at construction, false unless given, and passed as the second argument.
        /// </summary>
        private readonly bool _bShowBalloon;
        public UpdateCheckJob(bool bShowBalloon = false)
        {
            _bShowBalloon = bShowBalloon;
        }

        public void Execute()
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                WireSockAppManager.AppCheckUpdate(true, _bShowBalloon);
            });
        }
    }
}
