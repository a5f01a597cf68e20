/*
 * Holds a JSON record tying a merchandise id to an operation type, an FPId, a status and a
 * description; only the description goes through the codepage service.
 */
using BaseServices.Util;
using Newtonsoft.Json;
using MinoTo;

namespace BaseServices.Models
{
    public class ForbiddenMerch : BaseModel
    {
        [JsonProperty("Id")]
        public int Id { get; set; }

        [JsonProperty("MerchId")]
        public int MerchId { get; set; }

        /// <summary>
        /// The backing field holds the toTadbir form of the text: the setter converts on the way in
        /// and the getter converts back with fromTadbir, so JSON output and property reads both see
        /// the fromTadbir result.
        /// </summary>
        private string _FDesc;
        [JsonProperty("FDesc")]
        public string FDesc
        {
            get { return _codepageService.fromTadbir(_FDesc); }
            set { _FDesc = _codepageService.toTadbir(value); }
        }

        [JsonProperty("OPType")]
        public int OPType { get; set; }

        [JsonProperty("FPId")]
        public int FPId { get; set; }

        [JsonProperty("Status")]
        public int Status { get; set; }



        public ForbiddenMerch()
        {

        }


    }
}
