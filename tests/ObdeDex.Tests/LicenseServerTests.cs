/*
 * Drives the LicenseServer singleton over loopback TCP. Each request is a line ending in a
 * newline, and each answer is read as one line. xUnit makes a new instance for every test, so the
 * constructor picks a free port and captures log messages before each test. Dispose then stops the
 * server and restores the port after it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using ObdeDex.Enums;
using ObdeDex.Helpers;
using ObdeDex.Services;
using Xunit;

namespace ObdeDex.Tests
{
    public class LicenseServerTests : IDisposable
    {
        /// <summary>
        /// The same singleton serves every test, so anything it keeps between starts carries over
        /// from test to test.
        /// </summary>
        private readonly LicenseServer _server = LicenseServer.Instance;
        /// <summary>
        /// The callback may run on server threads, so every access to this list takes a lock on it.
        /// </summary>
        private readonly List<KeyValuePair<string, LogColor>> _log = new List<KeyValuePair<string, LogColor>>();
        /// <summary>
        /// Read once per test instance and written back in Dispose, so the port chosen in the
        /// constructor never outlives the test.
        /// </summary>
        private readonly int _savedPort = Settings.Port;

        public LicenseServerTests()
        {
            // Port 0 lets the OS pick a free port. The probe is stopped right away so that the
            // server can bind that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Settings.Port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Localization.InitLanguages();
            _server.ShowCallbackMessageAction = (text, color) =>
            {
                lock (_log)
                    _log.Add(new KeyValuePair<string, LogColor>(text, color));
            };
        }

        public void Dispose()
        {
            _server.StopListening();
            _server.ShowCallbackMessageAction = null;
            Settings.Port = _savedPort;
        }

        private TcpClient Connect()
        {
            var client = new TcpClient();
            client.Connect(IPAddress.Loopback, Settings.Port);
            // A 5 s receive timeout makes a missing answer fail the read instead of hanging the
            // test run.
            client.ReceiveTimeout = 5000;
            return client;
        }

        /// <summary>
        /// Opens a new connection for each request and sends it with a trailing newline. It returns
        /// the first answer line, or null when the server closes without answering.
        /// </summary>
        private string Ask(string request)
        {
            using (var client = Connect())
            {
                var stream = client.GetStream();
                var bytes = System.Text.Encoding.UTF8.GetBytes(request + "\n");
                stream.Write(bytes, 0, bytes.Length);
                return new StreamReader(stream).ReadLine();
            }
        }

        /// <summary>
        /// Waits up to 100 times 50 ms, about 5 s. It never fails by itself, so the caller asserts
        /// the condition afterwards.
        /// </summary>
        private static void WaitFor(Func<bool> condition)
        {
            for (var i = 0; i < 100 && !condition(); i++)
                Thread.Sleep(50);
        }

        [Fact]
        public void MalformedRequestsAreAnsweredFalseAndCounted()
        {
            _server.StartListening();
            Assert.True(_server.IsListening);
            // Reading the report resets the interval counters, so the later report counts only the
            // three requests below.
            ServerCounters.TakeIntervalReport();

            // Three shapes are tried: no $ separator, Word as the first part, and a single space
            // as the user part. Each is answered "false" and each adds one to the bad counter.
            Assert.Equal("false", Ask("AutoCAD"));
            Assert.Equal("false", Ask("Word$ivanov"));
            Assert.Equal("false", Ask("Revit$ "));

            // The counter is printed as interval/total. Here the interval part must be +3.
            Assert.Contains("bad=+3/", ServerCounters.TakeIntervalReport());
        }

        [Fact]
        public void LineLongerThanTheLimitClosesTheConnectionAtOnce()
        {
            _server.StartListening();
            using (var client = Connect())
            {
                var stream = client.GetStream();
                // 1025 bytes with no newline go past the length limit, so the server drops the
                // connection. ReadLine then returns null at the end of the stream.
                var bytes = System.Text.Encoding.UTF8.GetBytes(new string('a', 1025));
                stream.Write(bytes, 0, bytes.Length);

                Assert.Null(new StreamReader(stream).ReadLine());
            }
        }

        [Fact]
        public void BlackListedUserIsAnsweredFalseAndLoggedUnlessIgnored()
        {
            // Kept so the finally block can remove the added entry.
            var blackList = UserAdministrationService.Instance.BlackList;
            var ignore = Settings.IgnoreInLogDisallowedByUserAdministration;
            // Empty IP and a name only. The add also saves the entry into the shared settings
            // file, which is why it is removed afterwards.
            UserAdministrationService.Instance.AddToBlackList("", "blocked-user");
            try
            {
                _server.StartListening();
                // With the setting off, a refusal by the lists is logged in DarkRed with the user
                // name. With it on, as below, nothing is logged for it.
                Settings.IgnoreInLogDisallowedByUserAdministration = false;
                Assert.Equal("false", Ask("AutoCAD$blocked-user"));
                lock (_log)
                    Assert.Contains(_log, l => l.Key.Contains("blocked-user") && l.Value == LogColor.DarkRed);

                Settings.IgnoreInLogDisallowedByUserAdministration = true;
                lock (_log)
                    _log.Clear();
                Assert.Equal("false", Ask("Revit$blocked-user"));
                lock (_log)
                    Assert.DoesNotContain(_log, l => l.Key.Contains("blocked-user"));
            }
            finally
            {
                Settings.IgnoreInLogDisallowedByUserAdministration = ignore;
                // Removes the entry added above, which Add appended at the end of the list.
                blackList.Remove(blackList[blackList.Count - 1]);
            }
        }

        [Fact]
        public void StartingOnATakenPortLogsTheErrorAndStaysOff()
        {
            // A listener on IPAddress.Any at the same port makes the server's bind fail. The
            // server must then stay off and log a Red message.
            var taken = new TcpListener(IPAddress.Any, Settings.Port);
            taken.Start();
            try
            {
                _server.StartListening();
                Assert.False(_server.IsListening);
                lock (_log)
                    Assert.Contains(_log, l => l.Value == LogColor.Red);
            }
            finally
            {
                taken.Stop();
            }
        }

        [Fact]
        public void StopListeningClosesOpenConnections()
        {
            _server.StartListening();
            using (var client = Connect())
            {
                // Accepting runs apart from this thread, so the test waits until the server counts
                // the connection as open.
                WaitFor(() => _server.OpenSockets == 1);
                Assert.Equal(1, _server.OpenSockets);

                // Stopping also closes connections already accepted: the count drops to 0 and the
                // client reads end of stream.
                _server.StopListening();

                Assert.False(_server.IsListening);
                Assert.Equal(0, _server.OpenSockets);
                Assert.Null(new StreamReader(client.GetStream()).ReadLine());
            }
        }
    }
}
