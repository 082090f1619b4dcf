/*
 * Adapts two delegates to WPF's ICommand: Execute passes its parameter to CommandAction,
 * CanExecute asks CanExecuteFunc, and requery notices come from CommandManager.
 */
using System;
using System.Windows.Input;

namespace SollaTia
{
    public class DelegateCommand : ICommand
    {
        public Action<object> CommandAction { get; set; }
        public Func<bool> CanExecuteFunc { get; set; }

        public void Execute(object parameter)
        {
            CommandAction?.Invoke(parameter);
        }

        public bool CanExecute(object parameter)
        {
            // With no CanExecuteFunc set, the command is always enabled; the parameter is never
            // passed to the check.
            return CanExecuteFunc == null || CanExecuteFunc();
        }

        public event EventHandler CanExecuteChanged
        {
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }
    }
}
