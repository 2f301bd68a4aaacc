// Stands in for the Fleck package, which no registry here serves: one client's
// connection, with the members App uses.
using System;
using System.Threading.Tasks;

namespace Fleck
{
    public interface IWebSocketConnection
    {
        Action OnOpen { get; set; }
        Action OnClose { get; set; }
        Action<string> OnMessage { get; set; }
        Task Send(string message);
        void Close();
    }
}
