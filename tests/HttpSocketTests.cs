/*
 * Runs HttpSocket against a TcpListener on a free loopback port, with the server side on a Task.
 * The tests cover echoed actions, a response split across receives followed by a server close,
 * Dispose without Connect, and constructor argument checks. Responses are collected in a
 * BlockingCollection, and TryTake with Timeout lets each test wait a bounded time for each event.
 */
namespace HttpSocketLibrary.Tests
{
    using System;
    using System.Collections.Concurrent;
    using System.Net;
    using System.Net.Sockets;
    using System.Text;
    using System.Threading;
    using System.Threading.Tasks;
    using Xunit;

    public class HttpSocketTests
    {
        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(5);

        // Answers each request on one connection with a header from ToRawHeader and the request itself as body.
        private static void EchoRequests(TcpListener listener)
        {
            using (var client = listener.AcceptTcpClient())
            {
                var stream = client.GetStream();
                var received = string.Empty;
                var buffer = new byte[1024];
                int count;
                // Read returns 0 once the client closes, which ends the loop and lets the using
                // block close the connection.
                while ((count = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    received += Encoding.UTF8.GetString(buffer, 0, count);
                    int end;
                    // Each empty line ends one request, which is answered with the whole request
                    // text, including its closing CRLFCRLF, as the body. The rest is kept for the
                    // next read, so two requests in one read produce two answers.
                    while ((end = received.IndexOf("\r\n\r\n")) >= 0)
                    {
                        var answer = HttpResponseTokenizerTests.Response(200, received.Substring(0, end + 4));
                        received = received.Substring(end + 4);
                        stream.Write(answer, 0, answer.Length);
                    }
                }
            }
        }

        [Fact]
        public void SendActionReachesTheServerAndEachAnswerComesBack()
        {
            // Port 0 lets the system pick a free port, which is read back from LocalEndpoint.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Task.Run(() => EchoRequests(listener));
            var responses = new BlockingCollection<HttpResponse>();
            IHttpSocket socket = new HttpSocket("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port, "uuid-1");
            socket.MobileName = "phone";
            socket.MobileVersion = "2.0";
            socket.OnHttpResponse += responses.Add;

            // This action is sent before Connect. The loop below takes "play" as the first answer,
            // so this action must produce no answer.
            socket.SendAction("before connect");
            socket.Connect();
            Assert.True(socket.IsConnected);
            socket.SendAction("play");
            // The second argument replaces the socket's UUID for this request only, so the echoed
            // rows are expected to show mobileUUID:uuid-2.
            socket.SendAction("stop", "uuid-2");

            HttpResponse response;
            foreach (var (command, uuid) in new[] { ("play", "uuid-1"), ("stop", "uuid-2") })
            {
                Assert.True(responses.TryTake(out response, Timeout));
                Assert.Equal(200, response.Header.HttpStatus);
                Assert.StartsWith("GET /" + command + " HTTP/1.1\r\n", response.Body);
                // The expected row order is mobileUUID, then mobileName, then mobileVersion,
                // matching HttpRequestTests.
                Assert.Contains("mobileUUID:" + uuid + "\r\nmobileName:phone\r\nmobileVersion:2.0\r\n", response.Body);
            }

            socket.Disconnect();
            Assert.False(socket.IsConnected);
            // Dispose after Disconnect is expected not to throw.
            Assert.Null(Record.Exception(() => socket.Dispose()));
            listener.Stop();
        }

        [Fact]
        public void AZeroByteInABodyArrivesAndAClosedConnectionDisconnects()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            // The body "a\0b" is three bytes, so writing bytes.Length - 3 sends exactly the
            // header.
            var bytes = HttpResponseTokenizerTests.Response(200, "a\0b");
            Task.Run(() =>
            {
                using (var client = listener.AcceptTcpClient())
                {
                    // The header comes alone in one receive, the body in the next, then the server closes.
                    client.GetStream().Write(bytes, 0, bytes.Length - 3);
                    Thread.Sleep(200);
                    client.GetStream().Write(bytes, bytes.Length - 3, 3);
                }
            });
            var responses = new BlockingCollection<HttpResponse>();
            var socket = new HttpSocket("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port);
            socket.OnHttpResponse += responses.Add;
            socket.Connect();

            HttpResponse response;
            Assert.True(responses.TryTake(out response, Timeout));
            Assert.Equal("a\0b", response.Body);
            // The server closes the connection when its using block ends, and IsConnected is
            // expected to turn false within Timeout without any call to Disconnect.
            Assert.True(SpinWait.SpinUntil(() => !socket.IsConnected, Timeout));
            socket.Dispose();
            listener.Stop();
        }

        [Fact]
        public void DisposeOfASocketThatNeverConnectedThrowsNothing()
        {
            Assert.Null(Record.Exception(() => new HttpSocket("127.0.0.1", 80).Dispose()));
        }

        [Fact]
        public void TheConstructorRefusesABadIpOrPort()
        {
            Assert.Throws<ArgumentException>(() => new HttpSocket("not an ip", 80));
            // Ports 0 and 65536 lie just outside 1 to 65535, and both are expected to be refused.
            Assert.Throws<ArgumentOutOfRangeException>(() => new HttpSocket("127.0.0.1", 0));
            Assert.Throws<ArgumentOutOfRangeException>(() => new HttpSocket("127.0.0.1", 65536));
        }
    }
}
