namespace ObdeDex.Enums
{
    /// <summary>
    /// Цвет сообщения в логе
    /// </summary>
    public enum LogColor
    {
        /// <summary>Обычное сообщение</summary>
        Black,

        /// <summary>Успешное действие</summary>
        Green,

        /// <summary>Отказ</summary>
        DarkRed,

        /// <summary>Ошибка</summary>
        Red
    }
}
