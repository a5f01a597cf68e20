/*
 * Serializable row pairing an Id with a WSId and a Role, under JSON keys that match the property
 * names.
 */
using Newtonsoft.Json;

namespace BaseServices.Models
{
    public class AndroidWorkSpace : BaseModel
    {
        [JsonProperty("Id")]
        public int Id { get; set; }

        [JsonProperty("WSId")]
        public int WSId { get; set; }

        [JsonProperty("Role")]
        public int Role { get; set; }
    }
}
