/*
 * Models a phone entry with its type and value.
 */
using Newtonsoft.Json;

namespace GarmeMex.SCIM
{
    public class PhoneNumber
    {
        public const string Work = "work";
        public const string Mobile = "mobile";
        public const string Ip = "ip";

        [JsonProperty("type")]
        public string Type { get; set; }
        [JsonProperty("value")]
        public string Value { get; set; }
        /// <summary>
        /// Nullable and omitted when null, so an unset flag never reaches the JSON.
        /// </summary>
        [JsonProperty("primary", NullValueHandling = NullValueHandling.Ignore)]
        public bool? Primary { get; set; }
    }
}
