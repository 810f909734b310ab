/*
 * Fetches the component list from the update API. Its base address is not fixed: it is read once
 * from a text file at a known URL and then cached for the life of the process. Every request goes
 * through one lazily created HttpClient. A semaphore makes concurrent first calls share a single
 * download of that address.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using ObdeDex.Models;

namespace ObdeDex.Services
{
    /// <summary>
    /// Client for the API call LanleTro update
    /// </summary>
    public static class UpdateApiClient
    {
        private const string UrlFile = "https://updates.licensing.example/ApiUrls/update.txt";
        private const int TimeoutSeconds = 60;

        /// <summary>
        /// Asynchronously gets a list of all components
        /// </summary>
        public static async Task<List<ComponentDto>> GetAllComponentsAsync()
        {
            Uri baseUri = await GetBaseUriAsync().ConfigureAwait(false);
            Uri requestUri = new Uri(baseUri, "/components/components");
            var response = await LazyClient.Value.GetAsync(requestUri).ConfigureAwait(false);
            await response.HandleErrorAsync().ConfigureAwait(false);
            return await response.GetDataAsync<List<ComponentDto>>().ConfigureAwait(false);
        }

        private static async Task<Uri> GetBaseUriAsync()
        {
            Uri cached = _baseUri;
            if (cached != null)
                return cached;

            // Серийная загрузка, чтобы при одновременном Task.Run несколько параллельных запросов не выполняли GetStringAsync одновременно.
            await BaseUrlSemaphore.WaitAsync().ConfigureAwait(false);
            try
            {
                if (_baseUri != null)
                    return _baseUri;
                // If this download or the URI parse throws, the cache stays null and the exception
                // propagates, so the next call tries again.
                string url = await LazyClient.Value.GetStringAsync(UrlFile).ConfigureAwait(false);
                // Trim strips surrounding whitespace, such as a trailing newline in the file. The
                // remaining text must be an absolute URI, or the constructor throws.
                _baseUri = new Uri(url.Trim(), UriKind.Absolute);
                return _baseUri;
            }
            finally
            {
                BaseUrlSemaphore.Release();
            }
        }

        private static readonly Lazy<HttpClient> LazyClient = new Lazy<HttpClient>(CreateHttpClient);

        private static readonly SemaphoreSlim BaseUrlSemaphore = new SemaphoreSlim(1, 1);

        private static HttpClient CreateHttpClient()
        {
            ServicePointManager.SecurityProtocol =
                SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
            var handler = new HttpClientHandler
            {
                Proxy = WebRequest.GetSystemWebProxy(),
                Credentials = CredentialCache.DefaultNetworkCredentials
            };
            return new HttpClient(handler, true)
            {
                Timeout = TimeSpan.FromSeconds(TimeoutSeconds)
            };
        }

        private static Uri _baseUri;
    }
}
