/*
 * Carries a JSON-RPC error code alongside the exception message. Opt-in serialization writes only
 * code and message, and Json.NET reads a peer's error object back through the constructor, whose
 * parameter names match those keys.
 */
using Newtonsoft.Json;
using System;

namespace PingPongScratchLinkDongle
{
    /// <summary>
    /// A JSON-RPC 2.0 error; it serializes as the error object {"code": ..., "message": ...}.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class JsonRpcException : Exception
    {
        [JsonProperty("code")]
        public int Code { get; }

        /// <summary>
        /// Overridden only to carry the attribute, because under opt-in serialization the inherited
        /// Message would not be written.
        /// </summary>
        [JsonProperty("message")]
        public override string Message => base.Message;

        public JsonRpcException(int code, string message) : base(message)
        {
            Code = code;
        }

        public static JsonRpcException InvalidRequest(string message) => new JsonRpcException(-32600, message);

        public static JsonRpcException MethodNotFound(string message) => new JsonRpcException(-32601, message);

        public static JsonRpcException InvalidParams(string message) => new JsonRpcException(-32602, message);

        public static JsonRpcException ApplicationError(string message) => new JsonRpcException(-32000, message);
    }
}
