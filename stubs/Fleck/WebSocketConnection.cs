// Stands in for the Fleck package, which no registry here serves: a websocket-sharp
// session that calls the handlers App sets on IWebSocketConnection.
using System;
using System.Threading.Tasks;
using WebSocketSharp;
using WebSocketSharp.Server;

namespace Fleck
{
    internal class WebSocketConnection : WebSocketBehavior, IWebSocketConnection
    {
        private Action _onOpen = () => { };
        private Action _onClose = () => { };
        private Action<string> _onMessage = message => { };

        Action IWebSocketConnection.OnOpen { get { return _onOpen; } set { _onOpen = value; } }
        Action IWebSocketConnection.OnClose { get { return _onClose; } set { _onClose = value; } }
        Action<string> IWebSocketConnection.OnMessage { get { return _onMessage; } set { _onMessage = value; } }

        /// <summary>
        /// Sends synchronously and returns an already completed task, whereas Fleck writes
        /// asynchronously and returns a task that finishes later.
        /// </summary>
        Task IWebSocketConnection.Send(string message)
        {
            Send(message);
            return Task.CompletedTask;
        }

        void IWebSocketConnection.Close()
        {
            Context.WebSocket.Close();
        }

        protected override void OnOpen()
        {
            _onOpen();
        }

        protected override void OnMessage(MessageEventArgs e)
        {
            if (e.IsText)
            {
                _onMessage(e.Data);
            }
        }

        protected override void OnClose(CloseEventArgs e)
        {
            _onClose();
        }
    }
}
