using System;
using System.Windows;
using System.Windows.Input;

namespace TorroNix
{
    /// <summary>
    /// Delegates 
    /// </summary>
    public class DelegateCommandInt : ICommand
    {
        private readonly Predicate<object> _canExecute;
        private readonly Action<object> _executeAction;

        /// <summary>
        /// Events that will be triggered if the result of CanExecute has changes
        /// </summary>
        public event EventHandler CanExecuteChanged;

        /// <summary>
        /// Without a predicate the command can always be executed.
        /// </summary>
        public DelegateCommandInt(Action<object> execute)
            : this(execute, null)
        {
        }

        /// <summary>
        /// Initialzes the DelegateCommand.
        /// </summary>
        /// <param name="execute">This code is executed when the user causes the command to execute.</param>
        /// <param name="canExecute">This code is executed when the system queries if the the user can cause the command to execute.</param>
        public DelegateCommandInt(Action<object> execute, Predicate<object> canExecute)
        {
            _executeAction = execute;
            _canExecute = canExecute;
        }

        /// <summary>
        /// Queries if the command can be executed
        /// </summary>
        /// <param name="parameter"></param>
        /// <returns></returns>
        public bool CanExecute(object parameter)
        {
            if (_canExecute == null) return true;
            return _canExecute(parameter);
        }

        /// <summary>
        /// Executes the command
        /// </summary>
        /// <param name="parameter"></param>
        public void Execute(object parameter)
        {
            // Execute does not check CanExecute first; that is left to the caller, as with WPF
            // command sources.
            _executeAction(parameter);
        }

        /// <summary>
        /// Triggers the CanExecuteChanged event
        /// </summary>
        public void RaiseCanExecuteChanged()
        {
            // Must be called by the owner when the predicate's result may change; nothing raises
            // it automatically.
            if (this.CanExecuteChanged != null)
                this.CanExecuteChanged(this, EventArgs.Empty);
        }
    }
}
