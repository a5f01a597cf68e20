/*
 * Describes tag rows for items, with a tag number, item identity and descriptive strings,
 * inventory and extra-amount figures, and three amount sets, each repeated for Aux1 and Aux2, plus
 * a small TagDataInventory record. All properties serialize under JSON names equal to their own,
 * and each string property carries a CodePage flag marking it as tagged for conversion or not.
 */
using Newtonsoft.Json;
using BaseServices.Util;

namespace BaseServices.Models
{
    public class TagData
    {
        [JsonProperty("TNo")]
        public int TNo { get; set; }

        [JsonProperty("MerchCode")]
        [CodePage(NeedsToConvert = false)]
        public string MerchCode { get; set; }

        [JsonProperty("MerchName")]
        [CodePage(NeedsToConvert = true)]
        public string MerchName { get; set; }

        [JsonProperty("UnitName")]
        [CodePage(NeedsToConvert = true)]
        public string UnitName { get; set; }

        /// <summary>
        /// Each base figure has Aux1 and Aux2 siblings stored as independent doubles, and nothing
        /// in this class derives one from another.
        /// </summary>
        [JsonProperty("Inventory")]
        public double Inventory { get; set; }

        [JsonProperty("ExtraAmount")]
        public double ExtraAmount { get; set; }

        [JsonProperty("InventoryAux1")]
        public double InventoryAux1 { get; set; }

        [JsonProperty("ExtraAmountAux1")]
        public double ExtraAmountAux1 { get; set; }

        [JsonProperty("InventoryAux2")]
        public double InventoryAux2 { get; set; }
        [JsonProperty("ExtraAmountAux2")]
        public double ExtraAmountAux2 { get; set; }

        [JsonProperty("Amount1")]
        public double Amount1 { get; set; }
        [JsonProperty("Amount1Aux1")]
        public double Amount1Aux1 { get; set; }
        [JsonProperty("Amount1Aux2")]
        public double Amount1Aux2 { get; set; }
        [JsonProperty("Amount2")]
        public double Amount2 { get; set; }
        [JsonProperty("Amount2Aux1")]
        public double Amount2Aux1 { get; set; }
        [JsonProperty("Amount2Aux2")]
        public double Amount2Aux2 { get; set; }
        [JsonProperty("Amount3")]
        public double Amount3 { get; set; }
        [JsonProperty("Amount3Aux1")]
        public double Amount3Aux1 { get; set; }
        [JsonProperty("Amount3Aux2")]
        public double Amount3Aux2 { get; set; }

        [JsonProperty("TDesc")]
        [CodePage(NeedsToConvert = true)]
        public string TDesc { get; set; }

        [JsonProperty("MDesc")]
        [CodePage(NeedsToConvert = true)]
        public string MDesc { get; set; }

        /// <summary>
        /// Barcode is flagged false here, unlike the Barcode fields of the other item models, which
        /// are flagged true.
        /// </summary>
        [JsonProperty("Barcode")]
        [CodePage(NeedsToConvert = false)]
        public string Barcode { get; set; }

        [JsonProperty("PartNo")]
        [CodePage(NeedsToConvert = false)]
        public string PartNo { get; set; }

        [JsonProperty("SpecNo")]
        [CodePage(NeedsToConvert = true)]
        public string SpecNo { get; set; }

        /// <summary>
        /// MerchId is an int key that sits next to the string MerchCode, and nothing in this class
        /// keeps the two consistent.
        /// </summary>
        [JsonProperty("MerchId")]
        public int MerchId { get; set; }
    }

    /// <summary>
    /// AmountType is a raw int, and Inv and Diff are independent doubles; Diff is not computed from
    /// Inv in this class.
    /// </summary>
    public class TagDataInventory
    {
        [JsonProperty("AmountType")]
        public int AmountType { get; set; }
        [JsonProperty("Inv")]
        public double Inv { get; set; }
        [JsonProperty("Diff")]
        public double Diff { get; set; }
    }
}
