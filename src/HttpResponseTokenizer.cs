/*
 * Reassembles HTTP responses from a byte stream that may arrive in pieces of any size. Push
 * appends each piece to a shared buffer, then repeatedly cuts off one of two things. With no
 * header pending it takes a header up to and including its blank line; with a header held it takes
 * exactly Content-Length body bytes. Each completed body is decoded and raised through
 * OnHttpResponse with its header, and leftover bytes wait for the next Push.
 */
namespace HttpSocketLibrary
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;

    public class HttpResponseTokenizer
    {
        #region Private Fields

        private const string HeaderDelimiter = "\r\n\r\n";

        private readonly byte[] _headerDelimiterBytes;

        private readonly Encoding _encoding;

        private readonly List<byte> _contents;

        /// <summary>
        /// Null while a header is awaited; holds the parsed header while its body is awaited.
        /// </summary>
        private HttpHeader CurrentHttpHeader;

        #endregion Private Fields

        #region Public Events

        public event Action<HttpResponse> OnHttpResponse;

        #endregion Public Events

        #region Public Constructors

        public HttpResponseTokenizer()
            : this(Encoding.UTF8)
        {
        }
        
        /// <summary>
        /// Field initializers run before the constructor body, so this is set when the delimiter
        /// bytes are computed.
        /// </summary>
        readonly Encoding _headerEncoding = Encoding.ASCII;

        public HttpResponseTokenizer(Encoding encoding)
        {
            this._encoding = encoding;
            this._contents = new List<byte>();
            this._headerDelimiterBytes = this._headerEncoding.GetBytes(HeaderDelimiter);
        }
        #endregion Public Constructors

        #region Public Methods

        public void Push(byte[] bytes)
        {
            this._contents.AddRange(bytes);
            

            var splitIndex = 0;
            while ((splitIndex = this.GetSplitIndex(this._contents.ToArray())) >= 0)
            {
                var bytesBuffer = new byte[splitIndex];
                Array.Copy(this._contents.ToArray(), 0, bytesBuffer, 0, splitIndex);

                if (this.CurrentHttpHeader == null)
                {
                    var rawHeader = this._headerEncoding.GetString(bytesBuffer);
                    // The split includes the blank line, matching what Parse requires. A header
                    // that Parse rejects leaves this null, so those bytes are dropped and the next
                    // blank line is read as a new header.
                    this.CurrentHttpHeader = HttpHeader.Parse(rawHeader);
                }
                else
                {
                    var content = this._encoding.GetString(bytesBuffer);
                    var response = new HttpResponse(this.CurrentHttpHeader, content);

                    if (this.OnHttpResponse != null)
                    {
                        this.OnHttpResponse(response);
                    }

                    this.CurrentHttpHeader = null;
                }

                // Suppose a 100-byte header with Content-Length 20 and 30 more bytes arrive
                // together. The first pass removes the header, the second removes 20 body bytes,
                // and 10 stay buffered.
                this._contents.RemoveRange(0, splitIndex);
            }
        }

        #endregion Public Methods

        #region Private Methods

        private int GetSplitIndex(byte[] bytes)
        {
            var result = 0;

            if (this.CurrentHttpHeader == null)
            {
                result = this.GetIndexOfByteSequence(bytes, this._headerDelimiterBytes);
                if (result >= 0)
                {
                    result += HeaderDelimiter.Length;
                }
            }
            else
            {
                // A Content-Length of 0 splits at once, giving a response with an empty body.
                result = (bytes.Length >= this.CurrentHttpHeader.ContentLength) ?
                    this.CurrentHttpHeader.ContentLength :
                    -1;
            }

            return result;
        }

        /// <summary>
        /// Returns the first position where the whole sequence matches, or -1, skipping positions
        /// too near the end to hold it; the sequence must not be empty.
        /// </summary>
        public int GetIndexOfByteSequence(byte[] textBytes, byte[] sequenceBytes)
        {
            var sequenceBytesLen = sequenceBytes.Length;
            var textBytesLen = textBytes.Length;
            var firstElement = sequenceBytes[0];

            for (var i = 0; i < textBytesLen; i++)
            {
                if (firstElement == textBytes[i] && (textBytesLen - i) >= sequenceBytesLen)
                {
                    var compareBytes = new byte[sequenceBytesLen];
                    Array.Copy(textBytes, i, compareBytes, 0, sequenceBytesLen);

                    if (compareBytes.SequenceEqual(sequenceBytes))
                    {
                        return i;
                    }
                }
            }

            return -1;
        }

        #endregion Private Methods
    }
}
