/*
 * Posts statistic items to the licensing API in the background over one lazily created HttpClient.
 * Failures, including error statuses that HandleErrorAsync turns into exceptions, go to
 * Statistic.SendException and never reach the caller.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using ObdeDex.Helpers;
using ObdeDex.Models;

namespace ObdeDex.Services
{
    /// <summary>
    /// Client for the API call
    /// </summary>
    public static class ApiClient
    {
        private const string BaseUrl = "https://api.licensing.example/";
        
        private const int TimeoutSeconds = 60;

        /// <summary>
        /// Asynchronously sends statistics to the server
        /// </summary>
        /// <param name="statisticItemDto">Statistic item</param>
        public static void SendStatisticAsync(StatisticItemDto statisticItemDto)
        {
            // The task is not awaited, so the method returns at once and callers cannot observe
            // when the send completes or whether it failed.
            Task.Run(async () =>
            {
                try
                {
                    // The relative path has no leading slash, so it is appended to the path of the
                    // base address.
                    var response = await LazyClient.Value.PostAsync("statistic/addStatistic", 
                        statisticItemDto.ToStringContent()).ConfigureAwait(false);

                    await response.HandleErrorAsync().ConfigureAwait(false);
                }
                catch (Exception exception)
                {
                    Statistic.SendException(exception);
                }
            });
        }

        private static readonly Lazy<HttpClient> LazyClient = new Lazy<HttpClient>(CreateHttpClient, LazyThreadSafetyMode.ExecutionAndPublication);

        private static HttpClient CreateHttpClient()
        {
            // This setting is process-wide and affects every later connection made through
            // ServicePointManager, not only this client.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
            var handler = new HttpClientHandler { Proxy = WebRequest.GetSystemWebProxy(), Credentials = CredentialCache.DefaultNetworkCredentials };
            return new HttpClient(handler, true) { BaseAddress = new Uri(BaseUrl), Timeout = TimeSpan.FromSeconds(TimeoutSeconds) };
        }
    }
}
