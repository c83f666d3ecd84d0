/*
 * Models a shared contact resource for JSON: name, emails, phone numbers, organization fields and
 * a schema list.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace GarmeMex.SCIM
{
    public class SharedContact
    {
        /// <summary>
        /// Starts with an empty name, empty email and phone lists and the shared-contact schema, so
        /// AddSchema can append without null checks.
        /// </summary>
        public SharedContact()
        {
            Name = new Name();
            Emails = new List<Email>();
            PhoneNumbers = new List<PhoneNumber>();
            Schemas = new List<string>() {
                SchemaIdentifiers.Y360SharedContact
            };
        }

        [JsonProperty("id", NullValueHandling = NullValueHandling.Ignore)]
        public string Id { get; set; }
        /// <summary>
        /// ExternalId and Address have no null-ignore setting and are written as null when unset,
        /// while the other optional strings are dropped.
        /// </summary>
        [JsonProperty("externalId")]
        public string ExternalId { get; set; }
        [JsonProperty("address")]
        public string Address { get; set; }
        [JsonProperty("title", NullValueHandling = NullValueHandling.Ignore)]
        public string Title { get; set; }
        [JsonProperty("company", NullValueHandling = NullValueHandling.Ignore)]
        public string Company { get; set; }
        [JsonProperty("department", NullValueHandling = NullValueHandling.Ignore)]
        public string Department { get; set; }
        [JsonProperty("emails", NullValueHandling = NullValueHandling.Ignore)]
        public List<Email> Emails { get; set; }
        [JsonProperty("name")]
        public Name Name { get; set; }
        [JsonProperty("phoneNumbers", NullValueHandling = NullValueHandling.Ignore)]
        public List<PhoneNumber> PhoneNumbers { get; set; }
        [JsonProperty("schemas")]
        public List<string> Schemas { get; set; }

        /// <summary>
        /// Adds a schema identifier only if it is absent; adding the same one twice leaves a single
        /// entry.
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
