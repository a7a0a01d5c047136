/*
 * Keeps one TCP connection to an IPv4 endpoint, sends GET commands over it and reports each parsed
 * response through OnHttpResponse. The constructor checks the address and port and wires up the
 * tokenizer. Connect connects synchronously and starts a background loop that feeds received bytes
 * to the tokenizer; responses are forwarded on that loop's thread. The _isConnected flag is shared
 * by the loop, the send methods and Disconnect. Clearing it ends the loop and makes sends return
 * without doing anything.
 */
namespace HttpSocketLibrary
{
    using System;
    using System.Net;
    using System.Net.Sockets;
    using System.Text;
    using System.Threading;

    public class HttpSocket : IHttpSocket
    {
        #region Private Fields

        private Thread _receiveThread;

        private readonly HttpResponseTokenizer _tokenizer;

        /// <summary>
        /// Volatile, so the receive loop sees a change that Disconnect makes on another thread.
        /// </summary>
        public volatile bool _isConnected;

        #endregion Private Fields

        #region Public Properties

        public string IP { get; private set; }

        public int Port { get; private set; }

        public string MobileUUID { get; set; }

        public string MobileName { get; set; }

        public string MobileVersion { get; set; }

        public Encoding ContentEncoding { get; set; }

        #endregion Public Properties

        #region Private Properties

        private Socket WorkSocket { get; set; }

        private IPEndPoint RemoteEndPoint { get; set; }

        #endregion Private Properties

        #region Public Events

        public event Action<HttpResponse> OnHttpResponse;

        #endregion Public Events

        #region Public Constructors

        public HttpSocket(string ip, int port)
            : this(ip, port, string.Empty)
        {
        }

        public HttpSocket(string ip, int port, string mobileUUID)
            : this(ip, port, mobileUUID, Encoding.UTF8)
        {

        }

        /// <summary>
        /// Held by the receive loop for its whole run, so a loop started by another Connect waits
        /// until the first one ends.
        /// </summary>
        object _lockObject = new object();

        public HttpSocket(string ip, int port, string mobileUUID, Encoding encoding)
        {
            this.IP = string.Empty;
            this.Port = 0;
            this.MobileUUID = string.Empty;
            this.MobileName = string.Empty;
            this.MobileVersion = string.Empty;

            IPAddress validIp = null;
            if (!IPAddress.TryParse(ip, out validIp))
            {
                throw new ArgumentException("IP is not valid value.");
            }

            // Port 0 or 70000 throws; any value from 1 to 65535 is accepted.
            if (port < 1 || port > 65535)
            {
                throw new ArgumentOutOfRangeException(
                        "Port",
                        "Ports number must be in the 1-65535 range. Note: 256 and bellow are normally reserved.");
            }

            this.IP = validIp.ToString();
            this.Port = port;
            this.MobileUUID = mobileUUID;
            ContentEncoding = encoding;

            WorkSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            WorkSocket.NoDelay = true;
            RemoteEndPoint = new IPEndPoint(validIp, this.Port);

            _tokenizer = new HttpResponseTokenizer(ContentEncoding);
            _tokenizer.OnHttpResponse += TokenizerOnHttpResponse;
        }

        #endregion Public Constructors

        #region Private Methods

        private void TokenizerOnHttpResponse(HttpResponse httpResponse)
        {
            if (OnHttpResponse != null)
            {
                OnHttpResponse(httpResponse);
            }
        }

        #endregion Private Methods

        #region Public Methods

        /// <summary>
        /// Blocks until the connection succeeds or throws. The flag is set before Receive so the
        /// loop does not exit at once.
        /// </summary>
        public void Connect()
        {
            WorkSocket.Connect(RemoteEndPoint);
            if (WorkSocket.Connected)
            {
                this._isConnected = true;
                Receive();
            }
        }

        public bool IsConnected
        {
            get
            {
                return _isConnected;
            }
        }

        public void Disconnect()
        {
            try
            {
                this._isConnected = false;
                // The pause gives the receive loop time to see the cleared flag. Disconnect(false)
                // means this socket cannot be connected again. Errors, such as disconnecting a
                // socket that never connected, are ignored.
                Thread.Sleep(100);
                WorkSocket.Disconnect(false);
            }
            catch 
            {
            }
        }

        public void Dispose()
        {
            Disconnect();
            if (WorkSocket.Connected)
            {
                WorkSocket.Shutdown(SocketShutdown.Both);
            }
            WorkSocket.Close();
            WorkSocket.Dispose();
        }

        #endregion Public Methods

        #region Receive

        private void Receive()
        {
            // The dedicated thread only hands OnInvokeBegin to the thread pool through BeginInvoke
            // and then ends, so the loop itself runs on a pool thread.
            _receiveThread = new Thread(BeginReceive);
            _receiveThread.IsBackground = true;
            _receiveThread.Priority = ThreadPriority.Highest;
            _receiveThread.Start();
        }

        private void BeginReceive()
        {
            new Action(OnInvokeBegin).BeginInvoke(null, null);
        }

        private void OnInvokeBegin()
        {
            lock (_lockObject)
            {
                while (_isConnected)
                {
                    byte[] buffer;
                    try
                    {
                        buffer = new byte[512];
                        var count = WorkSocket.Receive(buffer);
                        // Zero bytes means the remote side closed the connection.
                        if (count == 0)
                        {
                            Disconnect();
                            break;
                        }

                        // Trims the buffer to the bytes actually received, since the tokenizer
                        // appends the whole array.
                        Array.Resize(ref buffer, count);
                        OnReceive(buffer);
                    }
                    catch
                    {
                        Disconnect();
                        break;
                    }
                }
            }
        }

        private void OnReceive(byte[] data)
        {
            _tokenizer.Push(data);
        }

        #endregion Receive

        #region SendAction

        public void SendAction(string command)
        {
            if (!_isConnected)
            {
                return;
            }
            SendAction(command, MobileUUID);
        }

        public void SendAction(string command, string uuid)
        {
            if (!_isConnected)
            {
                return;
            }
            
            var httpRequest = HttpRequest.CreateGetRequest(command, this.ContentEncoding, uuid, MobileName, MobileVersion);
            // The whole request, headers included, is encoded with ContentEncoding.
            var buffer = ContentEncoding.GetBytes(httpRequest);
            // Locking the socket serializes sends from several threads. The sleep inside the lock
            // spaces consecutive sends at least 100 ms apart.
            lock (WorkSocket)
            {
                try
                {
                    WorkSocket.BeginSend(buffer, 0, buffer.Length, SocketFlags.None, new AsyncCallback(SendActionCallback), WorkSocket);
                    Thread.Sleep(100);
                }
                catch
                {
                    Disconnect();
                }
            }
        }

        private void SendActionCallback(IAsyncResult result)
        {
            if (result == null)
            {
                return;
            }

            var socket = result.AsyncState as Socket;
            
            try
            {
                if (socket != null)
                {
                    socket.EndSend(result);
                }
            }
            catch (SocketException ex)
            {
                // These errors only cause a 30 ms pause and the send is not retried; any other
                // socket error disconnects.
                if (ex.SocketErrorCode == SocketError.WouldBlock ||
                    ex.SocketErrorCode == SocketError.IOPending ||
                    ex.SocketErrorCode == SocketError.NoBufferSpaceAvailable)
                {
                    Thread.Sleep(30);
                }
                else
                {
                    Disconnect();
                }
            }
        }

        #endregion SendAction
    }
}
