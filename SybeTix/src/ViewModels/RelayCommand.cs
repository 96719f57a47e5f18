using System.Windows.Input;

namespace SybeTix.ViewModels
{
    /// <summary>
    /// ICommand over a delegate; the parameter is cast to <typeparamref name="T"/> (default when
    /// it is not one). Always executable unless a canExecute is given.
    /// </summary>
    public class RelayCommand<T> : ICommand
    {
        private readonly Action<T> _execute;
        private readonly Func<T, bool> _canExecute;

        public RelayCommand(Action<T> execute, Func<T, bool> canExecute = null)
        {
            _execute = execute ?? throw new ArgumentNullException(nameof(execute));
            _canExecute = canExecute;
        }

        public event EventHandler CanExecuteChanged
        {
            add => CommandManager.RequerySuggested += value;
            remove => CommandManager.RequerySuggested -= value;
        }

        public bool CanExecute(object parameter) => _canExecute == null || _canExecute(parameter is T t ? t : default);

        public void Execute(object parameter) => _execute(parameter is T t ? t : default);
    }
}
