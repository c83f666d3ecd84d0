/*
 * Models a SCIM group and its member references for JSON.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace GarmeMex.SCIM
{
    public class Group
    {
        [JsonProperty("id", NullValueHandling = NullValueHandling.Ignore)]
        public string Id { get; set; }
        [JsonProperty("externalId", NullValueHandling = NullValueHandling.Ignore)]
        public string ExternalId { get; set; }
        [JsonProperty("displayName")]
        public string DisplayName { get; set; }
        [JsonProperty("groupType", NullValueHandling = NullValueHandling.Ignore)]
        public string GroupType { get; set; }
        [JsonProperty("members")]
        public List<GroupMember> Members { get; set; }
        [JsonProperty("schemas")]
        public List<string> Schemas { get; set; }
        /// <summary>
        /// Keyed by the extension's schema identifier and left out of the JSON when null.
        /// </summary>
        [JsonProperty(
            SchemaIdentifiers.Y360Group,
            NullValueHandling = NullValueHandling.Ignore)]
        public Yandex360GroupExtension Yandex360Extension { get; set; }

        /// <summary>
        /// A new group has an empty member list, which serializes as an empty array rather than
        /// null, and carries the core group schema.
        /// </summary>
        public Group()
        {
            Members = new List<GroupMember>();
            Schemas = new List<string>() {SchemaIdentifiers.CoreGroup};
        }
    }

    /// <summary>
    /// One member reference as written in the group's members array.
    /// </summary>
    public class GroupMember
    {
        [JsonProperty("value")]
        public string Value { get; set; }

        // Null if type is not known.
        [JsonProperty("type", NullValueHandling = NullValueHandling.Ignore)]
        public string Type { get; set; }
    }
}
