/*
 * Exercises EncodingHelpers on a base64 round trip, on a message with no encoding, which is read
 * as UTF-8, and on an unsupported encoding, which must throw an invalid-params JsonRpcException.
 */
using Newtonsoft.Json.Linq;
using Xunit;

namespace PingPongScratchLinkDongle.Tests
{
    public class EncodingHelpersTests
    {
        [Fact]
        public void Base64EncodeThenDecodeGivesSameBytes()
        {
            var data = new byte[] { 0xFF, 0xFF, 0x00, 0xAA, 0x00, 0x00, 0xAD, 0x00, 0x0B, 0x0A, 0x0D };
            var message = new JObject();

            EncodingHelpers.EncodeBuffer(data, "base64", message);

            Assert.Equal("base64", (string)message["encoding"]);
            Assert.Equal("//8AqgAArQALCg0=", (string)message["message"]);
            // Decoding the same object works because EncodeBuffer wrote both the message and the
            // encoding field that DecodeBuffer reads.
            Assert.Equal(data, EncodingHelpers.DecodeBuffer(message));
        }

        [Fact]
        public void DecodesMessageWithoutEncodingAsUtf8()
        {
            Assert.Equal(new byte[] { 0x68, 0x69 }, EncodingHelpers.DecodeBuffer(JObject.Parse("{\"message\": \"hi\"}")));
        }

        [Fact]
        public void RefusesUnknownEncodingAsInvalidParams()
        {
            // Any encoding other than base64 or an absent one is refused, hex included.
            var parameters = JObject.Parse("{\"message\": \"6869\", \"encoding\": \"hex\"}");

            var error = Assert.Throws<JsonRpcException>(() => EncodingHelpers.DecodeBuffer(parameters));

            Assert.Equal(-32602, error.Code);
        }
    }
}
