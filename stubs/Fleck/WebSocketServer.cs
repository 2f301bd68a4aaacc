// Stands in for the Fleck package, which no registry here serves: a secure WebSocket
// server whose TLS, handshake and framing are websocket-sharp's.
using System;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;

namespace Fleck
{
    public class WebSocketServer : IDisposable
    {
        private readonly WebSocketSharp.Server.WebSocketServer _server;

        public WebSocketServer(string location)
        {
            _server = new WebSocketSharp.Server.WebSocketServer(location);
            _server.SslConfiguration.EnabledSslProtocols = SslProtocols.Tls12;
        }

        /// <summary>
        /// Only stored here and never read, whereas Fleck restarts listening after an accept error
        /// when it is set.
        /// </summary>
        public bool RestartAfterListenError { get; set; }

        public X509Certificate2 Certificate
        {
            get { return _server.SslConfiguration.ServerCertificate; }
            set { _server.SslConfiguration.ServerCertificate = value; }
        }

        public void Start(Action<IWebSocketConnection> config)
        {
            _server.Log.Level = (WebSocketSharp.LogLevel)FleckLog.Level;
            _server.AddWebSocketService<WebSocketConnection>("/", config);
            try
            {
                _server.Start();
            }
            catch (InvalidOperationException ex) when (ex.InnerException is SocketException)
            {
                throw ex.InnerException;
            }
        }

        public void Dispose()
        {
            _server.Stop();
        }
    }
}
