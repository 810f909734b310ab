/*
 * Hands out license seats to clients over TCP. StartListening binds the port and starts an accept
 * loop. Each accepted connection is served on its own task. The task reads one request within
 * RequestTimeout, ProcessRequest validates it and asks LicenseStorage for a seat, and the reply is
 * "true" or "false". A client that got a seat then keeps it while it sends a line at least every
 * KeepAliveTimeout. One lock, _sync, guards the listener, the open connections and Clients.
 * Release may be reached from StopListening, CheckClientsConnection and the serving task, but only
 * the first call has an effect.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ObdeDex.Enums;
using ObdeDex.Helpers;
using ObdeDex.Models;

namespace ObdeDex.Services
{
    /// <summary>
    /// Сервер лицензий: выдает рабочие места плагинам в локальной сети по TCP.
    /// Клиент присылает строку "продукт$имя пользователя" и получает "true" или "false";
    /// рабочее место занято, пока соединение открыто и клиент присылает строки
    /// </summary>
    public sealed class LicenseServer
    {
        /// <summary>
        /// Counts every open connection, including those that have not sent a request yet. Once 500
        /// are open, each further accept is closed at once and counted as RejectedByLimit.
        /// </summary>
        private const int MaxConnections = 500;
        /// <summary>
        /// A line of up to 1024 characters is accepted. The 1025th character throws
        /// InvalidDataException, which ServeClientAsync counts as a socket error.
        /// </summary>
        private const int MaxLineLength = 1024;
        private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(30);
        /// <summary>
        /// A client holding a seat must send some line at least this often, otherwise its
        /// connection is closed and the seat released as ReleasedByTimeout.
        /// </summary>
        private static readonly TimeSpan KeepAliveTimeout = TimeSpan.FromMinutes(10);

        /// <summary>
        /// ExecutionAndPublication runs the constructor once even under concurrent first access, so
        /// the LicenseStorage event handlers are subscribed only once.
        /// </summary>
        private static readonly Lazy<LicenseServer> LazyInstance =
            new Lazy<LicenseServer>(() => new LicenseServer(), LazyThreadSafetyMode.ExecutionAndPublication);

        /// <summary>
        /// Guards _listener, _connections and Clients, and is exposed as ClientsLock so the window
        /// locks the same object when it reads Clients.
        /// </summary>
        private readonly object _sync = new object();

        // Все открытые соединения, в том числе еще не приславшие запрос
        private readonly HashSet<Client> _connections = new HashSet<Client>();
        /// <summary>
        /// Null while not listening. The accept loop compares it with its own listener to learn
        /// that it was stopped or replaced.
        /// </summary>
        private TcpListener _listener;

        private LicenseServer()
        {
            Clients = new ObservableCollection<Client>();
            // Removing a license or changing the registration key can lower the seat limits, so
            // clients over the new limits are disconnected.
            LicenseStorage.LicenseRemoved += (sender, args) => CheckClientsConnection();
            LicenseStorage.RegistrationKeyChanged += (sender, args) => CheckClientsConnection();
        }

        /// <summary>Экземпляр</summary>
        public static LicenseServer Instance => LazyInstance.Value;

        /// <summary>
        /// Вывод сообщений в лог окна
        /// </summary>
        public Action<string, LogColor> ShowCallbackMessageAction { get; set; }

        /// <summary>
        /// Клиенты, которым выданы рабочие места. Изменяется под блокировкой <see cref="ClientsLock"/>
        /// </summary>
        public ObservableCollection<Client> Clients { get; }

        /// <summary>
        /// Блокировка списка клиентов для синхронизации с окном
        /// </summary>
        public object ClientsLock => _sync;

        /// <summary>
        /// Количество клиентов с рабочими местами
        /// </summary>
        public int ClientsCount
        {
            get
            {
                lock (_sync)
                    return Clients.Count;
            }
        }

        /// <summary>
        /// Количество открытых соединений
        /// </summary>
        public int OpenSockets
        {
            get
            {
                lock (_sync)
                    return _connections.Count;
            }
        }

        /// <summary>
        /// Идет прослушивание порта
        /// </summary>
        public bool IsListening
        {
            get
            {
                lock (_sync)
                    return _listener != null;
            }
        }

        /// <summary>
        /// Начать прослушивание порта из настроек
        /// </summary>
        public void StartListening()
        {
            var port = Settings.Port;
            TcpListener listener;
            lock (_sync)
            {
                // A second start while already listening does nothing.
                if (_listener != null)
                    return;
                listener = new TcpListener(IPAddress.Any, port);
                try
                {
                    listener.Start();
                }
                catch (Exception exception)
                {
                    DiagnosticLog.Error($"не удалось начать прослушивание порта {port}: {exception.Message}");
                    ShowMessage(string.Format(Localization.GetItem("m31"), port, exception.Message), LogColor.Red);
                    // _listener stays null, so IsListening stays false and a later call can try
                    // again.
                    return;
                }

                _listener = listener;
            }

            DiagnosticLog.Info($"прослушивание порта {port}");
            ShowMessage(string.Format(Localization.GetItem("m30"), port), LogColor.Green);
            // The loop gets the local listener rather than the field, so it can tell by reference
            // when listening has stopped.
            Task.Run(() => AcceptClientsAsync(listener));
        }

        /// <summary>
        /// Остановить прослушивание и закрыть все соединения
        /// </summary>
        public void StopListening()
        {
            Client[] connections;
            lock (_sync)
            {
                if (_listener == null)
                    return;
                // Stop makes the pending AcceptTcpClientAsync throw. The loop then sees that
                // _listener no longer matches and exits.
                _listener.Stop();
                _listener = null;
                // The snapshot is taken under the lock, and the closing happens outside it, so
                // that LicenseStorage and the log callback are not called while the lock is held.
                connections = _connections.ToArray();
                _connections.Clear();
            }

            foreach (var client in connections)
            {
                // Close sets IsClosedByServer first, so the serving task does not count the
                // resulting read failure as a socket error.
                client.Close();
                Release(client);
            }

            DiagnosticLog.Info($"прослушивание остановлено, закрыто соединений: {connections.Length}");
            ShowMessage(Localization.GetItem("m32"), LogColor.Black);
        }

        /// <summary>
        /// Отключить последних клиентов тех продуктов, у которых подключено больше клиентов, чем рабочих мест
        /// </summary>
        public void CheckClientsConnection()
        {
            // Example: a workplace with MaxWorkplaceCount 3 and five connected clients of its
            // product. Skip(3) picks the last two added to Clients, and only those are
            // disconnected.
            foreach (var workplace in LicenseStorage.Instance.Workplaces.ToArray())
            {
                Client[] newest;
                lock (_sync)
                    newest = Clients.Where(c => c.ClientProduct == workplace.ProductLicenseType).Skip(workplace.MaxWorkplaceCount).ToArray();
                foreach (var client in newest)
                {
                    ServerCounters.Increment(ServerCounter.ReleasedByLimit);
                    // Releasing before closing removes the client from Clients, so the Release in
                    // the serving task's finally block finds nothing and the seat is not returned
                    // twice.
                    Release(client);
                    client.Close();
                }

                LicenseStorage.Instance.NormalizeWorkplace(workplace);
            }
        }

        private async Task AcceptClientsAsync(TcpListener listener)
        {
            while (true)
            {
                Client client;
                try
                {
                    client = new Client(await listener.AcceptTcpClientAsync().ConfigureAwait(false));
                }
                catch (Exception exception)
                {
                    // An accept failure after StopListening ends the loop. Any other accept
                    // failure is logged and accepting continues.
                    lock (_sync)
                        if (_listener != listener)
                            return;
                    DiagnosticLog.Exception(exception, "прием подключения");
                    continue;
                }

                ServerCounters.Increment(ServerCounter.Accepted);
                bool isRejected;
                lock (_sync)
                {
                    // Rechecked under the lock, because listening may have stopped between the
                    // accept and this point.
                    isRejected = _listener != listener || _connections.Count >= MaxConnections;
                    if (!isRejected)
                        _connections.Add(client);
                }

                if (isRejected)
                {
                    ServerCounters.Increment(ServerCounter.RejectedByLimit);
                    DiagnosticLog.Warn($"подключение {client.EndPoint} отклонено: открыто соединений {MaxConnections}");
                    client.Close();
                    continue;
                }

                // Not awaited: ServeClientAsync catches its own exceptions and does its own
                // cleanup.
                _ = Task.Run(() => ServeClientAsync(client));
            }
        }

        private async Task ServeClientAsync(Client client)
        {
            // Set only when a seat was issued. The finally block releases a seat only then, and
            // only then is a timeout counted as ReleasedByTimeout.
            var isIssued = false;
            try
            {
                var stream = client.Connection.GetStream();
                // One reader is used for the whole connection, so characters it has already
                // buffered are not lost between reads.
                var reader = new StreamReader(stream, Encoding.UTF8);
                var request = await ReadLineAsync(client, reader, RequestTimeout).ConfigureAwait(false);
                // Null means the client closed without sending a request. The finally block still
                // removes the connection.
                if (request == null)
                    return;

                isIssued = ProcessRequest(client, request);
                var answer = Encoding.UTF8.GetBytes(isIssued ? "true\n" : "false\n");
                await stream.WriteAsync(answer, 0, answer.Length).ConfigureAwait(false);
                if (!isIssued)
                    return;

                // Lines received here only keep the seat alive and are discarded. The loop ends
                // when the client closes (null) or on timeout, which throws.
                while (await ReadLineAsync(client, reader, KeepAliveTimeout).ConfigureAwait(false) != null)
                {
                }
            }
            catch (TimeoutException)
            {
                if (isIssued)
                    ServerCounters.Increment(ServerCounter.ReleasedByTimeout);
            }
            catch (Exception exception)
            {
                // Failures caused by the server's own Close (stop, limit or timeout) are not
                // counted or logged as errors.
                if (!client.IsClosedByServer)
                {
                    ServerCounters.Increment(ServerCounter.SocketError);
                    DiagnosticLog.Exception(exception, "соединение " + client.EndPoint);
                }
            }
            finally
            {
                client.Close();
                lock (_sync)
                    _connections.Remove(client);
                if (isIssued)
                    Release(client);
            }
        }

        /// <summary>
        /// Прочитать строку от клиента. Если за отведенное время строки нет - соединение закрывается
        /// и выбрасывается <see cref="TimeoutException"/>; строка длиннее <see cref="MaxLineLength"/>
        /// символов дает <see cref="InvalidDataException"/>
        /// </summary>
        /// <returns>Строка или null, если клиент закрыл соединение</returns>
        private static async Task<string> ReadLineAsync(Client client, StreamReader reader, TimeSpan timeout)
        {
            // The read is started before the timer so that WhenAny races the two.
            var readTask = ReadLimitedLineAsync(reader);
            using (var delayCancellation = new CancellationTokenSource())
            {
                var completed = await Task.WhenAny(readTask, Task.Delay(timeout, delayCancellation.Token)).ConfigureAwait(false);
                // Cancels the timer once either task finishes, so a finished read does not leave a
                // pending delay.
                delayCancellation.Cancel();
                if (completed == readTask)
                    return await readTask.ConfigureAwait(false);
            }

            ServerCounters.Increment(ServerCounter.SocketTimeout);
            DiagnosticLog.Info($"нет данных от {client.EndPoint} за {timeout.TotalSeconds} с, соединение закрыто");
            // Closing the connection is what ends the pending read. The read then faults, and that
            // fault is awaited and ignored here.
            client.Close();
            try
            {
                await readTask.ConfigureAwait(false);
            }
            catch (Exception)
            {
                // Чтение прервано закрытием соединения
            }

            throw new TimeoutException();
        }

        /// <summary>
        /// Прочитать строку до "\n" или "\r", не длиннее <see cref="MaxLineLength"/> символов
        /// </summary>
        /// <returns>Строка или null, если клиент закрыл соединение</returns>
        private static async Task<string> ReadLimitedLineAsync(StreamReader reader)
        {
            var line = new StringBuilder();
            // Reads one character at a time so the length limit and the line-end check apply to
            // each character. For example, "\r\n" gives the line and then an empty line.
            var buffer = new char[1];
            while (await reader.ReadAsync(buffer, 0, 1).ConfigureAwait(false) > 0)
            {
                if (buffer[0] == '\n' || buffer[0] == '\r')
                    return line.ToString();
                if (line.Length == MaxLineLength)
                    throw new InvalidDataException($"строка длиннее {MaxLineLength} символов");
                line.Append(buffer[0]);
            }

            // At end of stream a partial line is still returned. Only an empty remainder means
            // that the client closed.
            return line.Length > 0 ? line.ToString() : null;
        }

        /// <summary>
        /// Обработать запрос клиента
        /// </summary>
        /// <returns>True, если клиенту выдано рабочее место</returns>
        private bool ProcessRequest(Client client, string request)
        {
            ServerCounters.Increment(ServerCounter.Requests);
            // Example: "Revit$ user1 " gives product Revit and user "user1". Input "a$b$c" has
            // three parts and is rejected. Enum.TryParse also accepts numbers such as "7", which
            // IsDefined then rejects.
            var parts = request.Split('$');
            if (parts.Length != 2 || !Enum.TryParse(parts[0], out ProductLicenseType product) ||
                !Enum.IsDefined(typeof(ProductLicenseType), product) || string.IsNullOrWhiteSpace(parts[1]))
            {
                ServerCounters.Increment(ServerCounter.Malformed);
                DiagnosticLog.Warn($"неверный запрос от {client.EndPoint}");
                return false;
            }

            client.UserName = parts[1].Trim();
            if (!UserAdministrationService.Instance.IsAllowed(client.UserName, client.EndPoint))
            {
                ServerCounters.Increment(ServerCounter.DeniedByList);
                DiagnosticLog.Event($"отказ по спискам: {client.UserName} {client.EndPoint} {product}");
                if (!Settings.IgnoreInLogDisallowedByUserAdministration)
                    ShowMessage(string.Format(Localization.GetItem("m35"), client.UserName, client.EndPoint), LogColor.DarkRed);
                return false;
            }

            ServerCounters.Increment(ServerCounter.Allowed);
            // Null means no seat is free for this product.
            var workplace = LicenseStorage.Instance.TryAcquireWorkplace(product);
            if (workplace == null)
            {
                ServerCounters.Increment(ServerCounter.DeniedNoWorkplace);
                DiagnosticLog.Event($"нет рабочих мест: {client.UserName} {client.EndPoint} {product}");
                if (!Settings.IgnoreInLogDisallowedWhenNoWorkplaces)
                    ShowMessage(string.Format(Localization.GetItem("m36"), client.UserName, product, client.EndPoint), LogColor.DarkRed);
                return false;
            }

            // Records the product of the workplace actually taken, not the requested one, so that
            // limit checks and Release count the client against the pool it occupies.
            client.ClientProduct = workplace.ProductLicenseType;
            // Added under the lock because the window reads Clients while holding ClientsLock.
            lock (_sync)
                Clients.Add(client);
            ServerCounters.Increment(ServerCounter.Issued);
            DiagnosticLog.Event($"выдано рабочее место {client.ClientProduct}: {client.UserName} {client.EndPoint}");
            ShowMessage(string.Format(Localization.GetItem("m33"), client.UserName, client.ClientProduct, client.EndPoint), LogColor.Green);
            return true;
        }

        /// <summary>
        /// Освободить рабочее место клиента, если оно еще занято
        /// </summary>
        private void Release(Client client)
        {
            // Remove succeeds only for the first caller, so the later calls from other paths
            // return without touching LicenseStorage.
            lock (_sync)
                if (!Clients.Remove(client))
                    return;
            LicenseStorage.Instance.ProcessClientDisconnect(client);
            DiagnosticLog.Event($"освобождено рабочее место {client.ClientProduct}: {client.UserName} {client.EndPoint}");
            ShowMessage(string.Format(Localization.GetItem("m34"), client.UserName, client.ClientProduct, client.EndPoint), LogColor.Black);
        }

        private void ShowMessage(string message, LogColor logColor)
        {
            // Messages are dropped while no window has set the callback.
            ShowCallbackMessageAction?.Invoke(message, logColor);
        }
    }
}
