using System;
using System.Windows.Input;

namespace ObdeDex.Helpers
{
    /// <summary>
    /// Команда, которая всегда доступна и выполняет переданное действие
    /// </summary>
    public class RelayCommand : ICommand
    {
        private readonly Action<object> _execute;

        /// <summary>
        /// Инициализация класса <see cref="RelayCommand"/>
        /// </summary>
        /// <param name="execute">Действие команды</param>
        public RelayCommand(Action<object> execute)
        {
            _execute = execute;
        }

        /// <inheritdoc />
        public event EventHandler CanExecuteChanged
        {
            add { }
            remove { }
        }

        /// <inheritdoc />
        public bool CanExecute(object parameter) => true;

        /// <inheritdoc />
        public void Execute(object parameter) => _execute(parameter);
    }
}
