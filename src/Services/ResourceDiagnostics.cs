/*
 * Once started, a background task wakes every five minutes and writes two reports. A short
 * resource line goes to the supplied callback, and a longer one goes to DiagnosticLog.Stat, adding
 * GDI and USER object counts, server socket and client figures, the workplace report and interval
 * counters. Start runs the loop only once and Stop cancels it; after Stop, Start does not restart
 * the loop because the started flag stays set.
 */
namespace ObdeDex.Services
{
    using System;
    using System.Diagnostics;
    using System.Runtime.InteropServices;
    using System.Threading;
    using System.Threading.Tasks;
    using Enums;
    using Helpers;

    /// <summary>Периодическая диагностика потребления ресурсов сервера (потоки, хендлы, память)</summary>
    public sealed class ResourceDiagnostics
    {
        private static readonly TimeSpan Period = TimeSpan.FromMinutes(5);
        /// <summary>
        /// Uptime in the full report is counted from when this class's static fields were
        /// initialized, not from process start.
        /// </summary>
        private static readonly DateTime StartedAt = DateTime.Now;

        private static readonly Lazy<ResourceDiagnostics> LazyInstance =
            new Lazy<ResourceDiagnostics>(() => new ResourceDiagnostics(), LazyThreadSafetyMode.ExecutionAndPublication);

        private readonly CancellationTokenSource _cancellationTokenSource = new CancellationTokenSource();
        private int _started;

        private ResourceDiagnostics()
        {
        }

        /// <summary>Экземпляр</summary>
        public static ResourceDiagnostics Instance => LazyInstance.Value;

        /// <summary>Запустить периодический вывод диагностики в журнал</summary>
        /// <param name="writeToLog">Запись в журнал</param>
        public void Start(Action<string, LogColor> writeToLog)
        {
            if (writeToLog == null)
                return;
            // A null callback returns before the flag is set, so a later call with a callback can
            // still start the loop.
            if (Interlocked.Exchange(ref _started, 1) == 1)
                return;
            var token = _cancellationTokenSource.Token;
            Task.Run(async () =>
            {
                while (!token.IsCancellationRequested)
                {
                    try
                    {
                        // The delay comes first, so the first report appears five minutes after
                        // Start. Stop interrupts the delay with OperationCanceledException and
                        // ends the loop.
                        await Task.Delay(Period, token).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException)
                    {
                        break;
                    }

                    try
                    {
                        writeToLog(BuildReport(), LogColor.Black);
                        DiagnosticLog.Stat(BuildFullReport());
                    }
                    catch (Exception ex)
                    {
                        // A report that fails is logged and sent, then the loop waits for the next
                        // period.
                        DiagnosticLog.Exception(ex, "диагностика ресурсов");
                        Statistic.SendException(ex);
                    }
                }
            }, token);
        }

        /// <summary>Остановить</summary>
        public void Stop()
        {
            _cancellationTokenSource.Cancel();
        }

        private static string BuildReport()
        {
            using (var process = Process.GetCurrentProcess())
            {
                process.Refresh();
                // Integer division by 1048576 bytes per MB truncates: 52428800 bytes gives 50, and
                // 1048575 gives 0.
                long privateMb = process.PrivateMemorySize64 / 1048576;
                // Passing false reads the GC total without forcing a collection.
                long gcMb = GC.GetTotalMemory(false) / 1048576;
                return $"diag: потоки={process.Threads.Count}, хендлы={process.HandleCount}, " +
                       $"память={privateMb} МБ, GC={gcMb} МБ, " +
                       $"клиенты={LicenseServer.Instance.ClientsCount}";
            }
        }

        private static string BuildFullReport()
        {
            using (var process = Process.GetCurrentProcess())
            {
                process.Refresh();
                long privateMb = process.PrivateMemorySize64 / 1048576;
                long workingSetMb = process.WorkingSet64 / 1048576;
                long gcMb = GC.GetTotalMemory(false) / 1048576;
                var uptime = DateTime.Now - StartedAt;
                return $"наработка={(int)uptime.TotalMinutes}м " +
                       $"потоки={process.Threads.Count} хендлы={process.HandleCount} " +
                       $"gdi={GetGuiResourceCount(process, GdiObjects)} " +
                       $"user={GetGuiResourceCount(process, UserObjects)} " +
                       $"сокеты={LicenseServer.Instance.OpenSockets} " +
                       $"память={privateMb}МБ рабочий_набор={workingSetMb}МБ GC={gcMb}МБ " +
                       "| прослушка=" + (LicenseServer.Instance.IsListening ? "вкл" : "выкл") + " " +
                       $"клиенты={LicenseServer.Instance.ClientsCount} " +
                       "| " + LicenseStorage.Instance.GetWorkplacesReport() + " | " + ServerCounters.TakeIntervalReport();
            }
        }

        /// <summary>
        /// Returns -1 if reading the process handle or the native call throws; otherwise the
        /// unsigned result is cast to int unchecked.
        /// </summary>
        private static int GetGuiResourceCount(Process process, uint resourceType)
        {
            try
            {
                return unchecked((int)GetGuiResources(process.Handle, resourceType));
            }
            catch (Exception)
            {
                return -1;
            }
        }

        // ReSharper disable InconsistentNaming
        private const uint GdiObjects = 0;
        /// <summary>
        /// These are the uiFlags values for GetGuiResources: GdiObjects asks for GDI objects and
        /// UserObjects for USER objects.
        /// </summary>
        private const uint UserObjects = 1;

        [DllImport("user32.dll", SetLastError = true)]
        private static extern uint GetGuiResources(IntPtr hProcess, uint uiFlags);

        // ReSharper restore InconsistentNaming
    }
}
