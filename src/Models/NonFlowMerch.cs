/*
 * Holds rows that list items with code, naming, unit and amount data, together with the request
 * options used to fetch them, serialized under JSON names equal to the property names. CodePage
 * flags tag which strings are marked for conversion, and NonFlowMerchParams embeds a Filter
 * alongside start and end date strings.
 */
using Newtonsoft.Json;
using BaseServices.Util;

namespace BaseServices.Models
{
    public class NonFlowMerch
    {
        [JsonProperty("Code")]
        [CodePage(NeedsToConvert = false)]
        public string Code { get; set; }

        [JsonProperty("Name")]
        [CodePage(NeedsToConvert = true)]
        public string Name { get; set; }

        [JsonProperty("Barcode")]
        [CodePage(NeedsToConvert = true)]
        public string Barcode { get; set; }

        [JsonProperty("PartNo")]
        [CodePage(NeedsToConvert = false)]
        public string PartNo { get; set; }

        [JsonProperty("SpecNo")]
        [CodePage(NeedsToConvert = true)]
        public string SpecNo { get; set; }

        [JsonProperty("UnitId")]
        public int UnitId { get; set; }

        [JsonProperty("UnitName")]
        [CodePage(NeedsToConvert = true)]
        public string UnitName { get; set; }

        [JsonProperty("Amount")]
        public double Amount { get; set; }
    }

    public class NonFlowMerchParams
    {
        [JsonProperty("StockId")]
        public int StockId { get; set; }

        /// <summary>
        /// OPType is a raw int with no enum or range check here, so any value serializes as given.
        /// </summary>
        [JsonProperty("OPType")]
        public int OPType { get; set; }

        [JsonProperty("IsDividedAmount")]
        public bool IsDividedAmount { get; set; }

        [JsonProperty("IsDividedAmountInv")]
        public bool IsDividedAmountInv { get; set; }

        /// <summary>
        /// Each IsDivided flag is an independent bool, and nothing in this class stops several of
        /// them from being set at once.
        /// </summary>
        [JsonProperty("IsDividedRialInv")]
        public bool IsDividedRialInv { get; set; }

        [JsonProperty("IsDividedInitialInventory")]
        public bool IsDividedInitialInventory { get; set; }

        [JsonProperty("SDate")]
        public string SDate { get; set; }

        [JsonProperty("EDate")]
        public string EDate { get; set; }

        [JsonProperty("Filter")]
        public Filter Filter { get; set; }
    }
}
