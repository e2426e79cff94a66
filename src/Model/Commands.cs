using System;
using System.Windows.Input;

namespace EspressivoMaster.Model
{
    /// <summary>
    /// The command behind every button. CanExecute is queried again whenever WPF's
    /// CommandManager suggests it, which CommandManager.InvalidateRequerySuggested forces.
    /// </summary>
    public class Commands : ICommand
    {
        private readonly Action<object> _execute;
        private readonly Predicate<object> _canExecute;

        public Commands(Action<object> execute, Predicate<object> canExecute)
        {
            _execute = execute;
            _canExecute = canExecute;
        }

        public event EventHandler CanExecuteChanged
        {
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        public bool CanExecute(object parameter)
        {
            return _canExecute(parameter);
        }

        public void Execute(object parameter)
        {
            _execute(parameter);
        }
    }
}
