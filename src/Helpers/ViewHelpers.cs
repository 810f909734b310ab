using System;
using System.Windows;

namespace ObdeDex.Helpers
{
    /// <summary>
    /// Вспомогательные методы для окон
    /// </summary>
    public static class ViewHelpers
    {
        /// <summary>
        /// Показать сообщение с заголовком программы
        /// </summary>
        /// <param name="text">Текст</param>
        /// <param name="image">Значок</param>
        public static void ShowMessage(string text, MessageBoxImage image)
        {
            OnUiThread(() => MessageBox.Show(text, Localization.GetItem("h1"), MessageBoxButton.OK, image));
        }

        /// <summary>
        /// Показать сообщение об исключении
        /// </summary>
        /// <param name="exception">Исключение</param>
        public static void ShowException(Exception exception)
        {
            ShowMessage(exception.Message, MessageBoxImage.Error);
        }

        /// <summary>
        /// Выполнить действие в потоке интерфейса, а если его нет - сразу
        /// </summary>
        /// <param name="action">Действие</param>
        public static void OnUiThread(Action action)
        {
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher == null)
                action();
            else
                dispatcher.Invoke(action);
        }
    }
}
