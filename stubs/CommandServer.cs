// A stand-in for the server that receives the actions from a phone. It is not that server: it only
// answers each GET request that HttpSocket sends, on a connection kept open, with a body that tells
// what the request asked for, so that the example has something real to talk to.
namespace HttpSocketLibrary.Stubs
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Net;
    using System.Net.Sockets;
    using System.Text;
    using System.Threading;

    public class CommandServer
    {
        #region Public Methods

        public static void Main(string[] args)
        {
            var listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
            listener.Start();
            Console.WriteLine("CommandServer listening on 127.0.0.1:{0}", args[0]);

            while (true)
            {
                var client = listener.AcceptTcpClient();
                var thread = new Thread(() => Serve(client));
                thread.IsBackground = true;
                thread.Start();
            }
        }

        #endregion Public Methods

        #region Private Methods

        private static void Serve(TcpClient client)
        {
            using (client)
            {
                var stream = client.GetStream();
                var reader = new StreamReader(stream, Encoding.UTF8);
                string requestLine;

                while ((requestLine = reader.ReadLine()) != null)
                {
                    if (requestLine.Length == 0)
                    {
                        continue;
                    }

                    var rows = new Dictionary<string, string>();
                    string row;
                    while (!string.IsNullOrEmpty(row = reader.ReadLine()))
                    {
                        var colon = row.IndexOf(':');
                        if (colon > 0)
                        {
                            rows[row.Substring(0, colon).Trim()] = row.Substring(colon + 1).Trim();
                        }
                    }

                    var body = string.Format(
                        "path={0} mobileUUID={1} mobileName={2} mobileVersion={3}",
                        requestLine.Split(' ')[1],
                        Row(rows, "mobileUUID"),
                        Row(rows, "mobileName"),
                        Row(rows, "mobileVersion"));
                    Console.WriteLine("Request {0}", body);

                    var bodyBytes = Encoding.UTF8.GetBytes(body);
                    var header = new HttpHeader(
                        200,
                        "OK",
                        DateTime.Now,
                        "CommandServer",
                        "text/plain; charset=utf-8",
                        bodyBytes.Length,
                        "keep-alive",
                        DateTime.Now);
                    var headerBytes = Encoding.ASCII.GetBytes(header.ToRawHeader());
                    stream.Write(headerBytes, 0, headerBytes.Length);
                    stream.Write(bodyBytes, 0, bodyBytes.Length);
                }
            }
        }

        private static string Row(Dictionary<string, string> rows, string name)
        {
            string value;
            return rows.TryGetValue(name, out value) ? value : string.Empty;
        }

        #endregion Private Methods
    }
}
