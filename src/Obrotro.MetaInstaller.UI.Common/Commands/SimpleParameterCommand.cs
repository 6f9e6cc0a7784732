/*
 * Wraps a delegate as a WPF command: Execute hands the parameter to the action, and CanExecute
 * asks the optional check, answering true when none was given.
 */
namespace Obrotro.MetaInstaller.UI.Common.Commands
{
    using System;
    using System.Windows.Input;

    /// <summary>
    /// A command that runs an action on its parameter, when its check (if any) allows.
    /// </summary>
    public class SimpleParameterCommand : ICommand
    {
        private readonly Action<object> execute;
        private readonly Func<object, bool> canExecute;

        public SimpleParameterCommand(Action<object> execute, Func<object, bool> canExecute = null)
        {
            this.execute = execute;
            this.canExecute = canExecute;
        }

        /// <summary>
        /// Handlers are kept by CommandManager.RequerySuggested rather than by the command, so it
        /// never raises this itself; WPF asks CanExecute again on its own cues.
        /// </summary>
        public event EventHandler CanExecuteChanged
        {
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        public bool CanExecute(object parameter) => canExecute == null || canExecute(parameter);

        public void Execute(object parameter) => execute(parameter);
    }
}
