namespace ObdeDex.Models.Exceptions
{
    /// <summary>
    /// Модель ошибки от API
    /// </summary>
    public class ErrorModel
    {
        /// <summary>
        /// Ошибка
        /// </summary>
        public ApiException Error { get; set; }

        /// <summary>
        /// Статус код
        /// </summary>
        public int StatusCode { get; set; }
    }
}
