using System;

namespace ObdeDex.Models
{
    /// <summary>
    /// Элемент статистики для отправки на сервер
    /// </summary>
    public class StatisticItemDto
    {
        /// <summary>
        /// Идентификатпор пользователя на LanleTro 
        /// </summary>
        public int UserId { get; set; }

        /// <summary>
        /// Имя пользователя
        /// </summary>
        public string UserName { get; set; }

        /// <summary>
        /// IP-адрес
        /// </summary>
        public string IP { get; set; }

        /// <summary>
        /// Имя programId
        /// </summary>
        public string Product { get; set; }

        /// <summary>
        /// Версия полученного продукта
        /// </summary>
        public string ProductVersion { get; set; }

        /// <summary>
        /// Запрошенный компонент (product.name)
        /// </summary>
        public string ComponentName { get; set; }

        /// <summary>
        /// Запрошенная версия компонента
        /// </summary>
        public string ComponentVersion { get; set; }

        /// <summary>
        /// Событие
        /// </summary>
        public Event Event { get; set; }

        /// <summary>
        /// IP-адрес локального лицензионного сервера
        /// </summary>
        public string LocalLicenseServerIpAddress { get; set; }

        /// <summary>
        /// Локальный порт лицензионного сервера
        /// </summary>
        public int LocalLicenseServerPort { get; set; }

        /// <summary>
        /// Guid веб сервера
        /// </summary>
        public Guid WebLicenseServerGuid { get; set; }

        /// <summary>
        /// Почта пользователя веб сервера
        /// </summary>
        public string WebLicenseServerUserEmail { get; set; }

        /// <summary>
        /// Примечание (сообщение об ошибке или подобное)
        /// </summary>
        public string Note { get; set; }

        /// <summary>
        /// Имя вложенного компонента
        /// </summary>
        public string SubComponentName { get; set; }

        /// <summary>
        /// True, если у компонента лицензия от локального сервера
        /// </summary>
        public bool IsServerLicenseIsLocal { get; set; }

        /// <summary>
        /// True, если у компонента лицензия от веб-сервера
        /// </summary>
        public bool IsServerLicenseIsWeb { get; set; }
    }
}
