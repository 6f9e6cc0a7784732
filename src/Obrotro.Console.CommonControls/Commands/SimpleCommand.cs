/*
 * An ICommand that always allows execution and runs a fixed action, ignoring the command
 * parameter.
 */
namespace Obrotro.Console.CommonControls.Commands
{
    using System;
    using System.Windows.Input;

    /// <summary>
    /// A command that runs an action and takes no parameter.
    /// </summary>
    public class SimpleCommand : ICommand
    {
        private readonly Action execute;

        public SimpleCommand(Action execute)
        {
            this.execute = execute;
        }

        public event EventHandler CanExecuteChanged
        {
            // Forwards handlers to CommandManager.RequerySuggested, which WPF raises when it
            // re-evaluates commands. WPF holds these handlers weakly, so a handler referenced
            // nowhere else can be collected.
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        public bool CanExecute(object parameter) => true;

        public void Execute(object parameter) => execute();
    }
}
