using System;
using System.Windows.Input;

namespace SollaTia
{
    /// <summary>
    /// The ICommand the view models build from a handler and a predicate; like DelegateCommand,
    /// availability is re-queried by WPF's CommandManager.
    /// </summary>
    public class CommandHandler : ICommand
    {
        private readonly Action<object> _action;
        private readonly Func<object, bool> _canExecute;

        public CommandHandler(Action action, Func<bool> canExecute) : this(_ => action(), _ => canExecute()) { }

        public CommandHandler(Action<object> action, Func<bool> canExecute) : this(action, _ => canExecute()) { }

        public CommandHandler(Action<object> action, Func<object, bool> canExecute)
        {
            _action = action;
            _canExecute = canExecute;
        }

        public void Execute(object parameter) => _action(parameter);

        public bool CanExecute(object parameter) => _canExecute == null || _canExecute(parameter);

        public event EventHandler CanExecuteChanged
        {
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }
    }
}
