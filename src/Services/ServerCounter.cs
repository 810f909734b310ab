namespace ObdeDex.Services
{
    /// <summary>
    /// Внутренние события сервера лицензий, которые считает <see cref="ServerCounters"/>
    /// </summary>
    public enum ServerCounter
    {
        /// <summary>Принято подключение</summary>
        Accepted,

        /// <summary>Подключение отклонено: открыто предельное число сокетов</summary>
        RejectedByLimit,

        /// <summary>Получен запрос</summary>
        Requests,

        /// <summary>Пользователь допущен списками</summary>
        Allowed,

        /// <summary>Отказ: нет свободных рабочих мест</summary>
        DeniedNoWorkplace,

        /// <summary>Отказ: пользователь запрещен списками</summary>
        DeniedByList,

        /// <summary>Неверный запрос</summary>
        Malformed,

        /// <summary>Истекло время ожидания данных от клиента</summary>
        SocketTimeout,

        /// <summary>Ошибка сокета</summary>
        SocketError,

        /// <summary>Выдано рабочее место</summary>
        Issued,

        /// <summary>Рабочее место освобождено по таймауту</summary>
        ReleasedByTimeout,

        /// <summary>Рабочее место освобождено: превышено число рабочих мест</summary>
        ReleasedByLimit
    }
}
