using System;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using ObdeDex.Models;
using ObdeDex.Models.Exceptions;
using ObdeDex.Services;

namespace ObdeDex.Helpers
{
    /// <summary>
    /// Отправка статистики на сервер LanleTro
    /// </summary>
    public static class Statistic
    {
        private const string ProductName = "ObdeDex";

        /// <summary>
        /// Отправить событие запуска программы
        /// </summary>
        public static void SendEvent()
        {
            ApiClient.SendStatisticAsync(CreateItem(Event.Start));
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
            if (exception is HttpRequestException || exception is WebException ||
                exception is TaskCanceledException || exception is ClientException)
                return;

            var item = CreateItem(Event.Exception);
            item.Note = exception.ToString();
            ApiClient.SendStatisticAsync(item);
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
