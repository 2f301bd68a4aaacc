/*
 * Reads a filter's namePrefix and groupId; a missing namePrefix marks the filter empty, while a
 * missing groupId becomes an empty string.
 */
using Newtonsoft.Json.Linq;

namespace PingPongScratchLinkDongle
{
    /// <summary>
    /// One entry of a discover request's "filters".
    /// </summary>
    public class BLEScanFilter
    {
        public string NamePrefix { get; }

        public string GroupId { get; }

        public bool IsEmpty => NamePrefix == null;

        public BLEScanFilter(JToken filter)
        {
            NamePrefix = filter["namePrefix"]?.ToObject<string>();
            // A numeric id converts too: 12 gives "12".
            GroupId = filter["groupId"]?.ToObject<string>() ?? "";
        }
    }
}
