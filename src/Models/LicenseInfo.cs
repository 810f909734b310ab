using System;
using ObdeDex.Enums;
using ObdeDex.Helpers;

namespace ObdeDex.Models
{
    /// <summary>
    /// Лицензия, полученная из ключа активации
    /// </summary>
    public class LicenseInfo : ViewModelBase, IDisposable
    {
        private string _currentRegistrationKey;
        private SubscribeStatus _status;
        private string _leftTime;

        /// <summary>
        /// Инициализация класса <see cref="LicenseInfo"/>
        /// </summary>
        /// <param name="currentRegistrationKey">Текущий код регистрации</param>
        /// <param name="activationKey">Ключ активации</param>
        /// <param name="periodInMonth">Период действия в месяцах</param>
        /// <param name="productType">Продукт</param>
        /// <param name="startDate">Дата начала действия</param>
        /// <param name="workplaceCount">Количество рабочих мест</param>
        public LicenseInfo(string currentRegistrationKey, string activationKey, int periodInMonth,
            ProductLicenseType productType, DateTime startDate, int workplaceCount)
        {
            LicenseActivationKey = activationKey;
            PeriodInMonth = periodInMonth;
            ProductType = productType;
            StartDate = startDate;
            WorkplaceCount = workplaceCount;
            // Assigned last because the setter calls SetLeftTime, which needs the activation key,
            // start date and period to be set already.
            CurrentRegistrationKey = currentRegistrationKey;

            // Static event. The instance stays subscribed, and referenced, until Dispose
            // unsubscribes it.
            Localization.LanguageChanged += OnLanguageChanged;
        }

        /// <summary>
        /// Ключ активации
        /// </summary>
        public string LicenseActivationKey { get; }

        /// <summary>
        /// Период действия в месяцах
        /// </summary>
        public int PeriodInMonth { get; }

        /// <summary>
        /// Продукт
        /// </summary>
        public ProductLicenseType ProductType { get; }

        /// <summary>
        /// Дата начала действия
        /// </summary>
        public DateTime StartDate { get; }

        /// <summary>
        /// Количество рабочих мест
        /// </summary>
        public int WorkplaceCount { get; }

        /// <summary>
        /// Текущий код регистрации. При изменении статус лицензии пересчитывается
        /// </summary>
        public string CurrentRegistrationKey
        {
            get => _currentRegistrationKey;
            set
            {
                _currentRegistrationKey = value;
                OnPropertyChanged();
                SetLeftTime();
            }
        }

        /// <summary>
        /// Статус лицензии
        /// </summary>
        public SubscribeStatus Status
        {
            get => _status;
            private set
            {
                _status = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Срок действия истек
        /// </summary>
        public bool IsExpired => DateTime.Now > EndDate;

        /// <summary>
        /// Оставшийся срок действия (текст для списка лицензий)
        /// </summary>
        public string LeftTime
        {
            get => _leftTime;
            private set
            {
                _leftTime = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// AddMonths clamps to the last day of the month, so a start on the 31st plus one month
        /// ends on the 28th, 29th or 30th.
        /// </summary>
        private DateTime EndDate => StartDate.AddMonths(PeriodInMonth);

        /// <summary>
        /// Пересчитать статус и оставшийся срок на текущую дату
        /// </summary>
        public void SetLeftTime()
        {
            // The first '$'-separated field of the decoded key is the registration key the license
            // was issued for. The comparison is ordinal, so case matters.
            var registrationKey = Crypto.Base64Decode(LicenseActivationKey).Split('$')[0];
            // A registration key mismatch takes priority over the dates. A key-mismatched license
            // is Invalid even if it is in its date range.
            if (!string.Equals(registrationKey, CurrentRegistrationKey, StringComparison.Ordinal))
                Status = SubscribeStatus.Invalid;
            else if (DateTime.Now < StartDate)
                Status = SubscribeStatus.NotYetStarted;
            else if (IsExpired)
                Status = SubscribeStatus.HasExpired;
            else
                Status = SubscribeStatus.Active;

            // Invalid has no case of its own and falls to default.
            switch (Status)
            {
                case SubscribeStatus.NotYetStarted:
                    LeftTime = string.Format(Localization.GetItem("m37"), StartDate);
                    break;
                case SubscribeStatus.HasExpired:
                    LeftTime = string.Format(Localization.GetItem("m38"), EndDate);
                    break;
                case SubscribeStatus.Active:
                    // Remaining days are truncated, so 2.9 days left shows as 2.
                    LeftTime = string.Format(Localization.GetItem("m39"), (int)(EndDate - DateTime.Now).TotalDays, EndDate);
                    break;
                default:
                    LeftTime = Localization.GetItem("m40");
                    break;
            }
        }

        /// <inheritdoc />
        public void Dispose()
        {
            Localization.LanguageChanged -= OnLanguageChanged;
        }

        /// <summary>
        /// Recomputes so the LeftTime text is reformatted in the new language.
        /// </summary>
        private void OnLanguageChanged(object sender, EventArgs e)
        {
            SetLeftTime();
        }
    }
}
