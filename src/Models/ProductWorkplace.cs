using ObdeDex.Enums;
using ObdeDex.Helpers;

namespace ObdeDex.Models
{
    /// <summary>
    /// Количество подключенных рабочих мест к продукту
    /// </summary>
    public class ProductWorkplace : ViewModelBase
    {
        private int _connectedUsersCount;
        private int _maxWorkplaceCount;

        /// <summary>
        /// Инициализация класса <see cref="ProductWorkplace"/>
        /// </summary>
        /// <param name="productLicenseType">Продукт</param>
        public ProductWorkplace(ProductLicenseType productLicenseType)
        {
            ProductLicenseType = productLicenseType;

            // Only the All value is localized, so a language change must re-raise
            // DisplayProductType. Other values show the enum name unchanged.
            Localization.LanguageChanged += (o, args) => { OnPropertyChanged(nameof(DisplayProductType)); };
        }

        /// <summary>
        /// Продукт
        /// </summary>
        public ProductLicenseType ProductLicenseType { get; }

        /// <summary>
        /// Продукт (отображаемое значение)
        /// </summary>
        public string DisplayProductType =>
            ProductLicenseType == ProductLicenseType.All ? 
                Localization.GetItem("pAll", ProductLicenseType.ToString()) : 
                ProductLicenseType.ToString();

        /// <summary>
        /// Количество подключенных пользователей
        /// </summary>
        public int ConnectedUsersCount
        {
            get => _connectedUsersCount;
            set
            {
                _connectedUsersCount = value;
                // Raised on every set, even when the value is unchanged, unlike the setters in
                // User.
                OnPropertyChanged(nameof(ConnectedUsersCount));
            }
        }

        /// <summary>
        /// Количество доступных рабочих мест 
        /// </summary>
        public int MaxWorkplaceCount
        {
            get => _maxWorkplaceCount;
            set
            {
                _maxWorkplaceCount = value;
                OnPropertyChanged(nameof(MaxWorkplaceCount));
            }
        }
    }
}
