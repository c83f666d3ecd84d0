/*
 * Models an email entry with value equality, so entries can be compared and hashed.
 */
using System;
using Newtonsoft.Json;

namespace GarmeMex.SCIM
{
    public class Email
    {
        public const string Work = "work";
        public const string Home = "home";
        public const string Other = "other";

        [JsonProperty("value")]
        public string Value { get; set; }
        [JsonProperty("type")]
        public string Type { get; set; }
        /// <summary>
        /// Serialized under the capitalized key "Primary", unlike the lower-case value and type
        /// keys.
        /// </summary>
        [JsonProperty("Primary")]
        public bool Primary { get; set; }

        public override bool Equals(Object obj)
        {
            if (obj == null) return false;
            if (GetType() != obj.GetType()) return false;

            var e = (Email)obj;
            // Values compare ignoring case, so "Ab" equals "aB"; type and primary flag must match
            // exactly.
            return Value.ToLower() == e.Value.ToLower() && Type == e.Type && Primary == e.Primary;
        }

        public override int GetHashCode()
        {
            // Hashes the lower-cased value so case-only differences hash alike, matching Equals; a
            // null Type contributes 0.
            return Value.ToLower().GetHashCode() ^ (Type?.GetHashCode() ?? 0) ^ Primary.GetHashCode();
        }
    }
}
