/*
 * Maps the JSON "login" field onto the Login string property.
 */
using Newtonsoft.Json;

namespace GarmeMex.SCIM
{
    public class Alias
    {
        [JsonProperty("login")]
        public string Login { get; set; }
    }
}
