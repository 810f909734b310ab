namespace ObdeDex.Models
{
    /// <summary>
    /// Событие статистики
    /// </summary>
    public enum Event
    {
        /// <summary>Запуск программы</summary>
        Start,

        /// <summary>Исключение</summary>
        Exception
    }
}
