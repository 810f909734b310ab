/*
 * Keeps the list of decoded licenses and, for each product license type, a workplace entry holding
 * a seat limit and a count of connected users. AddLicense decodes a Base64 activation key into a
 * LicenseInfo, appends it and recounts seat limits. Removals, a registration-key change and a
 * one-minute timer that finds expired licenses also end in CalculateWorkplacesCount.
 * TryAcquireWorkplace and ProcessClientDisconnect move the connected-user counters up and down.
 * Both collections and the key are guarded by _sync, while message boxes, logging, Dispose and
 * events run after the lock is released.
 */
namespace ObdeDex.Services
{
    using System;
    using System.Collections.ObjectModel;
    using System.Linq;
    using System.Text;
    using System.Windows;
    using System.Windows.Data;
    using System.Windows.Threading;
    using JetBrains.Annotations;
    using Enums;
    using Helpers;
    using Models;
    using Timer = System.Timers.Timer;
    using Localization = Helpers.Localization;

    /// <summary>Хранилище списка лицензий и пересчитанных рабочих мест</summary>
    public sealed class LicenseStorage
    {
        /// <summary>
        /// ExecutionAndPublication lets only one thread run the private constructor, so every
        /// caller of Instance shares one timer and one pair of collections.
        /// </summary>
        private static readonly Lazy<LicenseStorage> LazyInstance =
            new Lazy<LicenseStorage>(() => new LicenseStorage(), System.Threading.LazyThreadSafetyMode.ExecutionAndPublication);

        /// <summary>
        /// AddLicense starts this timer, and RemoveLicense stops it when the list becomes empty, so
        /// no checks run while there is nothing to check.
        /// </summary>
        private readonly Timer _checkTimer;
        /// <summary>
        /// Guards Licenses, Workplaces, the workplace counters and _currentRegistrationKey. WPF
        /// bindings also take this lock through EnableCollectionSynchronization.
        /// </summary>
        private readonly object _sync = new object();

        private LicenseStorage()
        {
            Workplaces = new ObservableCollection<ProductWorkplace>();
            // Creates one entry per value of ProductLicenseType, including All. Nothing else in
            // this class adds to or removes from Workplaces, so lookups by type search this fixed
            // set.
            foreach (var licenseType in Enum.GetValues(typeof(ProductLicenseType)))
                Workplaces.Add(new ProductWorkplace((ProductLicenseType)licenseType));

            Licenses = new ObservableCollection<LicenseInfo>();
            // Lets WPF read and track Licenses from non-UI threads, such as the timer thread, by
            // locking on _sync around its own access.
            BindingOperations.EnableCollectionSynchronization(Licenses, _sync);

            // At 60000 ms, LicenseChecker fires once a minute on a thread-pool thread while the
            // timer is enabled, and AutoReset keeps it repeating.
            _checkTimer = new Timer(60000) { AutoReset = true };
            _checkTimer.Elapsed += LicenseChecker;

            AutoRemoveIfExpired = false;
        }

        /// <summary>Экземпляр</summary>
        public static LicenseStorage Instance => LazyInstance.Value;

        /// <summary>Лицензии</summary>
        public ObservableCollection<LicenseInfo> Licenses { get; }

        /// <summary>Рабочие места</summary>
        public ObservableCollection<ProductWorkplace> Workplaces { get; }

        /// <summary>Текущий регистрационный номер</summary>
        public string CurrentRegistrationKey
        {
            get
            {
                lock (_sync)
                    return _currentRegistrationKey;
            }
            set
            {
                LicenseInfo[] licensesSnapshot;
                lock (_sync)
                {
                    // Because of the ordinal comparison, setting the same key again does nothing:
                    // there is no recount, no log entry and no RegistrationKeyChanged event.
                    if (string.Equals(_currentRegistrationKey, value, StringComparison.Ordinal))
                        return;
                    _currentRegistrationKey = value;
                    licensesSnapshot = Licenses.ToArray();
                    // A key change resets every connected-user counter to zero, so seats held
                    // before the change no longer count against the new limits.
                    foreach (var wp in Workplaces)
                        wp.ConnectedUsersCount = 0;
                }

                // The new key is pushed to each license outside the lock but before the recount,
                // so CalculateWorkplacesCount reads licenses that already carry it.
                foreach (var licenseInfo in licensesSnapshot)
                    licenseInfo.CurrentRegistrationKey = value;
                CalculateWorkplacesCount();
                DiagnosticLog.Info($"изменен регистрационный ключ, лицензий пересчитано: {licensesSnapshot.Length}");
                RegistrationKeyChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>Автоматически удалять лицензию если дата продления меньше текущей</summary>
        public bool AutoRemoveIfExpired { get; set; }

        /// <summary>Получить лицензию по индексу</summary>
        public LicenseInfo this[int index]
        {
            get
            {
                lock (_sync)
                    return Licenses[index];
            }
        }

        /// <summary>Событие изменения регистрационного ключа</summary>
        public static event EventHandler RegistrationKeyChanged;

        /// <summary>Событие удаления лицензии</summary>
        public static event EventHandler LicenseRemoved;

        /// <summary>Добавить лицензию</summary>
        public bool AddLicense([NotNull] string encryptedLicense, bool isOnLoading)
        {
            bool isDuplicate;
            // A duplicate is an exact match of the encoded activation key, and it is rejected
            // before any decoding.
            lock (_sync)
                isDuplicate = Licenses.Any(li => li.LicenseActivationKey == encryptedLicense);
            if (isDuplicate)
            {
                // When stored keys are loaded at startup, a duplicate is dropped silently; only a
                // manual add shows the warning.
                if (!isOnLoading)
                {
                    ViewHelpers.ShowMessage(Localization.GetItem("m22"), MessageBoxImage.Exclamation);
                }

                return false;
            }

            // A null result means the key could not be decoded, and GetLicenseInfoFromActiveKey
            // has already shown the matching error.
            var licenseInfo = GetLicenseInfoFromActiveKey(encryptedLicense);
            if (licenseInfo == null)
                return false;

            // Если лицензия просрочена, то нужно уведомить но не удалять
            if (licenseInfo.IsExpired && !isOnLoading)
            {
                ViewHelpers.ShowMessage(Localization.GetItem("m23"), MessageBoxImage.Exclamation);
            }

            // An expired license is still added to the list, but CalculateWorkplacesCount gives it
            // no seats.
            lock (_sync)
                Licenses.Add(licenseInfo);
            DiagnosticLog.Info($"добавлена лицензия: продукт={licenseInfo.ProductType} мест={licenseInfo.WorkplaceCount} " +
                               $"начало={licenseInfo.StartDate:yyyy-MM-dd} период={licenseInfo.PeriodInMonth} мес статус={licenseInfo.Status} " +
                               (isOnLoading ? "(при запуске)" : "(вручную)"));

            CalculateWorkplacesCount();

            // Each add makes sure the one-minute check is running; enabling a timer that is
            // already running changes nothing.
            _checkTimer.Enabled = true;

            return true;
        }

        /// <summary>Удалить лицензию</summary>
        public void RemoveLicense([CanBeNull] LicenseInfo licenseInfo)
        {
            // A null license, or one that is not in the list, is ignored, and its stored key is
            // left as it is.
            if (licenseInfo == null)
                return;
            int index;
            lock (_sync)
                index = Licenses.IndexOf(licenseInfo);
            if (index < 0)
                return;

            // The key is removed from settings first, then the in-memory entry, and then seats are
            // recounted, because RemoveLicense(int) does not recount on its own.
            Settings.RemoveLicenseKey(licenseInfo.LicenseActivationKey);
            RemoveLicense(index);
            CalculateWorkplacesCount();
        }

        /// <summary>Удалить лицензию активного ключа по индексу в наборе</summary>
        public void RemoveLicense(int index)
        {
            LicenseInfo removed;
            bool isEmpty;
            int remainingCount;
            lock (_sync)
            {
                // An out-of-range index returns with no side effects. Checking it inside the lock
                // keeps the index valid for the RemoveAt that follows.
                if (index < 0 || index >= Licenses.Count)
                    return;
                removed = Licenses[index];
                Licenses.RemoveAt(index);
                remainingCount = Licenses.Count;
                isEmpty = remainingCount == 0;
            }

            // Dispose, logging and the event all run after the lock is released, so their handlers
            // never run while _sync is held.
            removed.Dispose();
            DiagnosticLog.Info($"удалена лицензия: продукт={removed.ProductType} мест={removed.WorkplaceCount} " +
                               $"статус={removed.Status} осталось лицензий={remainingCount}");
            // Turning the timer off when the last license is removed pairs with AddLicense turning
            // it on.
            if (isEmpty)
                _checkTimer.Enabled = false;
            LicenseRemoved?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>Узнать, есть ли свободные рабочие места данного продукта.
        /// Если они есть - то занять место</summary>
        /// <param name="licenseType">Тип продукта, для которого проверяем свободность</param>
        /// <returns>Рабочее место, которое было занято, null - если свободного места нет</returns>
        public ProductWorkplace TryAcquireWorkplace(ProductLicenseType licenseType)
        {
            // The search and the increment happen under one lock, so two callers cannot both take
            // the last free seat.
            lock (_sync)
            {
                var wp = FindFreeWorkplace(licenseType);
                if (wp == null)
                    return null;
                wp.ConnectedUsersCount++;
                return wp;
            }
        }

        /// <summary>Обработать событие отключения клиента</summary>
        public void ProcessClientDisconnect(Client client)
        {
            if (client == null)
                return;
            lock (_sync)
            {
                // Decrements the entry whose type equals client.ClientProduct, never below zero;
                // if that counter is already zero, nothing changes.
                var wp = Workplaces.FirstOrDefault(x => x.ProductLicenseType == client.ClientProduct);
                if (wp != null && wp.ConnectedUsersCount > 0)
                    wp.ConnectedUsersCount--;
            }
        }

        /// <summary>Отчет по рабочим местам для лога</summary>
        public string GetWorkplacesReport()
        {
            var report = new StringBuilder();
            lock (_sync)
            {
                foreach (var wp in Workplaces)
                {
                    if (report.Length > 0)
                        report.Append(' ');
                    // Writes each entry as type=connected/limit, separated by spaces; for example,
                    // All=2/5 followed by " лицензий=3" when three licenses are loaded.
                    report.Append(wp.ProductLicenseType).Append('=').Append(wp.ConnectedUsersCount).Append('/').Append(wp.MaxWorkplaceCount);
                }
                return $"{report} лицензий={Licenses.Count}";
            }
        }

        /// <summary>Привести счетчик подключений в допустимый диапазон</summary>
        public void NormalizeWorkplace(ProductWorkplace workplace)
        {
            if (workplace == null)
                return;
            lock (_sync)
            {
                // Clamps the counter into the range 0..MaxWorkplaceCount, which matters after a
                // recount lowers the limit: 7 connected with a limit of 5 becomes 5, and -1
                // becomes 0.
                if (workplace.ConnectedUsersCount > workplace.MaxWorkplaceCount)
                    workplace.ConnectedUsersCount = workplace.MaxWorkplaceCount;
                if (workplace.ConnectedUsersCount < 0)
                    workplace.ConnectedUsersCount = 0;
            }
        }

        /// <summary>Остановить проверку лицензий и освободить лицензии</summary>
        public void Shutdown()
        {
            // Stops the timer first, then disposes each license from a snapshot; the entries
            // themselves stay in Licenses.
            _checkTimer.Stop();
            _checkTimer.Elapsed -= LicenseChecker;
            _checkTimer.Dispose();
            LicenseInfo[] snapshot;
            lock (_sync)
                snapshot = Licenses.ToArray();
            foreach (var licenseInfo in snapshot)
                licenseInfo.Dispose();
        }

        /// <summary>
        /// Holds 1 while LicenseChecker runs and 0 otherwise, and changes only through
        /// Interlocked.Exchange.
        /// </summary>
        private int _licenseCheckerRunning;

        /// <summary>
        /// Read and written only under _sync through the CurrentRegistrationKey property.
        /// </summary>
        private string _currentRegistrationKey;

        /// <summary>
        /// Runs with _sync held by TryAcquireWorkplace. It tries the entry of the requested type
        /// first, then falls back to the All entry; an entry qualifies only if its limit is above
        /// zero and a seat is left. For example, if the product entry is full at 2/2 and All is at
        /// 1/3, All is returned.
        /// </summary>
        private ProductWorkplace FindFreeWorkplace(ProductLicenseType licenseType)
        {
            var result = Workplaces.FirstOrDefault(wp => wp.ProductLicenseType == licenseType);
            if (result != null && result.MaxWorkplaceCount > 0 && result.ConnectedUsersCount < result.MaxWorkplaceCount)
                return result;
            result = Workplaces.FirstOrDefault(wp => wp.ProductLicenseType == ProductLicenseType.All);
            if (result != null && result.MaxWorkplaceCount > 0 && result.ConnectedUsersCount < result.MaxWorkplaceCount)
                return result;

            return null;
        }

        /// <summary>
        /// The decoded text must split on '$' into exactly five parts: part 1 is a date written
        /// day.month.year, part 2 the period, part 3 a ProductLicenseType name, and part 4 the
        /// workplace count. Each part that fails shows its own message, parse exceptions also go to
        /// Statistic, and null is returned.
        /// </summary>
        [CanBeNull]
        private LicenseInfo GetLicenseInfoFromActiveKey(string activeKey)
        {
            var sa = Crypto.Base64Decode(activeKey).Split('$');

            if (sa.Length != 5)
            {
                ViewHelpers.ShowMessage(Localization.GetItem("m24"), MessageBoxImage.Error);
                return null;
            }

            DateTime startDt;
            try
            {
                var sDt = sa[1].Split('.');
                // The date parts are read in reverse, so "d.M.yyyy" becomes new DateTime(year,
                // month, day); fewer than three parts or an impossible date throws and leads to
                // the date error.
                startDt = new DateTime(int.Parse(sDt[2]), int.Parse(sDt[1]), int.Parse(sDt[0]));
            }
            catch (Exception ex)
            {
                ViewHelpers.ShowMessage(Localization.GetItem("m25"), MessageBoxImage.Error);
                Statistic.SendException(ex);
                return null;
            }

            int p;
            try
            {
                p = int.Parse(sa[2]);
            }
            catch (Exception ex)
            {
                ViewHelpers.ShowMessage(Localization.GetItem("m26"), MessageBoxImage.Error);
                Statistic.SendException(ex);
                return null;
            }

            ProductLicenseType pt;
            try
            {
                // Enum.Parse is case-sensitive here and also accepts numeric strings.
                pt = (ProductLicenseType)Enum.Parse(typeof(ProductLicenseType), sa[3]);
            }
            catch (Exception ex)
            {
                ViewHelpers.ShowMessage(Localization.GetItem("m27"), MessageBoxImage.Error);
                Statistic.SendException(ex);
                return null;
            }

            int wc;
            try
            {
                wc = int.Parse(sa[4]);
            }
            catch (Exception ex)
            {
                ViewHelpers.ShowMessage(Localization.GetItem("m28"), MessageBoxImage.Error);
                Statistic.SendException(ex);
                return null;
            }

            // The license takes the current registration key when it is created; a later key
            // change reaches it through the CurrentRegistrationKey setter.
            return new LicenseInfo(CurrentRegistrationKey, activeKey, p, pt, startDt, wc);
        }

        /// <summary>Метод проверяет активность лицензий</summary>
        private void LicenseChecker(object sender, System.Timers.ElapsedEventArgs e)
        {
            // Elapsed can fire on a new thread-pool thread while an earlier run is still working,
            // so the flag makes an overlapping tick return at once.
            if (System.Threading.Interlocked.Exchange(ref _licenseCheckerRunning, 1) == 1)
                return;
            try
            {
                LicenseInfo[] currentLicenses;
                lock (_sync)
                    currentLicenses = Licenses.ToArray();
                // AutoRemoveIfExpired is read once, so a single run treats every license the same
                // way.
                var autoRemove = AutoRemoveIfExpired;
                var recalculateRequired = false;
                foreach (var licenseInfo in currentLicenses)
                {
                    if (!licenseInfo.IsExpired)
                        continue;
                    recalculateRequired = true;
                    if (!autoRemove)
                        continue;
                    int index;
                    // The index is looked up again because the list may have changed since the
                    // snapshot, and a license that is already gone is skipped.
                    lock (_sync)
                        index = Licenses.IndexOf(licenseInfo);
                    if (index >= 0)
                        RemoveLicense(index);
                }

                // Even without auto-removal, an expired license triggers a recount so it stops
                // contributing seats.
                if (recalculateRequired)
                    CalculateWorkplacesCount();
            }
            catch (Exception ex)
            {
                // Exceptions are reported and swallowed so the timer keeps firing, and the finally
                // block clears the flag for the next tick.
                Statistic.SendException(ex);
            }
            finally
            {
                System.Threading.Interlocked.Exchange(ref _licenseCheckerRunning, 0);
            }
        }

        /// <summary>
        /// Rebuilds every limit from scratch. All limits go to zero, then each license that is not
        /// expired and whose status is not NotYetStarted, HasExpired or the enum default adds its
        /// WorkplaceCount. Two active licenses for one type with 5 and 3 seats give a limit of 8,
        /// and connected counters are left untouched.
        /// </summary>
        private void CalculateWorkplacesCount()
        {
            var expiredProducts = new System.Collections.Generic.List<ProductLicenseType>();
            lock (_sync)
            {
                foreach (var wp in Workplaces)
                {
                    wp.MaxWorkplaceCount = 0;
                }

                foreach (var licenseInfo in Licenses)
                {
                    // SetLeftTime runs for every license, including those later skipped, before
                    // IsExpired and Status are read.
                    licenseInfo.SetLeftTime();
                    if (licenseInfo.IsExpired)
                        continue;
                    if (licenseInfo.Status == SubscribeStatus.NotYetStarted ||
                        licenseInfo.Status == default(SubscribeStatus) ||
                        licenseInfo.Status == SubscribeStatus.HasExpired)
                        continue;

                    var wp = Workplaces.FirstOrDefault(x => x.ProductLicenseType == licenseInfo.ProductType);
                    if (wp != null)
                        wp.MaxWorkplaceCount += licenseInfo.WorkplaceCount;
                    else
                        expiredProducts.Add(licenseInfo.ProductType);
                }
            }

            // Products with no workplace entry are collected under the lock and shown only after
            // it is released, with one message per such license.
            foreach (var product in expiredProducts)
            {
                ViewHelpers.ShowMessage($"{Localization.GetItem("m29")} {product}", MessageBoxImage.None);
            }

            // GetWorkplacesReport takes _sync again, after the lock above has been released.
            DiagnosticLog.Info("пересчет рабочих мест: " + GetWorkplacesReport());
        }
    }
}
