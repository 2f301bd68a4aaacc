// Stands in for the Fleck package, which no registry here serves: the log level
// App sets, handed on to websocket-sharp's logger when the server starts.
namespace Fleck
{
    public enum LogLevel
    {
        Debug = (int)WebSocketSharp.LogLevel.Debug,
        Info = (int)WebSocketSharp.LogLevel.Info
    }

    public static class FleckLog
    {
        public static LogLevel Level { get; set; } = LogLevel.Info;
    }
}
