/*
 * Models a SCIM user resource for JSON, with two optional extension objects, each keyed by its
 * schema identifier.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace GarmeMex.SCIM
{
    public class User
    {
        /// <summary>
        /// New users start with an empty name, an empty email list and the core user schema.
        /// </summary>
        public User()
        {
            Name = new Name();
            Emails = new List<Email>();
            Schemas = new List<string>() {SchemaIdentifiers.CoreUser};
        }

        [JsonProperty("id", NullValueHandling = NullValueHandling.Ignore)]
        public string Id { get; set; }
        [JsonProperty("externalId", NullValueHandling = NullValueHandling.Ignore)]
        public string ExternalId { get; set; }
        /// <summary>
        /// A plain bool that is always written, so an unset user serializes as active false.
        /// </summary>
        [JsonProperty("active")]
        public bool Active { get; set; }
        [JsonProperty("userName")]
        public string UserName { get; set; }
        [JsonProperty("displayName")]
        public string DisplayName { get; set; }
        [JsonProperty("name")]
        public Name Name { get; set; }
        [JsonProperty("emails")]
        public List<Email> Emails { get; set; }
        [JsonProperty("phoneNumbers", NullValueHandling = NullValueHandling.Ignore)]
        public List<PhoneNumber> PhoneNumbers { get; set; }
        [JsonProperty("title", NullValueHandling = NullValueHandling.Ignore)]
        public string Title { get; set; }
        /// <summary>
        /// Both extensions are left out of the JSON when null; setting one does not add its
        /// identifier to Schemas.
        /// </summary>
        [JsonProperty(
            SchemaIdentifiers.Y360User,
            NullValueHandling = NullValueHandling.Ignore)]
        public Yandex360UserExtension Yandex360Extension { get; set; }
        [JsonProperty(
            SchemaIdentifiers.EnterpriseUser,
            NullValueHandling = NullValueHandling.Ignore)]
        public EnterpriseUserExtension EnterpriseExtension { get; set; }
        [JsonProperty("schemas")]
        public List<string> Schemas { get; set; }

        /// <summary>
        /// Appends a schema identifier only if it is not already listed; adding the core user
        /// schema again leaves one entry.
        /// </summary>
        public void AddSchema(string schemaName)
        {
            if (!Schemas.Contains(schemaName))
            {
                Schemas.Add(schemaName);
            }
        }
    }
}
