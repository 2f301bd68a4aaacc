/*
 * Checks both directions of the error-object mapping: each factory's exception serializes with its
 * reserved JSON-RPC code, and a peer's error object deserializes into a JsonRpcException.
 */
using Newtonsoft.Json.Linq;
using Xunit;

namespace PingPongScratchLinkDongle.Tests
{
    public class JsonRpcExceptionTests
    {
        [Fact]
        public void SerializesAsErrorObjectWithItsKindsCode()
        {
            var error = JObject.FromObject(JsonRpcException.MethodNotFound("frobnicate"));

            // DeepEquals on the whole object also proves that no other exception properties, such
            // as StackTrace, are written.
            Assert.True(JToken.DeepEquals(JObject.Parse("{\"code\": -32601, \"message\": \"frobnicate\"}"), error));
            Assert.Equal(-32600, (int)JObject.FromObject(JsonRpcException.InvalidRequest("x"))["code"]);
            Assert.Equal(-32602, (int)JObject.FromObject(JsonRpcException.InvalidParams("x"))["code"]);
            // ApplicationError is checked only to fall within the server-error range, -32099 to
            // -32000.
            Assert.InRange((int)JObject.FromObject(JsonRpcException.ApplicationError("x"))["code"], -32099, -32000);
        }

        [Fact]
        public void ReadsPeersErrorObject()
        {
            var response = JObject.Parse("{\"jsonrpc\": \"2.0\", \"id\": 3, \"error\": {\"code\": -32602, \"message\": \"bad\"}}");

            var error = response["error"].ToObject<JsonRpcException>();

            Assert.Equal(-32602, error.Code);
            Assert.Equal("bad", error.Message);
        }
    }
}
