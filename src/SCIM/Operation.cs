/*
 * Models one patch operation with its op, path and value keys.
 */
using Newtonsoft.Json;

namespace GarmeMex.SCIM
{
    public class Operation
    {
        public Operation()
        {
        }

        public Operation(string op, string path, object value)
        {
            Op = op;
            Path = path;
            Value = value;
        }

        [JsonProperty("op")]
        public string Op { get; set; }
        [JsonProperty("path")]
        public string Path { get; set; }
        /// <summary>
        /// Typed as object, so any value is serialized by its runtime type.
        /// </summary>
        [JsonProperty("value")]
        public object Value { get; set; }
    }
}
