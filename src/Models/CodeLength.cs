/*
 * Plain pair of a LevelId and its Length; it does not derive from BaseModel.
 */
using Newtonsoft.Json;

namespace BaseServices.Models
{
    public class CodeLength
    {
        [JsonProperty("LevelId")]
        public int LevelId { get; set; }
        [JsonProperty("Length")]
        public int Length { get; set; }
    }
}
