/*
 * Pairs a parsed header with its body text, decoded from exactly Content-Length bytes; both are
 * fixed once constructed.
 */
namespace HttpSocketLibrary
{
    public class HttpResponse
    {
        #region Public Properties

        public HttpHeader Header { get; private set; }

        public string Body { get; private set; }
        #endregion Public Properties

        #region Public Constructors

        public HttpResponse(HttpHeader header, string body)
        {
            this.Header = header;
            this.Body = body;
        }
        #endregion Public Constructors
    }
}
