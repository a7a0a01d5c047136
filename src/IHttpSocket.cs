/*
 * Contract for a disposable connection that sends GET commands with mobile identity headers and
 * raises OnHttpResponse per response, exposing endpoint, identity, encoding and state.
 */
using System;

namespace HttpSocketLibrary
{
    public interface IHttpSocket : IDisposable
    {
        void Disconnect();
        void SendAction(string command);
        void SendAction(string command, string uuid);
        void Connect();
        
        event Action<HttpResponse> OnHttpResponse;

        string IP { get; }
        int Port { get; }
        string MobileUUID { get; set; }
        string MobileName { get; set; }
        string MobileVersion { get; set; }
        System.Text.Encoding ContentEncoding { get; set; } 
        bool IsConnected { get; }
    }
}
