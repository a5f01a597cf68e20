/*
 * Generic JSON envelope that pairs a T1 result with T2 data, serialized under the lowercase keys
 * "result" and "data".
 */
using Newtonsoft.Json;

namespace BaseServices.Models
{
    public class APIResponse<T1, T2>
    {
        public APIResponse(T1 result, T2 data)
        {
            this.result = result;
            this.data = data;
        }

        [JsonProperty("result")]
        public T1 result { get; set; }

        [JsonProperty("data")]
        public T2 data { get; set; }
    }
}
