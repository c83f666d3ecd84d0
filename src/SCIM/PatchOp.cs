/*
 * Models a patch request body: an operation list plus its schema list.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace GarmeMex.SCIM
{
    public class PatchOp
    {
        /// <summary>
        /// Starts with no operations and tagged with the patch schema; Client.UpdateResource sends
        /// nothing while the list stays empty.
        /// </summary>
        public PatchOp()
        {
            Operations = new List<Operation>();
            Schemas = new List<string>()
            {
                SchemaIdentifiers.PatchOp
            };
        }

        [JsonProperty("Operations")]
        public IList<Operation> Operations { get; set; }
        [JsonProperty("schemas")]
        public IList<string> Schemas { get; set; }
    }
}
