using WireSock.Core;

namespace SollaTia.ViewModel
{
    /// <summary>
    /// The error text shown once a connection has ended: the text of the service's last error,
    /// kept while the state stays ended and cleared when a new connection starts.
    /// </summary>
    public class TerminalErrorPresenter
    {
        private int _error;

        public string Text { get; private set; } = string.Empty;

        public static bool IsEndedState(SollaTiaionState state) =>
            state is SollaTiaionState.Failed or SollaTiaionState.Backoff;

        /// <summary>
        /// True when the text changed.
        /// </summary>
        public bool Update(SollaTiaionState state, int lastError)
        {
            var error = IsEndedState(state) ? lastError : 0;
            if (error == _error)
            {
                return false;
            }

            _error = error;
            Text = error == 0 ? string.Empty : new WireSockError(error).ErrorMessage;
            return true;
        }
    }
}
