/*
 * Wraps a single name string, flagged for codepage conversion and serialized under the key Name.
 */
using BaseServices.Util;
using Newtonsoft.Json;

namespace BaseServices.Models
{
    public class ItemName : BaseModel
    {
        [CodePage(NeedsToConvert = true), JsonProperty("Name")]
        public string Name { get; set; }
    }
}
