/*
 * Maps one JSON row of commission figures: integer FactorNo and FactorId, three dates, two names
 * and seven doubles stored exactly as set. SPDate, ExtDate and SettlementDate are parsed on set by
 * Convert.ToDateTime under the current culture and rewritten in the DateUtil.DATE_TIME_FORMATING
 * layout. A null input is stored as DateTime.MinValue, formatted, and an empty or unparsable one
 * throws FormatException. CustomerName and BrokerName carry CodePage(NeedsToConvert = true), and
 * the dates carry false. Nothing is computed here: Total and the commission fields only hold what
 * a caller assigns.
 */
using BaseServices.Util;
using Newtonsoft.Json;
using Swashbuckle.AspNetCore.Annotations;

namespace BaseServices.Models
{
    public class MonthlyCommission : BaseModel
    {
        public MonthlyCommission()
        {
        }

        [JsonProperty("FactorNo")]
        public int FactorNo { get; set; }

        private string _SPDate;
        [JsonProperty("SPDate")]
        [CodePage(NeedsToConvert = false)]
        public string SPDate { get { return _SPDate; } set { _SPDate = Convert.ToDateTime(value).ToString(DateUtil.DATE_TIME_FORMATING); } }

        private string _ExtDate;
        [JsonProperty("ExtDate")]
        [CodePage(NeedsToConvert = false)]
        public string ExtDate { get { return _ExtDate; } set { _ExtDate = Convert.ToDateTime(value).ToString(DateUtil.DATE_TIME_FORMATING); } }

        private string _SettlementDate;
        [JsonProperty("SettlementDate")]
        [CodePage(NeedsToConvert = false)]
        public string SettlementDate { get { return _SettlementDate; } set { _SettlementDate = Convert.ToDateTime(value).ToString(DateUtil.DATE_TIME_FORMATING); } }

        [JsonProperty("CustomerName")]
        [CodePage(NeedsToConvert = true)]
        public string CustomerName { get; set; }

        [JsonProperty("BrokerName")]
        [CodePage(NeedsToConvert = true)]
        public string BrokerName { get; set; }

        [JsonProperty("Sum")]
        public double Sum { get; set; }

        [JsonProperty("Discount")]
        public double Discount { get; set; }

        [JsonProperty("Expense")]
        public double Expense { get; set; }

        [JsonProperty("Total")]
        public double Total { get; set; }

        [JsonProperty("TotalReturnCommission")]
        public double TotalReturnCommission { get; set; }

        [JsonProperty("InitialCommission")]
        public double InitialCommission { get; set; }

        [JsonProperty("FinalCommission")]
        public double FinalCommission { get; set; }

        [JsonProperty("FactorId")]
        public int FactorId { get; set; }
    }
}
