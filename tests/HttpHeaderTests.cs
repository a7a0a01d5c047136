/*
 * Checks HttpHeader.Parse against full, cut, extended and irregular raw headers, and checks that
 * ToRawHeader output parses back to the same values. RawHeader builds the raw text from a status
 * line and rows, each ending in CRLF, with an empty line closing the header.
 */
namespace HttpSocketLibrary.Tests
{
    using System;
    using Xunit;

    public class HttpHeaderTests
    {
        private static readonly string[] Rows =
        {
            "Date: Sun, 13 Dec 2026 10:20:30 +0000",
            "Server: TestServer",
            "Content-Type: text/plain; charset=utf-8",
            "Content-Length: 42",
            "Connection: keep-alive",
            "Last-Modified: Sat, 12 Dec 2026 09:08:07 +0000",
        };

        private static string RawHeader(string statusLine, string[] rows)
        {
            // For example, "HTTP/1.1 200 OK" with rows {"A: 1", "B: 2"} gives "HTTP/1.1 200
            // OK\r\nA: 1\r\nB: 2\r\n\r\n".
            return statusLine + "\r\n" + string.Join("\r\n", rows) + "\r\n\r\n";
        }

        [Fact]
        public void ParseFillsEveryPropertyOfAFullHeader()
        {
            var header = HttpHeader.Parse(RawHeader("HTTP/1.1 404 Not Found", Rows));

            Assert.Equal(404, header.HttpStatus);
            Assert.Equal("Not Found", header.HttpStatusName);
            // The expected value is built at offset +0000 and converted to local time, so the
            // assertion holds in any time zone, given that Parse returns local DateTime values.
            Assert.Equal(new DateTimeOffset(2026, 12, 13, 10, 20, 30, TimeSpan.Zero).LocalDateTime, header.Date);
            Assert.Equal("TestServer", header.Server);
            Assert.Equal("text/plain; charset=utf-8", header.ContentType);
            Assert.Equal(42, header.ContentLength);
            Assert.Equal("keep-alive", header.Connection);
            Assert.Equal(new DateTimeOffset(2026, 12, 12, 9, 8, 7, TimeSpan.Zero).LocalDateTime, header.LastModified);
        }

        [Fact]
        public void ParseGivesNullForAnIncompleteOrOverlongHeader()
        {
            var raw = RawHeader("HTTP/1.1 200 OK", Rows);

            // Dropping the last two characters leaves a single CRLF, so the header is never
            // closed; appending "body" puts text after the closing empty line. Both are expected
            // to give null, so Parse accepts exactly one complete header and nothing more.
            Assert.Null(HttpHeader.Parse(raw.Substring(0, raw.Length - 2)));
            Assert.Null(HttpHeader.Parse(raw + "body"));
        }

        [Fact]
        public void ParseReadsAHeaderThatLacksRowsRepeatsOneOrWritesANameInLowerCase()
        {
            // The rows have no Content-Type or Last-Modified, have Server twice and write
            // content-length in lower case. The expectations are that the later Server wins, a
            // missing string gives null, a missing date gives default(DateTime) and names match
            // regardless of case.
            var header = HttpHeader.Parse(RawHeader(
                "HTTP/1.1 200 OK", new[] { Rows[0], Rows[1], "Server: Second", "content-length: 42", Rows[4] }));

            Assert.Equal(200, header.HttpStatus);
            Assert.Equal("Second", header.Server);
            Assert.Null(header.ContentType);
            Assert.Equal(42, header.ContentLength);
            Assert.Equal("keep-alive", header.Connection);
            Assert.Equal(default(DateTime), header.LastModified);
        }

        [Fact]
        public void ToRawHeaderParsesBackToTheSameHeader()
        {
            var now = DateTime.Now;
            // Sub-second ticks are dropped because the raw date text carries whole seconds only;
            // for example, 10:20:30.1234567 becomes 10:20:30, so the round trip can compare
            // exactly.
            var date = now.AddTicks(-(now.Ticks % TimeSpan.TicksPerSecond));
            var written = new HttpHeader(
                200, "OK", date, "TestServer", "text/html", 1234, "close", date.AddDays(-1));

            var header = HttpHeader.Parse(written.ToRawHeader());

            Assert.Equal(200, header.HttpStatus);
            Assert.Equal("OK", header.HttpStatusName);
            Assert.Equal(date, header.Date);
            Assert.Equal("TestServer", header.Server);
            Assert.Equal("text/html", header.ContentType);
            Assert.Equal(1234, header.ContentLength);
            Assert.Equal("close", header.Connection);
            Assert.Equal(date.AddDays(-1), header.LastModified);
        }
    }
}
