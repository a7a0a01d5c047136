/*
 * Checks the exact text CreateGetRequest builds for a command that needs escaping. The expected
 * text has fixed Connection and Accept-Encoding rows, then the three mobile rows, then an empty
 * line.
 */
namespace HttpSocketLibrary.Tests
{
    using System.Text;
    using Xunit;

    public class HttpRequestTests
    {
        [Fact]
        public void CreateGetRequestEscapesTheCommandAndWritesTheMobileRows()
        {
            var request = HttpRequest.CreateGetRequest(
                "say <![CDATA[a=1?b&c]]>?x=1", Encoding.UTF8, "uuid-1", "phone", "2.0");

            // In the expected path, space, <, >, and the =, ? and & inside the CDATA block are
            // percent-encoded, while "![CDATA[", "]]" and the trailing "?x=1" stay literal.
            Assert.Equal(
                "GET /say%20%3C![CDATA[a%3D1%3Fb%26c]]%3E?x=1 HTTP/1.1\r\n" +
                "Connection:keep-alive\r\n" +
                "Accept-Encoding:utf-8\r\n" +
                "mobileUUID:uuid-1\r\n" +
                "mobileName:phone\r\n" +
                "mobileVersion:2.0\r\n" +
                "\r\n",
                request);
        }
    }
}
