/*
 * Maps an Id, a UserId and one text value whose JSON key OptionVal binds to the public _OptionVal
 * property.
 */
using Newtonsoft.Json;
using Swashbuckle.AspNetCore.Annotations;

namespace BaseServices.Models
{
    public class Options : BaseModel
    {
        public Options()
        {

        }

        [JsonProperty("Id")]
        public int Id { get; set; }


        private string OptionVal;
        /// <summary>
        /// The setter stores the text unchanged, and only the getter passes it through
        /// _codepageService.fromTadbir, so conversion happens on every read rather than once on
        /// write.
        /// </summary>
        [JsonProperty("OptionVal")]
        public string _OptionVal
        {
            get
            {
                return _codepageService.fromTadbir(OptionVal);
            }
            set
            {
                OptionVal = value;
            }
        }


        [JsonProperty("UserId")]
        public int UserId { get; set; }
    }
}
