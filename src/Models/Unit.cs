using Newtonsoft.Json;

namespace BaseServices.Models
{
    /// <summary>
    /// A unit of measure. Its text fields are decoded in the getters.
    /// </summary>
    public class Unit : BaseModel
    {

        [JsonProperty("Id")]
        public int Id { get; set; }

        /// <summary>
        /// The JSON property "Name" maps to _Name and this field is its backing store. The setter
        /// stores the value as received; every read passes it through fromLanlafen.
        /// </summary>
        private string Name;
        [JsonProperty("Name")]
        public string _Name
        {
            get { return _codepageService.fromLanlafen(Name); }
            set { Name = value; }
        }

        /// <summary>
        /// Same scheme as Name: stored as received, decoded on each read.
        /// </summary>
        private string UDesc;
        [JsonProperty("UDesc")]
        public string _UDesc
        {
            get { return _codepageService.fromLanlafen(UDesc); }
            set { UDesc = value; }
        }

        [JsonProperty("LRes")]
        public int LRes { get; set; }

        [JsonProperty("DRes")]
        public double DRes { get; set; }

        [JsonProperty("TRes")]
        public string TRes { get; set; }

        [JsonProperty("FPId")]
        public int FPId { get; set; }
    }
}
