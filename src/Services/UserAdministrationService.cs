/*
 * Keeps a white list and a black list of User entries, loads them from UserAdministration.xml in
 * the settings folder when constructed, and rewrites that file whenever either list or any entry
 * in it changes. Changes reach the file through two handlers: CollectionChanged on each list, and
 * PropertyChanged on each User. The list handler attaches and detaches the entry handler as items
 * come and go. Server threads call IsAllowed, which never touches the observable collections and
 * reads array snapshots under a lock instead. SaveChanges replaces those snapshots before it
 * writes the file.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using ObdeDex.Helpers;
using ObdeDex.Models;

namespace ObdeDex.Services
{
    /// <summary>
    /// Администрирование пользователей: белый и черный списки.
    /// Хранятся в файле UserAdministration.xml в папке настроек
    /// </summary>
    public sealed class UserAdministrationService
    {
        private const string FileName = "UserAdministration.xml";

        /// <summary>
        /// ExecutionAndPublication runs the constructor once, even when several threads read
        /// Instance first. The constructor is internal, so other instances can exist, and they all
        /// load and save the same file.
        /// </summary>
        private static readonly Lazy<UserAdministrationService> LazyInstance =
            new Lazy<UserAdministrationService>(() => new UserAdministrationService(), LazyThreadSafetyMode.ExecutionAndPublication);

        /// <summary>
        /// Guards only the two snapshot fields. The observable collections themselves are not
        /// locked.
        /// </summary>
        private readonly object _sync = new object();

        // Копии списков для потоков сервера, обновляются при каждом изменении
        private User[] _whiteListSnapshot = new User[0];
        /// <summary>
        /// Both arrays are always replaced whole and never modified, so a reader that took a
        /// reference keeps a consistent list.
        /// </summary>
        private User[] _blackListSnapshot = new User[0];

        /// <summary>
        /// Инициализация класса <see cref="UserAdministrationService"/> с загрузкой списков из файла
        /// </summary>
        internal UserAdministrationService()
        {
            // Both collections are created before loading so that Fill always has a target, even
            // when the file is missing or fails to parse.
            WhiteList = new ObservableCollection<User>();
            BlackList = new ObservableCollection<User>();
            // A read or parse failure is reported and swallowed, so the service still starts.
            // Entries filled before the failure stay; for example, the white list remains loaded
            // if the black list element is bad.
            try
            {
                // With no file, both lists stay empty and nothing is written until the first
                // change.
                if (File.Exists(FilePath))
                {
                    var root = XElement.Load(FilePath);
                    // A missing WhiteList or BlackList element gives a null XElement, which Fill
                    // treats as an empty list.
                    Fill(WhiteList, root.Element(nameof(WhiteList)));
                    Fill(BlackList, root.Element(nameof(BlackList)));
                }
            }
            catch (Exception exception)
            {
                Statistic.SendException(exception);
            }

            // Loading raises no save, so the snapshots are built here once to cover the loaded
            // entries.
            UpdateSnapshots();
            // The handlers are attached only after loading. Otherwise each Add in Fill would
            // rewrite the file that is still being read.
            WhiteList.CollectionChanged += OnListChanged;
            BlackList.CollectionChanged += OnListChanged;
        }

        /// <summary>Экземпляр</summary>
        public static UserAdministrationService Instance => LazyInstance.Value;

        /// <summary>
        /// Белый список: если в нем есть записи, доступ разрешен только им
        /// </summary>
        public ObservableCollection<User> WhiteList { get; }

        /// <summary>
        /// Черный список: доступ запрещен
        /// </summary>
        public ObservableCollection<User> BlackList { get; }

        /// <summary>
        /// Добавить пользователя в белый список
        /// </summary>
        /// <param name="ip">IP-адрес</param>
        /// <param name="userName">Имя пользователя</param>
        public void AddToWhiteList(string ip, string userName) => Add(WhiteList, ip, userName);

        /// <summary>
        /// Добавить пользователя в черный список
        /// </summary>
        /// <param name="ip">IP-адрес</param>
        /// <param name="userName">Имя пользователя</param>
        public void AddToBlackList(string ip, string userName) => Add(BlackList, ip, userName);

        /// <summary>
        /// Разрешен ли доступ пользователю
        /// </summary>
        /// <param name="userName">Имя пользователя</param>
        /// <param name="endPoint">Адрес клиента</param>
        public bool IsAllowed(string userName, string endPoint)
        {
            // The lock covers only copying the two references. Matching then runs outside it on
            // arrays that no later change can alter.
            User[] whiteList, blackList;
            lock (_sync)
            {
                whiteList = _whiteListSnapshot;
                blackList = _blackListSnapshot;
            }

            // The black list wins: any non-empty entry that matches refuses access, even when the
            // same user is also white-listed.
            if (blackList.Any(u => !u.IsEmpty && u.IsMatch(userName, endPoint)))
                return false;
            // The white list restricts only when it has at least one non-empty entry. For example,
            // a list holding just an empty User gives Count 0, so everyone not black-listed
            // passes.
            var filledWhiteList = whiteList.Where(u => !u.IsEmpty).ToList();
            return filledWhiteList.Count == 0 || filledWhiteList.Any(u => u.IsMatch(userName, endPoint));
        }

        /// <summary>
        /// Read on every load and save, so it uses the current value of Constants.SettingsFolder.
        /// </summary>
        private static string FilePath => Path.Combine(Constants.SettingsFolder, FileName);

        /// <summary>
        /// Subscribes each loaded user here, because OnListChanged is not yet attached and would
        /// not do it. Elements not named User are ignored.
        /// </summary>
        private void Fill(ObservableCollection<User> list, XElement xList)
        {
            if (xList == null)
                return;
            foreach (var xUser in xList.Elements("User"))
            {
                var user = User.GetFromXElement(xUser);
                user.PropertyChanged += OnUserChanged;
                list.Add(user);
            }
        }

        private static void Add(ObservableCollection<User> list, string ip, string userName)
        {
            if (list.Any(u => u.Ip == ip && u.UserName == userName))
                return;
            list.Add(new User { Ip = ip, UserName = userName });
        }

        /// <summary>
        /// Removed entries are unsubscribed so their later edits no longer save. Added entries are
        /// subscribed so that editing a single field saves.
        /// </summary>
        private void OnListChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.OldItems != null)
                foreach (User user in e.OldItems)
                    user.PropertyChanged -= OnUserChanged;
            if (e.NewItems != null)
                foreach (User user in e.NewItems)
                    user.PropertyChanged += OnUserChanged;
            // Every collection change, including Add, Remove and Clear, rewrites the whole file.
            SaveChanges();
        }

        private void OnUserChanged(object sender, PropertyChangedEventArgs e)
        {
            SaveChanges();
        }

        /// <summary>
        /// ToArray copies the current items. The new arrays are published under the same lock that
        /// IsAllowed reads them with.
        /// </summary>
        private void UpdateSnapshots()
        {
            lock (_sync)
            {
                _whiteListSnapshot = WhiteList.ToArray();
                _blackListSnapshot = BlackList.ToArray();
            }
        }

        /// <summary>
        /// The snapshots are updated before the write, so IsAllowed sees the change even when
        /// saving the file fails.
        /// </summary>
        private void SaveChanges()
        {
            UpdateSnapshots();
            try
            {
                // Entries with IsEmpty set are left out of the file. They stay in memory but are
                // gone after the next load.
                new XElement("UserAdministration",
                        new XElement(nameof(WhiteList), WhiteList.Where(u => !u.IsEmpty).Select(u => u.ToXElement())),
                        new XElement(nameof(BlackList), BlackList.Where(u => !u.IsEmpty).Select(u => u.ToXElement())))
                    .Save(FilePath);
            }
            catch (Exception exception)
            {
                // Write errors are reported and swallowed, so a failed save never reaches the code
                // that changed the list.
                Statistic.SendException(exception);
            }
        }
    }
}
