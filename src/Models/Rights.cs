/*
 * Holds one access-right record that ties a ugId, a subsystem and a form id to an access-right
 * string.
 */
using Newtonsoft.Json;

namespace BaseServices.Models
{
    public class Rights
    {
        [JsonProperty("ugId")]
        public int ugId { get; set; }
        [JsonProperty("SubSystem")]
        public int SubSystem { get; set; }
        [JsonProperty("FormId")]
        public int FormId { get; set; }
        [JsonProperty("accessRight")]
        public string accessRight { get; set; }
        /// <summary>
        /// Newtonsoft.Json uses this empty constructor when deserializing.
        /// </summary>
        public Rights() { }
    }
}
