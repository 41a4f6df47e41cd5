using System;
using System.Windows.Input;

namespace BrisaRix
{
    /// <summary>
    /// Command that hands its parameter to a view model method; it can always execute.
    /// </summary>
    internal class DelegateCommand : ICommand
    {
        private readonly Action<object> _execute;

        public event EventHandler CanExecuteChanged;

        public DelegateCommand(Action<object> execute)
        {
            _execute = execute;
        }

        public bool CanExecute(object parameter)
        {
            return true;
        }

        public void Execute(object parameter)
        {
            _execute(parameter);
        }
    }
}
