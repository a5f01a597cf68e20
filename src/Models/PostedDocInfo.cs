/*
 * Maps one posted document row: ids, document numbers, a customer name, an EDate date, and an
 * IsConverted flag stored as an int.
 */
using BaseServices.Util;
using Newtonsoft.Json;
using Swashbuckle.AspNetCore.Annotations;

namespace BaseServices.Models
{
    public class PostedDocInfo : BaseModel
    {
        public PostedDocInfo()
        {

        }

        /// <summary>
        /// Id
        /// </summary>
        /// 
        [JsonProperty("Id")]
        public int Id { get; set; }

        [JsonProperty("DocNo")]
        public int DocNo { get; set; }
        
        [JsonProperty("DocRefNo")]
        public string DocRefNo { get; set; }

        [JsonProperty("CustomerId")]
        public int CustomerId { get; set; }
       
        /// <summary>
        /// The JSON key CustomerName binds to the _CustomerName property. The setter stores the raw
        /// text, and the getter applies _codepageService.fromTadbir on each read.
        /// </summary>
        private string CustomerName;
        /// <summary>
        /// CustomerName
        /// </summary>
        /// 
        [JsonProperty("CustomerName")]
        public string _CustomerName
        {
            get
            {
                return _codepageService.fromTadbir(CustomerName);
            }
            set
            {
                CustomerName = value;
            }
        }

        /// <summary>
        /// EDate
        /// </summary>
        /// 
        /// 
        private DateTime EDate;
        /// <summary>
        /// EDate is kept as a DateTime parsed by DateUtil.String2Date and formatted on read, so the
        /// JSON text comes back in the DATE_TIME_FORMATING layout. If it was never set, it reads as
        /// default(DateTime), formatted.
        /// </summary>
        [JsonProperty("EDate")]
        public string _EDate
        {
            get
            {
                return EDate.ToString(DateUtil.DATE_TIME_FORMATING);
            }
            set
            {
                EDate = DateUtil.String2Date(value);
            }
        }

        [JsonProperty("IsConverted")]
        public int IsConverted { get; set; }
    }
}
