using System;
using System.Xml.Linq;
using ObdeDex.Helpers;

namespace ObdeDex.Models
{
    /// <summary>
    /// Пользователь коворым доступ запрещен
    /// </summary>
    public class User : ViewModelBase
    {
        private string _userName;
        private string _ip;

        /// <summary>
        /// Имя пользователя
        /// </summary>
        public string UserName
        {
            get => _userName;
            set
            {
                // Skipping equal values keeps bindings from refreshing when nothing changed.
                if (_userName == value)
                    return;
                _userName = value;
                OnPropertyChanged(nameof(UserName));
            }
        }

        /// <summary>
        /// IP-адрес
        /// </summary>
        public string Ip
        {
            get => _ip;
            set
            {
                if (_ip == value)
                    return;
                _ip = value;
                OnPropertyChanged(nameof(Ip));
            }
        }

        /// <summary>
        /// True, if item is empty
        /// </summary>
        public bool IsEmpty => string.IsNullOrWhiteSpace(Ip) && string.IsNullOrWhiteSpace(UserName);

        /// <summary>
        /// Проверяет соответствие предоствленного имени пользователя или адреса текущему
        /// </summary>
        /// <param name="userName">Имя пользователя</param>
        /// <param name="endPoint">IP-адрес</param>
        /// <returns></returns>
        public bool IsMatch(string userName, string endPoint)
        {
            if (!string.IsNullOrWhiteSpace(userName) &&
                !string.IsNullOrWhiteSpace(UserName) &&
                userName.ToUpper().Contains(UserName.ToUpper())) return true;
            if (!string.IsNullOrWhiteSpace(endPoint) &&
                !string.IsNullOrWhiteSpace(Ip) &&
                endPoint.ToUpper().Contains(Ip.ToUpper())) return true;
            return false;
        }

        /// <summary>
        /// Возвращает <see cref="User"/> из <see cref="XElement"/>
        /// </summary>
        /// <param name="xUser">Исходный <see cref="XElement"/></param>
        /// <returns></returns>
        public static User GetFromXElement(XElement xUser)
        {
            // A missing element becomes an empty string, so a User with neither element reads as
            // IsEmpty.
            return new User
            {
                Ip = xUser.Element("Ip")?.Value ?? string.Empty,
                UserName = xUser.Element("UserName")?.Value ?? string.Empty
            };
        }

        /// <summary>
        /// Возвращает <see cref="XElement"/> из текущего пользователя
        /// </summary>
        public XElement ToXElement()
        {
            var x = new XElement("User");
            // SetElementValue with null adds no child, so null properties are left out. Reading
            // the element back yields empty strings.
            x.SetElementValue("Ip", Ip);
            x.SetElementValue("UserName", UserName);
            return x;
        }
    }
}
