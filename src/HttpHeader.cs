/*
 * Converts between raw HTTP response header text and a fixed set of typed fields. Parse accepts
 * text that ends exactly at its first blank line and reads the status line and the known header
 * rows into properties. For anything it cannot handle it returns null. ToRawHeader writes the same
 * fields back out as an HTTP/1.1 header block with CRLF line ends. Properties are set only by the
 * constructor.
 */
namespace HttpSocketLibrary
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Text;

    public class HttpHeader
    {
        #region Private Fields

        /// <summary>
        /// Marks the end of the header block; Parse requires it to be the last four characters of
        /// its input.
        /// </summary>
        private const string HEADER_END_SPLITER = "\r\n\r\n";

        private const string HEADER_ROWS_SPLITER = "\r\n";

        private const char WHITE_SPACE_SPLITER = ' ';

        private const string HTTP_SIGNAL = "HTTP";

        private const string KEY_VALUE_SPLITER = ":";

        private const string EMPTY_STRING = "";
        #endregion Private Fields

        #region Public Properties

        public int HttpStatus { get; private set; }

        public string HttpStatusName { get; private set; }

        public DateTime Date { get; private set; }

        public string Server { get; private set; }

        public string ContentType { get; private set; }

        public int ContentLength { get; private set; }

        public string Connection { get; private set; }

        public DateTime LastModified { get; private set; }
        #endregion Public Properties

        #region Public Constructors

        public HttpHeader(
            int httpStatus,
            string httpStatusName,
            DateTime date,
            string server,
            string contentType,
            int contentLength,
            string connection,
            DateTime lastModified)
        {
            this.HttpStatus = httpStatus;
            this.HttpStatusName = httpStatusName;
            this.Date = date;
            this.Server = server;
            this.ContentType = contentType;
            this.ContentLength = contentLength;
            this.Connection = connection;
            this.LastModified = lastModified;
        }
        #endregion Public Constructors

        #region Public Methods

        /// <summary>
        /// Any exception raised while parsing is caught and turned into null. This covers a status
        /// line with fewer than three space-separated parts and a Date or Last-Modified value that
        /// DateTime.Parse rejects. Rows for other headers are read but ignored.
        /// </summary>
        public static HttpHeader Parse(string rawHeader)
        {
            try
            {
                var endIndex = 0;
                string[] rows = null;
                string[] reply = null;
                var headerRows = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                var spliter = new string[] { HEADER_ROWS_SPLITER };
                endIndex = rawHeader.IndexOf(HEADER_END_SPLITER);

                if (endIndex == -1)
                {
                    return null;
                }

                // Any text after the blank line, such as body bytes, makes the input invalid, so
                // callers must pass exactly one header block.
                if (endIndex + HEADER_END_SPLITER.Length != rawHeader.Length)
                {
                    return null;
                }

                rows = rawHeader.Substring(0, endIndex)
                                .Split(spliter, StringSplitOptions.RemoveEmptyEntries);

                if (rows == null || rows.Length == 0)
                {
                    return null;
                }

                // Splits into at most three parts so a reason phrase with spaces stays whole:
                // "HTTP/1.1 404 Not Found" gives "HTTP/1.1", "404" and "Not Found".
                reply = rows[0].Split(new[] { WHITE_SPACE_SPLITER }, 3);

                if (reply == null || reply.Length == 0)
                {
                    return null;
                }

                // "Content-Length: 42" gives key "Content-Length" and value "42". A row with no
                // space, such as "Connection:close", is skipped. Keys compare case-insensitively,
                // and a repeated key keeps its last value.
                foreach (var row in rows)
                {
                    var wordEndIndex = row.IndexOf(WHITE_SPACE_SPLITER);
                    if (wordEndIndex != -1 && !row.StartsWith(HTTP_SIGNAL))
                    {
                        var key = row.Substring(0, wordEndIndex)
                                     .Replace(KEY_VALUE_SPLITER, EMPTY_STRING)
                                     .Trim();
                        var value = row.Substring(wordEndIndex++) /*Skip Whitespaces*/
                                       .Trim();

                        headerRows[key] = value;
                    }
                }

                var httpStatus = 0;
                // A non-numeric status code leaves HttpStatus at 0 rather than failing the parse.
                int.TryParse(reply[1], out httpStatus);
                var httpStatusName = reply[2];
                string headerValue;
                var date = headerRows.TryGetValue("Date", out headerValue) ?
                    DateTime.Parse(headerValue) :
                    default(DateTime);
                var server = headerRows.TryGetValue("Server", out headerValue) ? headerValue : null;
                var contentType = headerRows.TryGetValue("Content-Type", out headerValue) ? headerValue : null;
                var contentLength = 0;
                // When Content-Length is absent, headerValue is null, TryParse fails and the
                // length stays 0, which the tokenizer reads as an empty body.
                headerRows.TryGetValue("Content-Length", out headerValue);
                int.TryParse(headerValue, out contentLength);
                var connection = headerRows.TryGetValue("Connection", out headerValue) ? headerValue : null;
                var lastModified = headerRows.TryGetValue("Last-Modified", out headerValue) ?
                    DateTime.Parse(headerValue) :
                    default(DateTime);

                var result = new HttpHeader(
                    httpStatus,
                    httpStatusName,
                    date,
                    server,
                    contentType,
                    contentLength,
                    connection,
                    lastModified);

                return result;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Writes all seven headers in a fixed order even when a value is null or a date is
        /// DateTime's default, then the empty line that closes the block.
        /// </summary>
        public string ToRawHeader()
        {
            var builder = new StringBuilder();

            builder.AppendFormat("HTTP/1.1 {0} {1}\r\n", this.HttpStatus, this.HttpStatusName);
            builder.AppendFormat("Date: {0}\r\n", GetRfc822Date(this.Date));
            builder.AppendFormat("Server: {0}\r\n", this.Server);
            builder.AppendFormat("Content-Type: {0}\r\n", this.ContentType);
            builder.AppendFormat("Content-Length: {0}\r\n", this.ContentLength);
            builder.AppendFormat("Connection: {0}\r\n", this.Connection);
            builder.AppendFormat("Last-Modified: {0}\r\n", GetRfc822Date(this.LastModified));
            builder.AppendFormat(HEADER_ROWS_SPLITER);

            return builder.ToString();
        }

        #endregion Public Methods
        #region Private Methods

        /// <summary>
        /// Appends the local time zone's offset for that date as a sign plus two hour and two
        /// minute digits: +05:30 gives "+0530", -03:30 gives "-0330" and zero gives "+0000". Inside
        /// the custom format string these digits and signs are copied literally.
        /// </summary>
        private static string GetRfc822Date(DateTime date)
        {
            var utcOffset = TimeZone.CurrentTimeZone.GetUtcOffset(date);
            var timeZone = utcOffset.Hours;
            var offset = "+" + timeZone.ToString().PadLeft(2, '0');

            if (timeZone < 0)
            {
                // Flipping the sign keeps the minus out of the padded digits, so -3 becomes "-03"
                // rather than "+-3".
                var negativeValue = timeZone * -1;
                offset = "-" + negativeValue.ToString().PadLeft(2, '0');
            }

            return date.ToString(
                "ddd, dd MMM yyyy HH:mm:ss " + offset + Math.Abs(utcOffset.Minutes).ToString("00"),
                CultureInfo.InvariantCulture);
        }

        #endregion Private Methods
    }
}
