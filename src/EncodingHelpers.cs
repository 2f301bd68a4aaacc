/*
 * Converts between raw bytes and the message and encoding fields of JSON-RPC parameters.
 * DecodeBuffer treats an absent encoding as UTF-8 text, while EncodeBuffer writes only base64. Any
 * other encoding raises an invalid-params JsonRpcException.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Text;

namespace PingPongScratchLinkDongle
{
    /// <summary>
    /// The encoded byte payloads of JSON-RPC messages: "message" in the encoding named by "encoding".
    /// </summary>
    public static class EncodingHelpers
    {
        public static byte[] DecodeBuffer(JObject parameters)
        {
            string message = parameters["message"]?.ToObject<string>();
            string encoding = parameters["encoding"]?.ToObject<string>();

            switch (encoding)
            {
                case "base64":
                    return Convert.FromBase64String(message);
                // Only an absent encoding field picks UTF-8, so "hi" decodes to 0x68 0x69; an
                // empty string falls to default and throws.
                case null:
                    return Encoding.UTF8.GetBytes(message);
                default:
                    throw JsonRpcException.InvalidParams(string.Format("unsupported encoding: {0}", encoding));
            }
        }

        public static void EncodeBuffer(byte[] data, string encoding, JObject destination)
        {
            // The check runs before any write, so a refused call leaves destination unchanged.
            if (encoding != "base64")
            {
                throw JsonRpcException.InvalidParams(string.Format("unsupported encoding: {0}", encoding));
            }
            destination["message"] = Convert.ToBase64String(data);
            destination["encoding"] = encoding;
        }
    }
}
