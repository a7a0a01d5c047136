/*
 * Builds the GET requests the socket sends. The command becomes the request path after URI
 * escaping, with =, ? and & inside CDATA sections escaped as well. A fixed set of headers and the
 * closing blank line follow.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace HttpSocketLibrary
{
    public class HttpRequest
    {
        private static string EncodeCData(string cData)
        {
            cData = cData.Replace("=", "%3D");
            cData = cData.Replace("?", "%3F");
            cData = cData.Replace("&", "%26");
            return cData;
        }

        public static string EncodeRequest(string request)
        {
            var encodedRequest = new StringBuilder();

            // Escapes in chunks of 32766 characters. A 70000-character request gives count 2, so
            // chunks start at 0 and 32766, and the last takes the 4468 characters from 65532 on.
            int subStringLen = 32766;
            int count = request.Length / subStringLen;

            for (int i = 0; i <= count; i++)
            {
                if (i < count)
                {
                    encodedRequest.Append(Uri.EscapeUriString(request.Substring(subStringLen * i, subStringLen)));
                }
                else
                {
                    encodedRequest.Append(Uri.EscapeUriString(request.Substring(subStringLen * i)));
                }
            }

            request = encodedRequest.ToString();

            // EscapeUriString leaves =, ? and & unchanged, so each span from "![CDATA[" through
            // the next "]]" has them percent-encoded: "![CDATA[a=b]]" becomes "![CDATA[a%3Db]]".
            // An unclosed section ends the scan.
            var startIndex = request.IndexOf("![CDATA[", 0);
            while (startIndex >= 0)
            {
                var endIndex = request.IndexOf("]]", startIndex);
                if (endIndex < 0)
                {
                    break;
                }

                int slen = endIndex - startIndex + "]]".Length;
                var cDataString = request.Substring(startIndex, slen);
                request = request.Remove(startIndex, slen);
                request = request.Insert(startIndex, EncodeCData(cDataString));

                startIndex = request.IndexOf("![CDATA[", endIndex);
            }

            return request;
        }

        #region Public Methods

        public static string CreateGetRequest(string command, Encoding encoding, string uuid, string name, string version)
        {
            var builder = new StringBuilder();
            builder.AppendFormat("GET /{0} HTTP/1.1\r\n", EncodeRequest(command));
            builder.Append("Connection:keep-alive\r\n");
            builder.AppendFormat("Accept-Encoding:{0}\r\n", encoding.WebName);
            builder.AppendFormat("mobileUUID:{0}\r\n", uuid);
            builder.AppendFormat("mobileName:{0}\r\n", name);
            builder.AppendFormat("mobileVersion:{0}\r\n", version);
            builder.Append("\r\n");

            return builder.ToString();
        }

        #endregion Public Methods
    }
}
