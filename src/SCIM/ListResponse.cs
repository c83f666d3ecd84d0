/*
 * Parses a SCIM list reply into a typed page of resources plus its paging counters.
 */
using System.ComponentModel;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace GarmeMex.SCIM
{
    public class ListResponse<T>
    {
        /// <summary>
        /// The Error handler logs each deserialization error when a logger is given and marks it
        /// handled. The failing element is then skipped and parsing continues instead of throwing.
        /// </summary>
        public static ListResponse<T> Parse(string json, Logger logger = null)
        {
            var settings = new JsonSerializerSettings
            {
                Error = delegate (object sender, ErrorEventArgs args)
                {
                    var message = "Parse " + typeof(T).Name + " error: " + args.ErrorContext.Error.Message;
                    logger?.Error(message);
                    args.ErrorContext.Handled = true;
                }
            };
            return JsonConvert.DeserializeObject<ListResponse<T>>(json, settings);
        }

        // NOTE: JsonConvert.DeserializeObject creates an instance of Resources and then adds items to it.
        // So don't initialize Resources with default value.
        [JsonProperty("Resources")]
        public List<T> Resources;
        /// <summary>
        /// Nullable, so a missing key stays null.
        /// </summary>
        [JsonProperty("itemsPerPage")]
        public int? ItemsPerPage { get; set; }
        [JsonProperty("startIndex")]
        public int? StartIndex { get; set; }
        /// <summary>
        /// Populate fills in 0 when the key is missing, so callers always get a number.
        /// </summary>
        [JsonProperty("totalResults", DefaultValueHandling = DefaultValueHandling.Populate)]
        [DefaultValue(0)]
        public int TotalResults { get; set; }
    }
}
