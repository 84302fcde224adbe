/*
 * Two ICommand classes that pass Execute on to a stored delegate. Both route CanExecuteChanged to
 * CommandManager.RequerySuggested, so WPF re-checks CanExecute whenever it suggests a requery. The
 * generic class is always enabled and converts its parameter to T before calling the delegate.
 */
using System;
using System.Windows.Input;

namespace BelbeTo.UI.WPF.Commands
{
    /// <summary>
    /// Command that runs a delegate; CanExecute is re-queried with WPF's CommandManager.
    /// </summary>
    public class RelayCommand : ICommand
    {
        private readonly Action<object?> _execute;
        private readonly Func<object?, bool>? _canExecute;

        public RelayCommand(Action<object?> execute, Func<object?, bool>? canExecute = null)
        {
            _execute = execute;
            _canExecute = canExecute;
        }

        public event EventHandler? CanExecuteChanged
        {
            // There is no event of this command's own to raise; handlers join WPF's global requery
            // event.
            add => CommandManager.RequerySuggested += value;
            remove => CommandManager.RequerySuggested -= value;
        }

        /// <summary>
        /// Without a canExecute predicate, the command is always enabled.
        /// </summary>
        public bool CanExecute(object? parameter) => _canExecute?.Invoke(parameter) ?? true;

        public void Execute(object? parameter) => _execute(parameter);

        /// <summary>
        /// Asks WPF to re-check CanExecute on every command, not only this one.
        /// </summary>
        public void RaiseCanExecuteChanged() => CommandManager.InvalidateRequerySuggested();
    }

    /// <summary>
    /// Command whose parameter is passed to the delegate as <typeparamref name="T"/>.
    /// </summary>
    public class RelayCommand<T> : ICommand
    {
        private readonly Action<T> _execute;

        public RelayCommand(Action<T> execute)
        {
            _execute = execute;
        }

        public event EventHandler? CanExecuteChanged
        {
            add => CommandManager.RequerySuggested += value;
            remove => CommandManager.RequerySuggested -= value;
        }

        public bool CanExecute(object? parameter) => true;

        /// <summary>
        /// A null or non-T parameter reaches the delegate as default(T); for example, the string
        /// "5" given to RelayCommand&lt;int&gt; arrives as 0.
        /// </summary>
        public void Execute(object? parameter) => _execute(parameter is T value ? value : default!);
    }
}
