using System.Threading;

namespace ObdeDex.Helpers
{
    /// <summary>
    /// Запуск только одного экземпляра программы
    /// </summary>
    public static class SingleApplication
    {
        private const string MutexName = "LanleTro_ObdeDex_LicenseServer";

        // Мьютекс удерживается все время жизни процесса
        private static Mutex _mutex;

        /// <summary>
        /// Занять мьютекс программы
        /// </summary>
        /// <returns>False, если программа уже запущена</returns>
        public static bool Run()
        {
            _mutex = new Mutex(true, MutexName, out var createdNew);
            return createdNew;
        }
    }
}
