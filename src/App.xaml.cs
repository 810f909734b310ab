/*
 * Starts the application by hooking global exception handlers before anything else, so failures in
 * the later startup steps are still reported. It then ends the process if another instance is
 * running or the user lacks administrator rights. Last, it preloads one assembly from the
 * application folder and deletes two others from it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Windows;
using ObdeDex.Helpers;

namespace ObdeDex
{
    /// <summary>
    /// Логика взаимодействия для App.xaml
    /// </summary>
    public partial class App
    {
        private void App_OnStartup(object sender, StartupEventArgs e)
        {
            RegisterGlobalExceptionHandlers();

            if (!SingleApplication.Run())
            {
                MessageBox.Show("The license server is already running!");
                // Environment.Exit ends the process at once, so a second instance never reaches
                // the administrator check or the assembly step.
                Environment.Exit(0);
            }

            if (!IsUserAdministrator())
            {
                MessageBox.Show("The application must be run as administrator!");
                Environment.Exit(0);
            }

            LoadOrDeleteThirdAssemblies();
        }

        /// <summary>
        /// Регистрирует глобальные обработчики исключений, чтобы ошибки
        /// в том числе из потоков сервера липензий отправлялись в диагностику
        /// </summary>
        private void RegisterGlobalExceptionHandlers()
        {
            // UI-thread exceptions are reported and marked handled, so the application keeps
            // running instead of closing.
            DispatcherUnhandledException += (_, args) =>
            {
                Statistic.SendException(args.Exception);
                args.Handled = true;
            };
            // This event cannot stop termination. It reports the exception if the object is one,
            // and calls DiagnosticLog.Shutdown in either case before the process ends.
            AppDomain.CurrentDomain.UnhandledException += (_, args) =>
            {
                if (args.ExceptionObject is Exception ex)
                {
                    DiagnosticLog.Error("НЕОБРАБОТАННОЕ ИСКЛЮЧЕНИЕ, процесс завершается");
                    Statistic.SendException(ex);
                }

                DiagnosticLog.Shutdown();
            };
            // Exceptions from faulted tasks that nobody awaited or read are reported here, and
            // SetObserved marks them as observed.
            System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (_, args) =>
            {
                Statistic.SendException(args.Exception);
                args.SetObserved();
            };
        }

        /// <summary>
        /// Check if the current user has administrative privileges
        /// </summary>
        public bool IsUserAdministrator()
        {
            bool isAdmin;
            try
            {
                // Any failure while reading the identity counts as not being an administrator, so
                // startup then exits through the check in App_OnStartup.
                var user = WindowsIdentity.GetCurrent();
                var principal = new WindowsPrincipal(user);
                isAdmin = principal.IsInRole(WindowsBuiltInRole.Administrator);
            }
            catch (UnauthorizedAccessException)
            {
                isAdmin = false;
            }
            catch
            {
                isAdmin = false;
            }

            return isAdmin;
        }

        /// <summary>
        /// Each file step swallows its own error, so a missing file or a failed load never stops
        /// startup. Paths are built from the folder of the executing assembly.
        /// </summary>
        private static void LoadOrDeleteThirdAssemblies()
        {
            var appFolder = Constants.ApplicationFolder;
            // ReSharper disable once NotAccessedVariable
            var files = new List<string> { Path.Combine(appFolder, "Newtonsoft.Json.dll") };
            foreach (var file in files)
                try
                {
                    Assembly.LoadFrom(file);
                }
                catch
                {
                    // ignored
                }

            // Reuses the same variable for the files to remove. File.Delete does not throw when a
            // file is already absent, so repeated starts are harmless.
            files = new List<string>
            {
                Path.Combine(appFolder, "Yandex.Metrica.NET.dll"),
                Path.Combine(appFolder, "LanleTro.SharpRaven.dll")
            };
            foreach (var file in files)
                try
                {
                    File.Delete(file);
                }
                catch
                {
                    // ignored
                }
        }
    }
}
