using System;
using System.Diagnostics;
using System.IO;

namespace ObdeDex.Helpers
{
    /// <summary>
    /// Вспомогательное приложение ObdeDexHelper.exe, которое держит сервер в трее
    /// </summary>
    public static class HelperApplication
    {
        private const string HelperName = "ObdeDexHelper";

        /// <summary>
        /// Запустить вспомогательное приложение, если оно не запущено, или завершить его
        /// </summary>
        /// <param name="start">True - запустить, false - завершить</param>
        public static void StartHelperApplication(bool start)
        {
            try
            {
                var processes = Process.GetProcessesByName(HelperName);
                if (start && processes.Length == 0)
                    Process.Start(Path.Combine(Constants.ApplicationFolder, HelperName + ".exe"))?.Dispose();

                foreach (var process in processes)
                {
                    if (!start)
                        process.Kill();
                    process.Dispose();
                }
            }
            catch (Exception exception)
            {
                Statistic.SendException(exception);
            }
        }
    }
}
