/*
 * Tests the HTTP helpers: HandleErrorAsync turns a non-success response into ClientException,
 * ToQueryString builds a query from an anonymous object, and GetDataAsync reads a JSON body into a
 * model.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using ObdeDex.Enums;
using ObdeDex.Models;
using ObdeDex.Models.Exceptions;
using ObdeDex.Services;
using Xunit;

namespace ObdeDex.Tests
{
    public class HttpClientUtilsTests
    {
        /// <summary>
        /// Builds a response whose body is UTF-8 StringContent with the given media type, so each
        /// case controls its status, text and content type.
        /// </summary>
        private static HttpResponseMessage Response(HttpStatusCode code, string body, string mediaType) =>
            new HttpResponseMessage(code) { Content = new StringContent(body, Encoding.UTF8, mediaType) };

        [Fact]
        public async Task ErrorResponsesBecomeClientExceptions()
        {
            // With a JSON error body, the message comes from Error.Message and the status code is
            // the body's StatusCode as the text "400".
            var fromModel = await Assert.ThrowsAsync<ClientException>(() => Response(HttpStatusCode.BadRequest,
                "{\"Error\":{\"Message\":\"Unknown component\"},\"StatusCode\":400}", "application/json").HandleErrorAsync());
            Assert.Equal("Unknown component", fromModel.Message);
            Assert.Equal("400", fromModel.StatusCode);

            // With a non-JSON body, the whole body becomes the message and the status code is the
            // enum name "BadGateway", not the number.
            var fromHtml = await Assert.ThrowsAsync<ClientException>(() =>
                Response(HttpStatusCode.BadGateway, "<html>Bad gateway</html>", "text/html").HandleErrorAsync());
            Assert.Equal("<html>Bad gateway</html>", fromHtml.Message);
            Assert.Equal("BadGateway", fromHtml.StatusCode);

            // A success response returns without throwing, whatever its body.
            await Response(HttpStatusCode.OK, "[]", "application/json").HandleErrorAsync();
        }

        [Fact]
        public void ToQueryStringEscapesValuesAndKeepsEmptyOnes()
        {
            // The space is escaped as %20 rather than '+'. The empty value is kept as "note=", the
            // parameters follow declaration order, and the string starts with '?'.
            Assert.Equal("?name=ivan%20petrov&note=", new { name = "ivan petrov", note = "" }.ToQueryString());
        }

        [Fact]
        public async Task ComponentListIsReadWithItsVersion()
        {
            // ComponentType 0 maps to LicenseServer, and the version text is parsed into a
            // System.Version.
            var components = await Response(HttpStatusCode.OK,
                "[{\"ComponentType\":0,\"Version\":\"1.2.3.4\"}]", "application/json").GetDataAsync<List<ComponentDto>>();

            var component = Assert.Single(components);
            Assert.Equal(ComponentType.LicenseServer, component.ComponentType);
            Assert.Equal(new Version(1, 2, 3, 4), component.Version);
        }
    }
}
