/*
 * Wraps an asynchronous delegate as an ICommand so bindings can run it, and refuses to start again
 * while a run is in progress. ExecuteAsync checks CanExecute, sets the busy flag and raises
 * CanExecuteChanged so bound controls update, then awaits the delegate. In finally it clears the
 * flag and raises the event again.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Input;

namespace PrisaRo
{
    public interface IAsyncCommand : ICommand
    {
        Task ExecuteAsync(object parameter);
    }

    /// <summary>
    /// Befehl mit asynchroner Ausführung; läuft nicht doppelt, solange eine Ausführung noch nicht beendet ist
    /// </summary>
    public class AsyncCommand : IAsyncCommand
    {
        private readonly Func<object, Task> Execute;
        private readonly Func<object, bool> CanExecuteFunc;
        private bool IsExecuting;

        public event EventHandler CanExecuteChanged;

        public AsyncCommand(Func<Task> execute, Func<bool> canExecute = null)
            : this(parameter => execute(), canExecute == null ? (Func<object, bool>)null : parameter => canExecute())
        {
        }

        public AsyncCommand(Func<object, Task> execute, Func<object, bool> canExecute = null)
        {
            Execute = execute ?? throw new ArgumentNullException(nameof(execute));
            CanExecuteFunc = canExecute;
        }

        public bool CanExecute(object parameter)
        {
            // False while a run is in flight; with no predicate, any parameter counts as
            // executable.
            return !IsExecuting && (CanExecuteFunc?.Invoke(parameter) ?? true);
        }

        public async Task ExecuteAsync(object parameter)
        {
            if (!CanExecute(parameter))
                return;
            try
            {
                IsExecuting = true;
                RaiseCanExecuteChanged();
                await Execute(parameter);
            }
            finally
            {
                // Runs even if the delegate throws, so the command does not stay blocked.
                IsExecuting = false;
                RaiseCanExecuteChanged();
            }
        }

        public void RaiseCanExecuteChanged()
        {
            CanExecuteChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Explicit ICommand entry point; as async void it returns to the caller without a Task to
        /// await.
        /// </summary>
        async void ICommand.Execute(object parameter)
        {
            await ExecuteAsync(parameter);
        }
    }
}
