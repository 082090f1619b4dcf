/*
 * FluentScheduler job that runs the app update check on the WPF UI thread, passing true for both
 * arguments.
 */
using FluentScheduler;
using System.Windows;

namespace SollaTia.Update
{
    public class RegularUpdateCheckJob : IJob
    {
        public void Execute()
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                WireSockAppManager.AppCheckUpdate(true, true);
            });
        }
    }
}
