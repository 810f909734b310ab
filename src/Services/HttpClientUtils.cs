using System;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using ObdeDex.Models.Exceptions;

namespace ObdeDex.Services
{
    /// <summary>
    /// HttpClient utilities
    /// </summary>
    public static class HttpClientUtils
    {
        /// <summary>
        /// Gets data from response
        /// </summary>
        public static async Task<T> GetDataAsync<T>(this HttpResponseMessage response) where T : new()
        {
            // An empty body gives null for reference types instead of a new T.
            return JsonConvert.DeserializeObject<T>(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
        }

        /// <summary>
        /// To StringContent
        /// </summary>
        public static StringContent ToStringContent(this object dto)
        {
            return new StringContent(JsonConvert.SerializeObject(dto), Encoding.UTF8, "application/json");
        }

        /// <summary>
        /// Handling the data received from the server
        /// </summary>
        public static async Task HandleErrorAsync(this HttpResponseMessage response)
        {
            // Statuses below 400, including redirects, return normally. Every branch below ends in
            // a throw.
            if ((int)response.StatusCode >= 400)
            {
                // Checked before JSON parsing because an HTML error page cannot be read as an
                // ErrorModel. The raw page becomes the message.
                if (response.Content.Headers.ContentType != null &&
                    response.Content.Headers.ContentType.MediaType == "text/html")
                {
                    throw new ClientException(await response.Content.ReadAsStringAsync().ConfigureAwait(false), response.StatusCode.ToString());
                }

                ErrorModel errorModel = await response.GetDataAsync<ErrorModel>().ConfigureAwait(false);
                if (errorModel != null)
                {
                    // The status code is taken from the body, not from the HTTP response.
                    throw new ClientException(errorModel.Error, errorModel.StatusCode.ToString());
                }

            // Reached when the body deserializes to null, for example an empty body.
            throw new WebException($"Error with code: {response.StatusCode}");
            }
        }

        /// <summary>
        /// Converts an object to a <see cref="NameValueCollection"/>.
        /// </summary>
        /// <param name="queryObject">The object to convert.</param>
        /// <returns>A <see cref="NameValueCollection"/> of the object.</returns>
        public static NameValueCollection ToNameValueCollection(this object queryObject)
        {
            var nvc = new NameValueCollection();
            foreach (PropertyDescriptor propDescriptor in TypeDescriptor.GetProperties(queryObject))
            {
                // A null property becomes an empty string, so its key is still emitted.
                var value = propDescriptor.GetValue(queryObject)?.ToString() ?? string.Empty;
                nvc.Add(propDescriptor.Name, value);
            }

            return nvc;
        }

        /// <summary>
        /// Converts an object to a URI query string.
        /// </summary>
        /// <param name="queryObject">The object to convert.</param>
        /// <returns>A query string of the object.</returns>
        public static string ToQueryString(this object queryObject)
        {
            return ToQueryString(ToNameValueCollection(queryObject));
        }

        /// <summary>
        /// Converts a <see cref="NameValueCollection"/> to a URI query string.
        /// </summary>
        /// <param name="nvc">The collection to convert.</param>
        /// <returns>A query string of the collection.</returns>
        public static string ToQueryString(this NameValueCollection nvc)
        {
            if (nvc == null)
                return string.Empty;

            var builder = new StringBuilder();
            foreach (string key in nvc.Keys)
            {
                // Blank keys are dropped.
                if (!string.IsNullOrWhiteSpace(key))
                {
                    var values = nvc.GetValues(key);
                    if (values == null)
                        continue;

                    foreach (var value in values)
                    {
                        if (!string.IsNullOrEmpty(value))
                        {
                            // The first pair gets "?" and later ones "&". For A=1 and B empty the
                            // result is "?A=1&B=". An empty collection gives "".
                            builder.Append(builder.Length == 0 ? "?" : "&");
                            // EscapeDataString encodes spaces as %20 and escapes reserved
                            // characters in both key and value.
                            builder.AppendFormat("{0}={1}", Uri.EscapeDataString(key), Uri.EscapeDataString(value));
                        }
                        else
                        {
                            builder.Append(builder.Length == 0 ? "?" : "&");
                            builder.AppendFormat("{0}=", Uri.EscapeDataString(key));
                        }
                    }
                }
            }

            return builder.ToString();
        }
    }
}
