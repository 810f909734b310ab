using System.Net.Sockets;
using ObdeDex.Enums;

namespace ObdeDex.Models
{
    /// <summary>
    /// Клиент, подключенный к серверу лицензий
    /// </summary>
    public class Client
    {
        /// <summary>
        /// Инициализация класса <see cref="Client"/>
        /// </summary>
        /// <param name="connection">Соединение с клиентом</param>
        public Client(TcpClient connection)
        {
            Connection = connection;
            // Captured once, so the address stays available for log messages after the connection
            // is closed. It is null if the socket reports no remote end point.
            EndPoint = connection.Client.RemoteEndPoint?.ToString();
        }

        /// <summary>
        /// Имя пользователя
        /// </summary>
        public string UserName { get; set; }

        /// <summary>
        /// Адрес клиента ("ip:port")
        /// </summary>
        public string EndPoint { get; }

        /// <summary>
        /// Продукт рабочего места, которое занял клиент
        /// </summary>
        public ProductLicenseType ClientProduct { get; set; }

        /// <summary>
        /// Соединение с клиентом
        /// </summary>
        internal TcpClient Connection { get; }

        /// <summary>
        /// Соединение закрыто самим сервером
        /// </summary>
        internal bool IsClosedByServer { get; private set; }

        /// <summary>
        /// Закрыть соединение со стороны сервера
        /// </summary>
        internal void Close()
        {
            // Set before closing. The serving task's pending read then fails, and this flag lets
            // it treat the failure as a server-side close rather than a socket error.
            IsClosedByServer = true;
            Connection.Close();
        }
    }
}
