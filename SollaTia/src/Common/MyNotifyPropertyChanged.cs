/*
 * Raises PropertyChanged for subclasses and fills in the caller's member name by default. When a
 * notification comes from a background thread, it is moved onto the application's UI dispatcher.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;

namespace SollaTia.Common
{
    public class MyNotifyPropertyChanged : INotifyPropertyChanged
    {
        #region Events
        public event PropertyChangedEventHandler PropertyChanged;
        protected void NotifyPropertyChanged([CallerMemberName] string name = null)
        {
            // The handler is copied first, so an unsubscribe between the null check and the call
            // cannot leave it null.
            var handler = PropertyChanged;
            if (handler == null)
                return;

            // Marshal notifications raised on a background thread to the
            // UI Dispatcher; the sender stays this object.
            var dispatcher = Application.Current?.Dispatcher;
            // With no Application, or when already on the UI thread, the event is raised directly.
            // Dispatcher.Invoke blocks the calling thread until the handlers finish.
            if (dispatcher is not null && !dispatcher.CheckAccess())
            {
                dispatcher.Invoke(new Action(() => handler(this, new PropertyChangedEventArgs(name))));
                return;
            }

            handler(this, new PropertyChangedEventArgs(name));
        }
        #endregion
    }
}
