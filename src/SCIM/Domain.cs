/*
 * Models a domain resource for JSON, with an id, a name, a master flag and a schema list.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace GarmeMex.SCIM
{
    public class Domain
    {
        [JsonProperty("id")]
        public string Id { get; set; }
        [JsonProperty("name")]
        public string Name { get; set; }
        [JsonProperty("master")]
        public bool Master { get; set; }
        [JsonProperty("schemas")]
        public List<string> Schemas { get; set; }

        /// <summary>
        /// New domains start tagged with the domain schema identifier.
        /// </summary>
        public Domain()
        {
            Schemas = new List<string>()
                {SchemaIdentifiers.Y360Domain};
        }
    }
}
