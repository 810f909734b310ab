/*
 * Backs the main window of the license server. The constructor wires the commands, the log
 * collection, the saved licenses, update checks and diagnostics, and then optionally starts
 * listening and the helper application. Most setting properties read and write Settings directly
 * and apply side effects at once, such as registry startup entries, scheduler changes or starting
 * the helper. The registration key is derived from the selected disk's serial number and passed to
 * LicenseStorage, which also receives the activation keys the user enters. Messages from
 * LicenseServer and ResourceDiagnostics reach SendMessageToLog, which keeps a capped,
 * lock-synchronized collection bound to the UI.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.Sockets;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using Microsoft.Win32;
using JetBrains.Annotations;
using ObdeDex.Enums;
using ObdeDex.Helpers;
using ObdeDex.Models;
using ObdeDex.Properties;
using ObdeDex.Services;
using static ObdeDex.Helpers.ViewHelpers;
using Localization = ObdeDex.Helpers.Localization;

namespace ObdeDex
{
    /// <summary>
    /// Представление для главного окна
    /// </summary>
    public class MainViewModel : ViewModelBase
    {
        /// <summary>
        /// Upper bound on Logs. When an add brings the count to 5001, the oldest entry is removed,
        /// so the list stays at 5000.
        /// </summary>
        private const int MaxLogItems = 5000;

        /// <summary>
        /// Holds either an encrypted registration key or a localized message explaining why none
        /// could be made, as set by CalculateRegistrationKey.
        /// </summary>
        [CanBeNull]
        private string _registrationKey;

        [CanBeNull]
        private string _activationKey;

        /// <summary>
        /// The IP and disk lists are filled on first read and never refreshed afterwards, so
        /// addresses or disks that change while the program runs are not seen.
        /// </summary>
        [CanBeNull]
        private List<string> _currentMachineIps;

        [CanBeNull]
        private List<HardDrive> _hardDrives;

        /// <summary>
        /// The commands are built lazily by their properties on first access and reused after that.
        /// </summary>
        [CanBeNull]
        private ICommand _copyClientNameToClipboardCommand;

        [CanBeNull]
        private ICommand _addClientToWhiteListCommand;

        [CanBeNull]
        private ICommand _addClientToBlackListCommand;

        /// <summary>
        /// Shared by SendMessageToLog and WPF collection synchronization, so other threads can
        /// append while the view reads.
        /// </summary>
        private readonly object _logLock = new object();

        /// <summary>
        /// Starts as true, which matches the initial StartIsEnabled state the constructor sets.
        /// </summary>
        private bool _isPortEditEnable = true;

        public MainViewModel()
        {
            Statistic.SendEvent();

            // Version.ToString gives all four components of the assembly version.
            AppVersion = typeof(MainViewModel).Assembly.GetName().Version.ToString();

            DiagnosticLog.Info(
                $"=== запуск программы, версия {AppVersion}, ОС {Environment.OSVersion}, " +
                $"процессоров {Environment.ProcessorCount}, {(Environment.Is64BitProcess ? "x64" : "x86")} ===");

            // This is the state before listening: start enabled and stop disabled. The
            // StartIsEnabled setter also enables port editing.
            StartIsEnabled = true;
            StopIsEnabled = false;

            StartListeningCommand = new RelayCommand(StartListening);
            StopListeningCommand = new RelayCommand(StopListening);
            InsertLicenseKeyFromFileCommand = new RelayCommand(InsertLicenseKeyFromFile);
            AddSubscribeItemCommand = new RelayCommand(AddSubscribeItem);
            RemoveSubscribeItemCommand = new RelayCommand(RemoveSubscribeItem);

            Localization.InitLanguages();
            Logs = new ObservableCollection<LogItem>();
            // Lets bindings read Logs while other threads add to it, as long as the writers hold
            // _logLock.
            BindingOperations.EnableCollectionSynchronization(Logs, _logLock);

            // Computes RegistrationKey before the saved licenses are added, so LicenseStorage
            // already holds CurrentRegistrationKey when those keys arrive below.
            InitializeRegistrationKey();
            UpdateChecker.Instance.CheckForUpdate(false);
            UpdateChecker.Instance.StartUpdateCheckingLoop();

            // Saved keys are re-added with true as the second argument, while user-entered keys in
            // AddSubscribeItem pass false.
            foreach (var savedLicenseKey in Settings.GetSavedLicenseKeys())
                LicenseStorage.Instance.AddLicense(savedLicenseKey, true);

            // The server and the diagnostics both report through the same locked logging method.
            LicenseServer.Instance.ShowCallbackMessageAction = SendMessageToLog;
            ResourceDiagnostics.Instance.Start(SendMessageToLog);

            // StartListening ignores its argument, so null is fine here. It also flips the
            // buttons, which makes the port read-only.
            if (Settings.StartListeningOnStartup) StartListening(null);
            if (UseHelperApplication) HelperApplication.StartHelperApplication(true);

            // Applies the saved choice on every start, so the Run entry is rewritten with the
            // current executable path whenever it is enabled.
            RegisterInStartup(Settings.LoadWithWindows);

            ExtractKillProcessBatchFile();
        }

        /// <summary>
        /// Все логи
        /// </summary>
        public ObservableCollection<LogItem> Logs { get; }

        /// <summary>
        /// Объект администрирования пользователей
        /// </summary>
        public UserAdministrationService UserAdministration => UserAdministrationService.Instance;

        /// <summary>
        /// Флаг доступности редактирования порта
        /// </summary>
        public bool IsPortEditEnable
        {
            get => _isPortEditEnable;
            set
            {
                // Skips the notification when the value is unchanged, so bindings are not
                // refreshed needlessly.
                if (Equals(value, _isPortEditEnable)) return;
                _isPortEditEnable = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Список IP-адреов текущей машины
        /// </summary>
        public List<string> CurrentMachineIps => _currentMachineIps ?? (_currentMachineIps = GetCurrentMachineIps());

        /// <summary>
        /// Жесткие диски компьютера для выбора кода регистрации
        /// </summary>
        public List<HardDrive> HardDrives => _hardDrives ?? (_hardDrives = GetHardDrives());

        #region StartStopButtonsIsEnabled

        private bool _startIsEnabled;

        /// <summary>
        /// Флаг доступности кнопки "Начать трансляцию"
        /// </summary>
        public bool StartIsEnabled
        {
            get => _startIsEnabled;
            set
            {
                // Only the change to true touches port editing. Disabling Start leaves the port
                // flag to the StopIsEnabled setter.
                if (Equals(_startIsEnabled, value)) return;
                _startIsEnabled = value;

                // Если кнопка старт включается - можно редактировать порт
                if (value) IsPortEditEnable = true;

                OnPropertyChanged();
            }
        }

        private bool _stopIsEnabled;

        /// <summary>
        /// Флаг доступности кнопки "Остановить трансляцию"
        /// </summary>
        public bool StopIsEnabled
        {
            get => _stopIsEnabled;
            set
            {
                if (Equals(_stopIsEnabled, value)) return;
                _stopIsEnabled = value;

                // Если кнопка стоп включается - нельзя редактировать порт
                if (value) IsPortEditEnable = false;
                // A stop flag turning false does not re-enable port editing. That happens only
                // when StartIsEnabled becomes true.
                OnPropertyChanged();
            }
        }

        #endregion

        #region SettingsValues

        /// <summary>
        /// Номер порта
        /// </summary>
        public int Port
        {
            get => Settings.Port;
            set
            {
                // Unlike the key properties, this setter notifies even when the value is
                // unchanged, and it stores any integer the binding supplies.
                Settings.Port = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Выбранный жесткий диск
        /// </summary>
        public HardDrive SelectedHdDrive
        {
            get => Settings.HdDrive;
            set
            {
                // Changing the disk stores it, refreshes the serial number display and recomputes
                // RegistrationKey, whose setter then updates LicenseStorage.
                Settings.HdDrive = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(SelectedHardDriveSerialNumber));
                CalculateRegistrationKey(value);
            }
        }

        /// <summary>
        /// Серийный номер выбранного жесткого диска
        /// </summary>
        public string SelectedHardDriveSerialNumber => SelectedHdDrive?.SerialNo ?? string.Empty;

        /// <summary>
        /// Код регистрации
        /// </summary>
        [CanBeNull]
        public string RegistrationKey
        {
            get => _registrationKey;
            set
            {
                if (value == _registrationKey) return;
                _registrationKey = value;
                // Keeps LicenseStorage in step with the displayed key, including when the key
                // holds a localized message instead of an encrypted value.
                LicenseStorage.Instance.CurrentRegistrationKey = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Ключ лицензии для ввода пользователем
        /// </summary>
        [CanBeNull]
        public string ActivationKey
        {
            get => _activationKey;
            set
            {
                if (value == _activationKey) return;
                _activationKey = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Запускать прослушивание при запуске приложения
        /// </summary>
        public bool StartListeningOnStartup
        {
            get => Settings.StartListeningOnStartup;
            set
            {
                Settings.StartListeningOnStartup = value;
                // Turning off startup listening also turns off the helper through its setter,
                // which calls StartHelperApplication(false). No change notification is raised
                // here.
                if (!value) UseHelperApplication = false;
            }
        }

        /// <summary>
        /// Запускать с Windows
        /// </summary>
        public bool LoadWithWindow
        {
            get => Settings.LoadWithWindows;
            set
            {
                Settings.LoadWithWindows = value;
                // Writes or removes the Run registry value immediately, not only on the next
                // start.
                RegisterInStartup(value);
            }
        }

        /// <summary>
        /// Использовать вспомогательное приложение для сворачивания в трей
        /// </summary>
        public bool UseHelperApplication
        {
            get => Settings.UseHelperApplication;
            set
            {
                Settings.UseHelperApplication = value;
                // Both this setter and HideToTrayOnStartup pass their new value straight to
                // StartHelperApplication.
                HelperApplication.StartHelperApplication(value);
            }
        }

        /// <summary>
        /// При запуске свернуть в трей
        /// </summary>
        public bool HideToTrayOnStartup
        {
            get => Settings.HideToTrayOnStartup;
            set
            {
                Settings.HideToTrayOnStartup = value;
                HelperApplication.StartHelperApplication(value);
            }
        }

        /// <summary>
        /// Перезагружать программу по расписанию
        /// </summary>
        public bool RestartByTime
        {
            get => Settings.RestartByTime;
            set
            {
                Settings.RestartByTime = value;
                // Each of the three restart settings sends the full triple to the scheduler and
                // reads the other two values from Settings. For example, setting the minutes to 30
                // with hour 4 and RestartByTime true sends (true, 4, 30).
                WindowsSchedulerService.Instance.ChangeSchedule(value, RestartByTimeHour, RestartByTimeMinutes);
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Часы для перезагрузки
        /// </summary>
        public int RestartByTimeHour
        {
            get => Settings.RestartByTimeHour;
            set
            {
                Settings.RestartByTimeHour = value;
                WindowsSchedulerService.Instance.ChangeSchedule(RestartByTime, value, RestartByTimeMinutes);
            }
        }

        /// <summary>
        /// Минуты для перезагрузки
        /// </summary>
        public int RestartByTimeMinutes
        {
            get => Settings.RestartByTimeMinutes;
            set
            {
                Settings.RestartByTimeMinutes = value;
                WindowsSchedulerService.Instance.ChangeSchedule(RestartByTime, RestartByTimeHour, value);
            }
        }

        /// <summary>
        /// Игнорировать в логе сообщения о том, что пользователь запрещен потому что нет доступных рабочих мест
        /// </summary>
        public bool IgnoreInLogDisallowedWhenNoWorkplaces
        {
            get => Settings.IgnoreInLogDisallowedWhenNoWorkplaces;
            set
            {
                Settings.IgnoreInLogDisallowedWhenNoWorkplaces = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Игнорировать в логе сообщения о том, что пользователь запрещен потому что он заблокирован
        /// </summary>
        public bool IgnoreInLogDisallowedByUserAdministration
        {
            get => Settings.IgnoreInLogDisallowedByUserAdministration;
            set
            {
                Settings.IgnoreInLogDisallowedByUserAdministration = value;
                OnPropertyChanged();
            }
        }

        #endregion

        /// <summary>
        /// Версия локального сервера
        /// </summary>
        public string AppVersion { get; }

        /// <summary>
        /// Команда для кнопки "Начать трансляцию"
        /// </summary>
        public ICommand StartListeningCommand { get; }

        /// <summary>
        /// Команда для кнопки "Остановить трансляцию"
        /// </summary>
        public ICommand StopListeningCommand { get; }

        /// <summary>
        /// Команда для кнопки вставки ключа лицензии из файла
        /// </summary>
        public ICommand InsertLicenseKeyFromFileCommand { get; }

        /// <summary>
        /// Команда для кнопки "Добавить"
        /// </summary>
        public ICommand AddSubscribeItemCommand { get; }

        /// <summary>
        /// Команда для кнопки "Удалить"
        /// </summary>
        public ICommand RemoveSubscribeItemCommand { get; }

        /// <summary>
        /// Команда для кнопки копирования имени пользователя в буфер обмена
        /// </summary>
        public ICommand CopyClientNameToClipboardCommand => _copyClientNameToClipboardCommand ?? (
            _copyClientNameToClipboardCommand = new RelayCommand(o =>
            {
                // Clipboard.SetText can throw when another process holds the clipboard, and such
                // errors are shown to the user instead of escaping the command.
                try
                {
                    // Parameters that are not a Client are ignored silently.
                    if (o is Client client)
                        Clipboard.SetText(client.UserName);
                }
                catch (Exception exception)
                {
                    ShowException(exception);
                }
            }));

        public ICommand AddClientToWhiteListCommand => _addClientToWhiteListCommand ?? (_addClientToWhiteListCommand =
                                                           new RelayCommand(o =>
                                                           {
                                                               try
                                                               {
                                                                   if (o is Client client)
                                                                   {
                                                                       UserAdministration.AddToWhiteList(
                                                                           GetIpFromEndPoint(client.EndPoint),
                                                                           client.UserName);
                                                                   }
                                                               }
                                                               catch (Exception exception)
                                                               {
                                                                   ShowException(exception);
                                                               }
                                                           }));

        public ICommand AddClientToBlackListCommand => _addClientToBlackListCommand ?? (_addClientToBlackListCommand =
                                                           new RelayCommand(o =>
                                                           {
                                                               try
                                                               {
                                                                   if (o is Client client)
                                                                   {
                                                                       // Works the same way as the white-list command, with
                                                                       // the same IP extraction, but adds to the black
                                                                       // list.
                                                                       UserAdministration.AddToBlackList(
                                                                           GetIpFromEndPoint(client.EndPoint),
                                                                           client.UserName);
                                                                   }
                                                               }
                                                               catch (Exception exception)
                                                               {
                                                                   ShowException(exception);
                                                               }
                                                           }));

        /// <summary>
        /// Добавление сообщений в лог
        /// </summary>
        private void SendMessageToLog(string msg, LogColor logColor)
        {
            // Реализация для многопоточного доступа
            lock (_logLock)
            {
                // Добавим в список
                Logs.Add(new LogItem(DateTime.Now, msg, logColor));
                // если превысили допустимое количество - удалим первый
                while (Logs.Count > MaxLogItems)
                {
                    // Removing from the front drops the oldest entries. Once the cap is reached,
                    // each add removes exactly one item.
                    Logs.RemoveAt(0);
                }
            }
        }

        private void StartListening(object c)
        {
            // The buttons flip only after the server call returns, so an exception there leaves
            // the buttons unchanged.
            LicenseServer.Instance.StartListening();
            ChangeButtonsState(true);
        }

        private void StopListening(object c)
        {
            // As with starting, the button state changes only after the server has been asked to
            // stop.
            LicenseServer.Instance.StopListening();
            ChangeButtonsState(false);
        }

        /// <summary>
        /// Изменение состояния доступности кнопок "начать трансляцию" и "остановить трансляцию" в зависимости от того,
        /// происходит прослушивание или нет
        /// </summary>
        private void ChangeButtonsState(bool isStart)
        {
            // On start, StopIsEnabled=true disables port editing. On stop, StartIsEnabled=true
            // re-enables it. Each flag is set explicitly because neither setter changes the other
            // flag.
            StartIsEnabled = !isStart;
            StopIsEnabled = isStart;
        }

        /// <summary>
        /// Инициализация кода регистрации
        /// </summary>
        private void InitializeRegistrationKey()
        {
            var hd = Settings.HdDrive;
            // The disk saved in Settings may be null on first run, which gives the localized item
            // m3.
            CalculateRegistrationKey(hd);
        }

        private void CalculateRegistrationKey(HardDrive hardDrive)
        {
            // There are three outcomes. No disk or an empty Model gives item m3, a disk without a
            // serial gives m2, and otherwise the serial is encrypted. The model check comes first,
            // so a disk with a serial but no model still gets m3.
            if (hardDrive == null || string.IsNullOrEmpty(hardDrive.Model))
            {
                // Диск не выбран
                RegistrationKey = Localization.GetItem("m3");
            }
            else
            {
                // The serial is trimmed in GetHardDrives, so a serial made only of spaces becomes
                // empty and ends up here.
                if (string.IsNullOrEmpty(hardDrive.SerialNo))
                {
                    // Серийный номер не получен
                    RegistrationKey = Localization.GetItem("m2");
                }
                else
                    RegistrationKey = Crypto.Encrypt(
                        "ObdeDex", hardDrive.SerialNo,
                        "LanleTro", "SHA1", 3, "IV_PLACEHOLDER16", 256);
            }
        }

        private void InsertLicenseKeyFromFile(object o)
        {
            // Only .txt files are offered. The filter text comes from localization item h37.
            var ofd = new OpenFileDialog
            {
                Multiselect = false,
                Filter = Localization.GetItem("h37") + "|*.txt"
            };
            // ShowDialog returns a nullable bool. Cancel gives false, and null is treated as false
            // too, so nothing is read.
            if (ofd.ShowDialog().GetValueOrDefault(false))
            {
                try
                {
                    // ReadLines is lazy, so FirstOrDefault reads only the first line and then
                    // releases the file. An empty file or empty first line leaves ActivationKey
                    // unchanged.
                    var key = File.ReadLines(ofd.FileName).FirstOrDefault();
                    if (!string.IsNullOrEmpty(key))
                        ActivationKey = key;
                }
                catch (Exception exception)
                {
                    ShowException(exception);
                    Statistic.SendException(exception);
                }
            }
        }

        private void AddSubscribeItem(object o)
        {
            // C ключом, который проверяется в интернете

            if (string.IsNullOrEmpty(ActivationKey))
            {
                // An empty key never reaches LicenseStorage. The user only sees the localized
                // message m4.
                MessageBox.Show(Localization.GetItem("m4"), Localization.GetItem("h1"), MessageBoxButton.OK,
                    MessageBoxImage.Asterisk);
            }
            else
            {
                // The key is saved only when LicenseStorage accepts it, so rejected keys are not
                // reloaded on the next start.
                if (LicenseStorage.Instance.AddLicense(ActivationKey, false))
                    Settings.SaveLicenseKey(ActivationKey);
            }
        }

        private static void RemoveSubscribeItem(object o)
        {
            // The parameter is the selected LicenseInfo. Anything else, or a No answer, leaves the
            // storage untouched.
            if (!(o is LicenseInfo licenseInfo)) return;
            var dialog = MessageBox.Show(Localization.GetItem("m5"), Localization.GetItem("h1"),
                MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (dialog != MessageBoxResult.Yes) return;

            LicenseStorage.Instance.RemoveLicense(licenseInfo);
            // Once the license is removed, the server is asked to check its client connections
            // again.
            LicenseServer.Instance.CheckClientsConnection();
        }

        /// <summary>
        /// Получение списка IP-адресов машины. Нужен для определения ошибки подключения
        /// к серверу, указанного в настройках
        /// </summary>
        private static List<string> GetCurrentMachineIps()
        {
            // Errors are reported and the addresses gathered so far are returned. The result is
            // never null and may be empty.
            var result = new List<string>();
            try
            {
                var entry = Dns.GetHostEntry(Dns.GetHostName());
                foreach (var ip in entry.AddressList)
                {
                    if (ip.AddressFamily == AddressFamily.InterNetwork) // только IPv4
                        result.Add(ip.MapToIPv4().ToString());
                }
            }
            catch (Exception exception)
            {
                Statistic.SendException(exception);
            }

            return result;
        }

        /// <summary>
        /// Получение списка жестких дисков через WMI
        /// </summary>
        private static List<HardDrive> GetHardDrives()
        {
            var result = new List<HardDrive>();
            try
            {
                using (var searcher = new ManagementObjectSearcher("SELECT Model, InterfaceType, SerialNumber FROM Win32_DiskDrive"))
                using (var drives = searcher.Get())
                {
                    foreach (var drive in drives)
                    {
                        // Missing WMI properties become null. Only SerialNumber is trimmed of
                        // surrounding whitespace.
                        result.Add(new HardDrive
                        {
                            Model = drive["Model"]?.ToString(),
                            Type = drive["InterfaceType"]?.ToString(),
                            SerialNo = drive["SerialNumber"]?.ToString().Trim()
                        });
                    }
                }
            }
            catch (Exception exception)
            {
                Statistic.SendException(exception);
                // Any WMI failure discards the partial results, so callers get either every disk
                // found or none.
                result.Clear();
            }

            return result;
        }

        private static string GetIpFromEndPoint(string endPoint)
        {
            if (string.IsNullOrEmpty(endPoint))
                return string.Empty;

            var portDelimiterIndex = endPoint.LastIndexOf(':');
            return portDelimiterIndex > 0 ? endPoint.Substring(0, portDelimiterIndex) : endPoint;
        }

        private static void RegisterInStartup(bool isChecked)
        {
            try
            {
                using (var key = Registry.CurrentUser.OpenSubKey(
                    @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", true))
                {
                    // OpenSubKey returns null when the Run key does not exist, and then nothing is
                    // written.
                    if (key == null) return;
                    if (isChecked)
                    {
                        key.SetValue("ObdeDex",
                            Path.Combine(Constants.ApplicationFolder, "ObdeDex.exe"));
                    }
                    else if (key.GetValue("ObdeDex") != null)
                    {
                        // The value is deleted only when present, because DeleteValue throws for a
                        // missing value.
                        key.DeleteValue("ObdeDex");
                    }
                }
            }
            catch (Exception exception)
            {
                // Registry errors are shown to the user and also reported, but they do not stop
                // the constructor.
                ShowException(exception);
                Statistic.SendException(exception);
            }
        }

        private static void ExtractKillProcessBatchFile()
        {
            try
            {
                var filePath = Path.Combine(Constants.ApplicationFolder, "KillServerProcess.bat");
                // An existing file is left untouched, so the batch file is written from the
                // embedded resource only when it is missing.
                if (!File.Exists(filePath))
                    File.WriteAllText(filePath, Resources.KillServerProcess);
            }
            catch (Exception exception)
            {
                ShowException(exception);
            }
        }
    }
}
