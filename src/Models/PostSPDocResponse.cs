/*
 * Reports a status string plus validation results for one single part and for a list of parts.
 */
using Newtonsoft.Json;

namespace BaseServices.Models
{
    public class PostSPDocResponse<T,V>
    {
        public const string OkStatus = "OK";
        public const string ErrorStatus = "ERR";

        [JsonProperty("status")]
        public string status;

        /// <summary>
        /// This is the only constructor, and it takes the initial status. It is meant for OkStatus
        /// ("OK") or ErrorStatus ("ERR"), but any string is accepted.
        /// </summary>
        public PostSPDocResponse(string initStatus)
        {
            status = initStatus;
        }

        [JsonProperty("spDocValidation")]
        public T SPDocValidation { get; set; }

        [JsonProperty("spaDocValidation")]
        public List<V> SPADocValidation { get; set; }

    }
}
