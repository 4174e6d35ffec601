/*
 * Wraps a pair of delegates as an ICommand: Execute forwards the parameter to the execute action,
 * and CanExecute asks the optional predicate, treating a missing one as always executable.
 */
using System;
using System.Windows.Input;
using Platform.Diagnostics;

namespace SolraBex.Utility.UI
{
    public class RelayCommand : ICommand
    {
        #region Fields

        private readonly Predicate<object> canExecute;
        private readonly Action<object> execute;

        #endregion

        #region Constructors

        public RelayCommand(Action<object> execute)
        {
            Require.IsNotNull(execute, "Action");

            this.execute = execute;
        }

        public RelayCommand(Action<object> execute, Predicate<object> canExecute)
        {
            Require.IsNotNull(execute, "Action");

            this.execute = execute;
            this.canExecute = canExecute;
        }
        #endregion

        #region ICommand Members

        /// <summary>
        /// Handlers added or removed are discarded, so this command never raises CanExecuteChanged
        /// itself.
        /// </summary>
        public event EventHandler CanExecuteChanged
        {
            add {}
            remove {}
        }

        public bool CanExecute(object parameters)
        {
            // With a null predicate, as the one-argument constructor leaves it, every parameter is
            // allowed.
            return canExecute == null ? true : canExecute(parameters);
        }

        public void Execute(object parameters)
        {
            execute(parameters);
        }

        #endregion ICommand Members
    }
}
