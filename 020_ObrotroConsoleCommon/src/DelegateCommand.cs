using System;
using System.Windows.Input;

namespace Obrotro.Console.Common {
    /// <summary>
    /// Implements <see cref="ICommand"/> such that a delegate is invoked when it is executed.
    /// </summary>
    public sealed class DelegateCommand : ICommand {
        // ReSharper disable MemberCanBePrivate.Global

        /// <summary>
        /// Initializes a new instance of the <see cref="DelegateCommand"/> class.
        /// </summary>
        /// <param name="executeDelegate">
        /// A delegate to invoke when this command is executed.
        /// </param>
        /// <param name="canExecuteDelegate">
        /// A delegate to invoke when this command is queried to see if it can be executed.
        /// </param>
        public DelegateCommand(Action<object> executeDelegate, Func<object, bool> canExecuteDelegate) {
            _executeDelegate = executeDelegate;
            _canExecuteDelegate = canExecuteDelegate;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="DelegateCommand"/> class.
        /// </summary>
        /// <param name="executeDelegate">
        /// A delegate to invoke when this command is executed.
        /// </param>
        public DelegateCommand(Action<object> executeDelegate) {
            _executeDelegate = executeDelegate;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="DelegateCommand"/> class.
        /// </summary>
        /// <param name="executeDelegate">
        /// A delegate to invoke when this command is executed.
        /// </param>
        public DelegateCommand(Action executeDelegate) {
            // Wraps the parameterless delegate so Execute always has an Action<object> to call;
            // the command parameter is dropped. A null delegate fails only when Execute runs.
            _executeDelegate = o => executeDelegate();
        }

        /// <summary>
        /// Occurs when changes occur that affect whether or not the command should execute.
        /// </summary>
        public event EventHandler CanExecuteChanged;

        /// <summary>
        /// Defines the method that determines whether the command can execute in its current state.
        /// </summary>
        /// <param name="parameter">Data used by the command.</param>
        /// <returns>
        /// True if the command can execute. Otherwise, False.
        /// </returns>
        public bool CanExecute(object parameter) {
            // With no can-execute delegate (the two single-argument constructors), the command can
            // always execute.
            return _canExecuteDelegate == null || _canExecuteDelegate(parameter);
        }

        /// <summary>
        /// Defines the method to be called when the command is invoked.
        /// </summary>
        /// <param name="parameter">Data used by the command.</param>
        public void Execute(object parameter) {
            // Execute does not check CanExecute first; that is left to the command source.
            _executeDelegate(parameter);
        }

        /// <summary>
        /// Raises the <see cref="CanExecuteChanged"/> event, forcing a requery of <see cref="CanExecute"/>
        /// </summary>
        public void RaiseCanExecuteChanged() {
            // Copying the event to a local before the null check means a handler removed on
            // another thread between the check and the call cannot cause a null invocation.
            var handler = CanExecuteChanged;
            if (handler != null) {
                handler(this, EventArgs.Empty);
            }
        }

        #region Fields

        /// <summary>
        /// Whether this command can be executed.
        /// </summary>
        private readonly Func<object, bool> _canExecuteDelegate;

        /// <summary>
        /// Executes the command.
        /// </summary>
        private readonly Action<object> _executeDelegate;

        // ReSharper restore MemberCanBePrivate.Global

        #endregion
    }
}
