/*
 * JSON shapes for the Yandex 360 extension blocks of SCIM users and groups. Null properties are
 * left out when serialized, so an unset alias list, description, display flag or email is not sent
 * at all.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace GarmeMex.SCIM
{
    public class Yandex360UserExtension
    {
        [JsonProperty("aliases", NullValueHandling = NullValueHandling.Ignore)]
        public List<Alias> Aliases { get; set; }
    }

    public class Yandex360GroupExtension
    {
        [JsonProperty("description", NullValueHandling = NullValueHandling.Ignore)]
        public string Description { get; set; }
        [JsonProperty("displayFlag", NullValueHandling = NullValueHandling.Ignore)]
        public bool? DisplayFlag { get; set; }
        [JsonProperty("email", NullValueHandling = NullValueHandling.Ignore)]
        public string Email { get; set; }
    }

    // Nothing of the enterprise extension is read or written.
    public class EnterpriseUserExtension
    {
    }
}
