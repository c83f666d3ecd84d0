/*
 * Models the parts of a person's name. A null MiddleName is left out, while null family or given
 * names are written as null.
 */
using Newtonsoft.Json;

namespace GarmeMex.SCIM
{
    public class Name
    {
        [JsonProperty("familyName")]
        public string FamilyName { get; set; }
        [JsonProperty("middleName", NullValueHandling = NullValueHandling.Ignore)]
        public string MiddleName { get; set; }
        [JsonProperty("givenName")]
        public string GivenName { get; set; }
    }
}
