/*
 * ICommand that passes Execute and CanExecute to the given delegates; with no predicate the
 * command can always execute.
 */
using System.Windows.Input;
namespace JALDERO.PdfDirekt.Utilities
{
    public sealed class RelayCommand : ICommand
    {
        private readonly Action<object?> _execute; private readonly Predicate<object?>? _canExecute;
        public RelayCommand(Action<object?> execute, Predicate<object?>? canExecute = null) { _execute = execute; _canExecute = canExecute; }
        public bool CanExecute(object? parameter) => _canExecute?.Invoke(parameter) ?? true;
        public void Execute(object? parameter) => _execute(parameter);
        public event EventHandler? CanExecuteChanged;
        /// <summary>
        /// CanExecuteChanged is raised only by calling this method; nothing triggers it
        /// automatically.
        /// </summary>
        public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
    }
}
