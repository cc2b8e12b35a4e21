/*
 * Wraps a parameterless action as a WPF command whose enabled state is set from code. CanExecute
 * reports that flag, and changing IsEnabled raises CanExecuteChanged so bound controls re-query
 * and update.
 */
using System;
using System.Windows.Input;

namespace dalroren.ViewModel
{
    /// <summary>
    /// The default implementation of ICommand
    /// </summary>
    class DelegateCommand : ICommand
    {
        private readonly Action action;
        /// <summary>
        /// Starts as true in the constructor, so a new command is enabled until IsEnabled is set to
        /// false.
        /// </summary>
        private bool isEnabled;

        /// <summary>
        /// constructor, save a copy of the action which will be invoked in Executed method
        /// </summary>
        /// <param name="action">The action which will be invoked when command executed</param>
        public DelegateCommand(Action action)
        {
            this.action = action;
            isEnabled = true;
        }

        // implementation of ICommand interfaces
        /// <summary>
        /// Executed command handler
        /// </summary>
        public void Execute(object parameter)
        {
            // The command parameter is ignored, and the stored action runs whenever Execute is
            // called, whatever IsEnabled says.
            action();
        }

        /// <summary>
        /// CanExecute command handler
        /// </summary>
        public bool CanExecute(object parameter)
        {
            return isEnabled;
        }

        // implementation of IsEnabled property
        /// <summary>
        /// Gets or sets the value indicating whether the current command is enabled
        /// </summary>
        public bool IsEnabled
        {
            get { return isEnabled; }
            set
            {
                // The event fires only on a real change, so setting the same value twice does not
                // make bound controls re-query.
                if (isEnabled != value)
                {
                    isEnabled = value;
                    OnCanExecuteChanged();
                }
            }
        }

        // occurs when changes occur that affect whether the command should execute.
        /// <summary>
        /// This event is raised when command state is changed
        /// </summary>
        public event EventHandler CanExecuteChanged;

        /// <summary>
        /// This method raises CanExecuteChanged event
        /// </summary>
        protected virtual void OnCanExecuteChanged()
        {
            // The null-conditional call means raising the event with no subscribers does nothing.
            CanExecuteChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
