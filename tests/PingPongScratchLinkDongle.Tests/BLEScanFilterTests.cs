/*
 * Checks that a filter's fields are read: a string or numeric groupId both come out as "12", and
 * an empty object gives an empty groupId and an empty filter.
 */
using Newtonsoft.Json.Linq;
using Xunit;

namespace PingPongScratchLinkDongle.Tests
{
    public class BLEScanFilterTests
    {
        [Fact]
        public void ReadsNamePrefixAndGroupIdOfAFilter()
        {
            var named = new BLEScanFilter(JObject.Parse("{\"namePrefix\": \"PINGPONG\", \"groupId\": \"12\"}"));
            var numbered = new BLEScanFilter(JObject.Parse("{\"namePrefix\": \"PINGPONG\", \"groupId\": 12}"));
            var empty = new BLEScanFilter(JObject.Parse("{}"));

            Assert.Equal("PINGPONG", named.NamePrefix);
            Assert.Equal("12", named.GroupId);
            Assert.False(named.IsEmpty);
            Assert.Equal("12", numbered.GroupId);
            Assert.Equal("", empty.GroupId);
            Assert.True(empty.IsEmpty);
        }
    }
}
