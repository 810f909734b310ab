/*
 * Sets up the main window over the license server singletons and, when the window closes, stops
 * their background work.
 */
using System;
using System.Windows.Data;
using ObdeDex.Helpers;
using ObdeDex.Services;

namespace ObdeDex
{
    /// <summary>
    /// Главное окно сервера лицензий
    /// </summary>
    public partial class MainWindow
    {
        /// <summary>
        /// Инициализация главного окна
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();
            // Lets bindings read Clients while other threads change it under ClientsLock. It is
            // enabled before DataContext is set.
            BindingOperations.EnableCollectionSynchronization(LicenseServer.Instance.Clients, LicenseServer.Instance.ClientsLock);
            DataContext = new MainViewModel();
            Closed += OnClosed;
        }

        private static void OnClosed(object sender, EventArgs e)
        {
            // Shuts down in a fixed order: the server stops listening first, and the diagnostic
            // log is shut last.
            LicenseServer.Instance.StopListening();
            LicenseStorage.Instance.Shutdown();
            UpdateChecker.Instance.Stop();
            ResourceDiagnostics.Instance.Stop();
            DiagnosticLog.Shutdown();
        }
    }
}
