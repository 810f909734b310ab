/*
 * Keeps the license server settings as one XML tree in memory, read from the settings file on
 * first use of the class and written back in full after every change. Getters read elements of the
 * tree and fall back to a default when an element is absent. Setters and the key methods change
 * the tree and call Save while holding the Sync lock, so reads and writes from several threads do
 * not overlap. Failures to read or write the file are reported through Statistic, and the
 * in-memory values stay in use.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using ObdeDex.Models;

namespace ObdeDex.Helpers
{
    /// <summary>
    /// Настройки сервера лицензий. Хранятся в файле LicenseServer.xml в папке настроек
    /// и записываются при каждом изменении
    /// </summary>
    public static class Settings
    {
        private const string FileName = "LicenseServer.xml";
        private const string LicenseKeysElement = "LicenseKeys";
        private const string LicenseKeyElement = "Key";

        /// <summary>
        /// Guards _root, and every call to Save is made from inside this lock.
        /// </summary>
        private static readonly object Sync = new object();
        /// <summary>
        /// Root of the settings tree. Load replaces the whole element rather than changing it.
        /// </summary>
        private static XElement _root;

        static Settings()
        {
            // Runs before the first access to any member, so every getter sees either the file
            // contents or the defaults.
            Load();
        }

        /// <summary>
        /// Номер порта
        /// </summary>
        public static int Port
        {
            // A missing element casts to null and gives the default 7436. Content that is not a
            // number makes the cast throw FormatException.
            get => (int?)GetElement(nameof(Port)) ?? 7436;
            set => SetValue(nameof(Port), value);
        }

        /// <summary>
        /// Жесткий диск, по серийному номеру которого получается код регистрации
        /// </summary>
        public static HardDrive HdDrive
        {
            get
            {
                // Null when no drive was stored. If a stored drive lacks a child element, that
                // property is null.
                var element = GetElement(nameof(HdDrive));
                if (element == null)
                    return null;
                return new HardDrive
                {
                    Model = (string)element.Element(nameof(HardDrive.Model)),
                    Type = (string)element.Element(nameof(HardDrive.Type)),
                    SerialNo = (string)element.Element(nameof(HardDrive.SerialNo))
                };
            }
            set
            {
                lock (Sync)
                {
                    // Removing first keeps at most one HdDrive element. A null value just clears
                    // it, and the file is saved either way.
                    _root.Element(nameof(HdDrive))?.Remove();
                    if (value != null)
                        _root.Add(new XElement(nameof(HdDrive),
                            new XElement(nameof(HardDrive.Model), value.Model),
                            new XElement(nameof(HardDrive.Type), value.Type),
                            new XElement(nameof(HardDrive.SerialNo), value.SerialNo)));
                    Save();
                }
            }
        }

        /// <summary>
        /// Запускать прослушивание при запуске программы
        /// </summary>
        public static bool StartListeningOnStartup
        {
            get => GetFlag(nameof(StartListeningOnStartup));
            set => SetValue(nameof(StartListeningOnStartup), value);
        }

        /// <summary>
        /// Запускать с Windows
        /// </summary>
        public static bool LoadWithWindows
        {
            get => GetFlag(nameof(LoadWithWindows));
            set => SetValue(nameof(LoadWithWindows), value);
        }

        /// <summary>
        /// Использовать вспомогательное приложение для сворачивания в трей
        /// </summary>
        public static bool UseHelperApplication
        {
            get => GetFlag(nameof(UseHelperApplication));
            set => SetValue(nameof(UseHelperApplication), value);
        }

        /// <summary>
        /// При запуске свернуть в трей
        /// </summary>
        public static bool HideToTrayOnStartup
        {
            get => GetFlag(nameof(HideToTrayOnStartup));
            set => SetValue(nameof(HideToTrayOnStartup), value);
        }

        /// <summary>
        /// Перезагружать программу по расписанию
        /// </summary>
        public static bool RestartByTime
        {
            get => GetFlag(nameof(RestartByTime));
            set => SetValue(nameof(RestartByTime), value);
        }

        /// <summary>
        /// Часы для перезагрузки
        /// </summary>
        public static int RestartByTimeHour
        {
            // An absent value gives 0, so a schedule with no stored time means hour 0, minute 0.
            get => (int?)GetElement(nameof(RestartByTimeHour)) ?? 0;
            set => SetValue(nameof(RestartByTimeHour), value);
        }

        /// <summary>
        /// Минуты для перезагрузки
        /// </summary>
        public static int RestartByTimeMinutes
        {
            get => (int?)GetElement(nameof(RestartByTimeMinutes)) ?? 0;
            set => SetValue(nameof(RestartByTimeMinutes), value);
        }

        /// <summary>
        /// Не писать в лог отказы из-за отсутствия свободных рабочих мест
        /// </summary>
        public static bool IgnoreInLogDisallowedWhenNoWorkplaces
        {
            get => GetFlag(nameof(IgnoreInLogDisallowedWhenNoWorkplaces));
            set => SetValue(nameof(IgnoreInLogDisallowedWhenNoWorkplaces), value);
        }

        /// <summary>
        /// Не писать в лог отказы пользователям, запрещенным списками
        /// </summary>
        public static bool IgnoreInLogDisallowedByUserAdministration
        {
            get => GetFlag(nameof(IgnoreInLogDisallowedByUserAdministration));
            set => SetValue(nameof(IgnoreInLogDisallowedByUserAdministration), value);
        }

        /// <summary>
        /// Сохраненные ключи активации
        /// </summary>
        public static List<string> GetSavedLicenseKeys()
        {
            // Builds a new list on each call. With no LicenseKeys element the list is empty rather
            // than null.
            lock (Sync)
                return _root.Element(LicenseKeysElement)?.Elements(LicenseKeyElement).Select(k => k.Value).ToList()
                       ?? new List<string>();
        }

        /// <summary>
        /// Сохранить ключ активации
        /// </summary>
        /// <param name="key">Ключ активации</param>
        public static void SaveLicenseKey(string key)
        {
            lock (Sync)
            {
                var keys = _root.Element(LicenseKeysElement);
                // The container element is created when the first key is saved.
                if (keys == null)
                    _root.Add(keys = new XElement(LicenseKeysElement));
                // No check is made for an equal key, so saving the same key twice stores it twice,
                // and RemoveLicenseKey then deletes both copies.
                keys.Add(new XElement(LicenseKeyElement, key));
                Save();
            }
        }

        /// <summary>
        /// Удалить сохраненный ключ активации
        /// </summary>
        /// <param name="key">Ключ активации</param>
        public static void RemoveLicenseKey(string key)
        {
            lock (Sync)
            {
                // Removes every Key element whose text equals key, and saves even when none
                // matched.
                _root.Element(LicenseKeysElement)?.Elements(LicenseKeyElement).Where(k => k.Value == key).Remove();
                Save();
            }
        }

        /// <summary>
        /// Прочитать настройки из файла
        /// </summary>
        internal static void Load()
        {
            lock (Sync)
            {
                // Starting from an empty Settings element means a missing or unreadable file
                // leaves every getter on its default instead of reading a null tree.
                _root = new XElement("Settings");
                try
                {
                    if (File.Exists(FilePath))
                        _root = XElement.Load(FilePath);
                }
                catch (Exception exception)
                {
                    Statistic.SendException(exception);
                }
            }
        }

        /// <summary>
        /// Built on each use from Constants.SettingsFolder.
        /// </summary>
        private static string FilePath => Path.Combine(Constants.SettingsFolder, FileName);

        private static XElement GetElement(string name)
        {
            lock (Sync)
                return _root.Element(name);
        }

        /// <summary>
        /// An absent element reads as false, so every flag is off until it is set.
        /// </summary>
        private static bool GetFlag(string name) => (bool?)GetElement(name) ?? false;

        private static void SetValue(string name, object value)
        {
            lock (Sync)
            {
                // Creates the element when it is absent or replaces its value, then writes the
                // file.
                _root.SetElementValue(name, value);
                Save();
            }
        }

        private static void Save()
        {
            try
            {
                // Writes the whole tree. On failure the exception is reported, and the change
                // exists only in memory until a later save succeeds.
                _root.Save(FilePath);
            }
            catch (Exception exception)
            {
                Statistic.SendException(exception);
            }
        }
    }
}
