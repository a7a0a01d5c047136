/*
 * Checks that HttpResponseTokenizer, fed bytes through Push, raises OnHttpResponse once per
 * complete response, in order, however the bytes are split. Response builds a test response from
 * ToRawHeader text and a UTF-8 body, and HttpSocketTests reuses it.
 */
namespace HttpSocketLibrary.Tests
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;
    using Xunit;

    public class HttpResponseTokenizerTests
    {
        internal static byte[] Response(int status, string body)
        {
            var bodyBytes = Encoding.UTF8.GetBytes(body);
            var header = new HttpHeader(
                status, "OK", DateTime.Now, "TestServer", "text/plain", bodyBytes.Length, "keep-alive", DateTime.Now);
            // Content-Length is set to the body's UTF-8 byte count, not its character count. For
            // example, "héllo wörld ✓" has 13 characters but 17 bytes, because é and ö take two
            // bytes each and ✓ takes three.
            return Encoding.ASCII.GetBytes(header.ToRawHeader()).Concat(bodyBytes).ToArray();
        }

        [Fact]
        public void PushJoinsPiecesIntoOneResponseCountingTheBodyInBytes()
        {
            var tokenizer = new HttpResponseTokenizer();
            var responses = new List<HttpResponse>();
            tokenizer.OnHttpResponse += responses.Add;
            var bytes = Response(200, "héllo wörld ✓");
            // headerEnd is the index of the first body byte, since the header is everything before
            // the body's bytes.
            var headerEnd = bytes.Length - Encoding.UTF8.GetByteCount("héllo wörld ✓");

            // Cut inside the header's closing empty line and inside the body's first multi-byte character.
            var cuts = new[] { 0, headerEnd - 3, headerEnd + 2, bytes.Length };
            for (var i = 1; i < cuts.Length; i++)
            {
                var piece = new byte[cuts[i] - cuts[i - 1]];
                Array.Copy(bytes, cuts[i - 1], piece, 0, cuts[i] - cuts[i - 1]);
                tokenizer.Push(piece);
            }

            // Assert.Single requires exactly one event across the three pushes, so neither the
            // partial header nor the partial body may raise one early.
            var response = Assert.Single(responses);
            Assert.Equal(200, response.Header.HttpStatus);
            Assert.Equal("héllo wörld ✓", response.Body);
        }

        [Fact]
        public void PushRaisesEachResponseInOrderAndAnEmptyBodyForLengthZero()
        {
            var tokenizer = new HttpResponseTokenizer();
            var responses = new List<HttpResponse>();
            tokenizer.OnHttpResponse += responses.Add;

            // Both responses arrive in a single Push, and the second has Content-Length 0. The
            // test expects two events in order, the second with an empty string as its body rather
            // than null.
            tokenizer.Push(Response(201, "first").Concat(Response(204, string.Empty)).ToArray());

            Assert.Equal(new[] { 201, 204 }, responses.Select(r => r.Header.HttpStatus));
            Assert.Equal(new[] { "first", string.Empty }, responses.Select(r => r.Body));
        }
    }
}
