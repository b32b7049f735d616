/*
 * Turns delegates into WPF ICommand objects, with a plain version and one whose delegates take the
 * command parameter. CanExecute asks the optional predicate and counts as true when there is none.
 * Each CanExecuteChanged subscriber is stored in a private delegate and also handed to
 * CommandManager.RequerySuggested, so an explicit RaiseCanExecuteChanged reaches exactly those
 * subscribers.
 */
using System;
using System.Windows.Input;

namespace BRAVINO.MVVM
{
    /// <summary>
    /// A command that runs an action. CanExecuteChanged is raised by RaiseCanExecuteChanged and,
    /// as WPF commands are, whenever CommandManager requeries.
    /// </summary>
    public class RelayCommand : ICommand
    {
        private readonly Action _execute;
        private readonly Func<bool>? _canExecute;
        private EventHandler? _canExecuteChanged;

        public RelayCommand(Action execute, Func<bool>? canExecute = null)
        {
            // A null action is rejected at construction, so Execute never has to check it.
            _execute = execute ?? throw new ArgumentNullException(nameof(execute));
            _canExecute = canExecute;
        }

        public event EventHandler? CanExecuteChanged
        {
            // The same handler is added to both sources and removed from both, which keeps the two
            // lists in step.
            add { _canExecuteChanged += value; CommandManager.RequerySuggested += value; }
            remove { _canExecuteChanged -= value; CommandManager.RequerySuggested -= value; }
        }

        /// <summary>
        /// The parameter is ignored; with no predicate the command is always enabled.
        /// </summary>
        public bool CanExecute(object? parameter) => _canExecute?.Invoke() ?? true;

        public void Execute(object? parameter) => _execute();

        public void RaiseCanExecuteChanged() => _canExecuteChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>A command whose action takes the command parameter.</summary>
    public class RelayCommand<T> : ICommand
    {
        private readonly Action<T> _execute;
        private readonly Func<T, bool>? _canExecute;
        private EventHandler? _canExecuteChanged;

        public RelayCommand(Action<T> execute, Func<T, bool>? canExecute = null)
        {
            _execute = execute ?? throw new ArgumentNullException(nameof(execute));
            _canExecute = canExecute;
        }

        public event EventHandler? CanExecuteChanged
        {
            add { _canExecuteChanged += value; CommandManager.RequerySuggested += value; }
            remove { _canExecuteChanged -= value; CommandManager.RequerySuggested -= value; }
        }

        /// <summary>
        /// A parameter of type T goes to the predicate, and null is passed as default(T). Any other
        /// type makes the command disabled, so a button bound with a string parameter to a
        /// RelayCommand&lt;int&gt; stays off.
        /// </summary>
        public bool CanExecute(object? parameter) =>
            _canExecute == null || (parameter is T value ? _canExecute(value) : parameter == null && _canExecute(default!));

        /// <summary>
        /// A parameter of the wrong type reaches the action as default(T) rather than throwing.
        /// </summary>
        public void Execute(object? parameter) => _execute(parameter is T value ? value : default!);

        public void RaiseCanExecuteChanged() => _canExecuteChanged?.Invoke(this, EventArgs.Empty);
    }
}
