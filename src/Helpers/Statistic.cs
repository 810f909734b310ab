using System;
using System.Threading;
using ObdeDex.Models;
using ObdeDex.Services;

namespace ObdeDex.Helpers
{
    /// <summary>
    /// Отправка статистики на сервер LanleTro
    /// </summary>
    public static class Statistic
    {
        private const string ProductName = "ObdeDex";

        // Истина внутри отправки, которую начал Statistic: Task.Run в ApiClient переносит значение в отправку
        private static readonly AsyncLocal<bool> IsSending = new AsyncLocal<bool>();

        /// <summary>
        /// Отправить событие запуска программы
        /// </summary>
        public static void SendEvent()
        {
            Send(CreateItem(Event.Start));
        }

        /// <summary>
        /// Записать исключение в журнал и отправить его на сервер
        /// </summary>
        /// <param name="exception">Исключение</param>
        public static void SendException(Exception exception)
        {
            if (exception == null)
                return;
            DiagnosticLog.Exception(exception);

            // Ошибки самой отправки только пишутся в журнал, иначе недоступный сервер даст бесконечную отправку
            if (IsSending.Value)
                return;

            var item = CreateItem(Event.Exception);
            item.Note = exception.ToString();
            Send(item);
        }

        private static void Send(StatisticItemDto item)
        {
            IsSending.Value = true;
            try
            {
                ApiClient.SendStatisticAsync(item);
            }
            finally
            {
                IsSending.Value = false;
            }
        }

        private static StatisticItemDto CreateItem(Event @event)
        {
            return new StatisticItemDto
            {
                Event = @event,
                Product = ProductName,
                ProductVersion = typeof(Statistic).Assembly.GetName().Version.ToString(),
                UserName = Environment.UserName
            };
        }
    }
}
