/*
 * Adapts delegates to ICommand, with an optional predicate that decides availability; state
 * changes are announced through WPF's CommandManager rather than through an event of its own.
 */
using System;
using System.Diagnostics;
using System.Windows.Input;

namespace dalroren.ViewModel
{
    public class RelayCommand : ICommand
    {
        private readonly Action<object> execute;
        private readonly Predicate<object> canExecute;

        public RelayCommand(Action<object> execute) : this(execute, null) { }

        /// <summary>
        /// Parameterless delegates are wrapped in lambdas that drop the command parameter.
        /// </summary>
        public RelayCommand(Action execute, Func<bool> canExecute) : this(s => execute(), s => canExecute()) { }

        // no reason not to have this, so people don't have to use the lambda verion
        public RelayCommand(Action execute) : this(s => execute(), null) { }

        public RelayCommand(Action<object> execute, Predicate<object> canExecute)
        {
            this.execute = execute;
            this.canExecute = canExecute;
        }

        [DebuggerStepThrough]
        public bool CanExecute(object parameter)
        {
            // With no predicate, the command is always executable.
            return canExecute == null || canExecute(parameter);
        }

        public event EventHandler CanExecuteChanged
        {
            // Handlers are attached to CommandManager.RequerySuggested, so WPF decides when
            // controls re-query CanExecute.
            add { System.Windows.Input.CommandManager.RequerySuggested += value; }
            remove { System.Windows.Input.CommandManager.RequerySuggested -= value; }
        }

        public void Execute(object parameter)
        {
            execute(parameter);
        }
    }
}
