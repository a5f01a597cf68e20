/*
 * Maps one merchandise JSON record in which every member uses its own name as the JSON key:
 * integer ids and levels, double stock and price figures, and many text fields. Only Name, MDesc,
 * DRes, TRes, SpecNo and Model carry CodePage with NeedsToConvert true. Code, BarCode, MPicture,
 * AccountId, G1 to G7, PartNo, ExType, OpCond, ReservedTxt1 to ReservedTxt3 and ReservedDT1 carry
 * false. The class derives from BaseModel, yet no accessor here converts text or dates itself.
 */
using BaseServices.Controllers;
using BaseServices.Util;
using Newtonsoft.Json;

namespace BaseServices.Models
{
    /// <summary>
    /// Every property is an auto-property with no validation. Inventory, MaxInventory,
    /// MinInventory, OrderLimit, UnitPrice, MaxPrice and MinPrice are never compared with each
    /// other, so an object with MinPrice 10 and MaxPrice 5 is kept as it is. IsGroup is an int
    /// rather than a bool, so any integer passes through unchanged. ReservedDT1 is a plain string;
    /// unlike the date setters in LoginInfo, it is neither parsed nor reformatted, so unparsable
    /// text is accepted.
    /// </summary>
    public class Merchandise:BaseModel
    {
        /// <summary>
        /// Id
        /// </summary>
        /// 
        [JsonProperty("Id")]
        public int Id { get; set; }


        /// <summary>
        /// Code
        /// </summary>
        /// 
        [JsonProperty("Code")]
        [CodePage(NeedsToConvert = false)]
        public string Code { get; set; }

        /// <summary>
        /// Name
        /// </summary>
        /// 
        [CodePage(NeedsToConvert = true)]
        [JsonProperty("Name")]
        public string Name { get; set; }

        /// <summary>
        /// UnitId
        /// </summary>
        [JsonProperty("UnitId")]
        public int UnitId { get; set; }

        /// <summary>
        /// MType
        /// </summary>
        [JsonProperty("MType")]
        public int MType { get; set; }

        /// <summary>
        /// ValuationId
        /// </summary>
        [JsonProperty("ValuationId")]
        public int ValuationId { get; set; }

        /// <summary>
        /// Inventory
        /// </summary>
        [JsonProperty("Inventory")]
        public double Inventory { get; set; }

        /// <summary>
        /// MaxInventory
        /// </summary>
        [JsonProperty("MaxInventory")]
        public double MaxInventory { get; set; }

        /// <summary>
        /// MinInventory
        /// </summary>
        [JsonProperty("MinInventory")]
        public double MinInventory { get; set; }

        /// <summary>
        /// OrderLimit
        /// </summary>
        [JsonProperty("OrderLimit")]
        public double OrderLimit { get; set; }

        /// <summary>
        /// UnitPrice
        /// </summary>
        [JsonProperty("UnitPrice")]
        public double UnitPrice { get; set; }

        /// <summary>
        /// MaxPrice
        /// </summary>
        [JsonProperty("MaxPrice")]
        public double MaxPrice { get; set; }

        /// <summary>
        /// MinPrice
        /// </summary>
        [JsonProperty("MinPrice")]
        public double MinPrice { get; set; }

        /// <summary>
        /// BarCode
        /// </summary>
        /// 
        [CodePage(NeedsToConvert = false )]
        [JsonProperty("BarCode")]
        public string BarCode { get; set; }

        /// <summary>
        /// MDesc
        /// </summary>
        /// 
        [CodePage(NeedsToConvert = true)]
        [JsonProperty("MDesc")]
        public string MDesc { get; set; }

        /// <summary>
        /// MPicture
        /// </summary>
        /// 
        [CodePage(NeedsToConvert = false)]
        [JsonProperty("MPicture")]
        public string MPicture { get; set; }

        /// <summary>
        /// LRes
        /// </summary>
        [JsonProperty("LRes")]
        public int LRes { get; set; }

        /// <summary>
        /// DRes
        /// </summary>
        /// 
        [CodePage(NeedsToConvert = true)]
        [JsonProperty("DRes")]
        public string DRes { get; set; }

        /// <summary>
        /// TRes
        /// </summary>
        /// 
        [CodePage(NeedsToConvert = true)]
        [JsonProperty("TRes")]
        public string TRes { get; set; }

        /// <summary>
        /// AccountId
        /// </summary>
        /// 
        [CodePage(NeedsToConvert = false)]
        [JsonProperty("AccountId")]
        public string AccountId { get; set; }

        /// <summary>
        /// MLevel
        /// </summary>
        [JsonProperty("MLevel")]
        public int MLevel { get; set; }

        /// <summary>
        /// IsGroup
        /// </summary>
        [JsonProperty("IsGroup")]
        public int IsGroup { get; set; }

        /// <summary>
        /// G1
        /// </summary>
        /// 
        [JsonProperty("G1")]
        [CodePage(NeedsToConvert = false)]
        public string G1 { get; set; }

        /// <summary>
        /// G2
        /// </summary>
        /// 
        [JsonProperty("G2")]
        [CodePage(NeedsToConvert = false)]
        public string G2 { get; set; }

        /// <summary>
        /// G3
        /// </summary>
        /// 
        [JsonProperty("G3")]
        [CodePage(NeedsToConvert = false)]
        public string G3 { get; set; }

        /// <summary>
        /// G4
        /// </summary>
        /// 
        [JsonProperty("G4")]
        [CodePage(NeedsToConvert = false)]
        public string G4 { get; set; }

        /// <summary>
        /// G5
        /// </summary>
        /// 
        [JsonProperty("G5")]
        [CodePage(NeedsToConvert = false)]
        public string G5 { get; set; }

        /// <summary>
        /// G6
        /// </summary>
        /// 
        [JsonProperty("G6")]
        [CodePage(NeedsToConvert = false)]
        public string G6 { get; set; }

        /// <summary>
        /// G7
        /// </summary>
        /// 
        [JsonProperty("G7")]
        [CodePage(NeedsToConvert = false)]
        public string G7 { get; set; }

        /// <summary>
        /// FPId
        /// </summary>
        [JsonProperty("FPId")]
        public int FPId { get; set; }

        /// <summary>
        /// PartNo
        /// </summary>
        /// 
        [JsonProperty("PartNo")]
        [CodePage(NeedsToConvert = false)]
        public string PartNo { get; set; }

        /// <summary>
        /// SpecNo
        /// </summary>
        /// 
        [CodePage(NeedsToConvert = true)]
        [JsonProperty("SpecNo")]
        public string SpecNo { get; set; }

        /// <summary>
        /// Model
        /// </summary>
        /// 
        [CodePage(NeedsToConvert = true)]
        [JsonProperty("Model")]
        public string Model { get; set; }

        /// <summary>
        /// ExType
        /// </summary>
        /// 
        [JsonProperty("ExType")]
        [CodePage(NeedsToConvert = false)]
        public string ExType { get; set; }

        /// <summary>
        /// ManufactYear
        /// </summary>
        [JsonProperty("ManufactYear")]
        public int ManufactYear { get; set; }

        /// <summary>
        /// OpCond
        /// </summary>
        /// 
        [JsonProperty("OpCond")]
        [CodePage(NeedsToConvert = false)]
        public string OpCond { get; set; }

        /// <summary>
        /// ReservedTxt1
        /// </summary>
        /// 
        [JsonProperty("ReservedTxt1")]
        [CodePage(NeedsToConvert = false)]
        public string ReservedTxt1 { get; set; }

        /// <summary>
        /// ReservedTxt2
        /// </summary>
        /// 
        [JsonProperty("ReservedTxt2")]
        [CodePage(NeedsToConvert = false)]
        public string ReservedTxt2 { get; set; }

        /// <summary>
        /// ReservedTxt3
        /// </summary>
        /// 
        [JsonProperty("ReservedTxt3")]
        [CodePage(NeedsToConvert = false)]
        public string ReservedTxt3 { get; set; }

        /// <summary>
        /// ReservedDbl1
        /// </summary>
        [JsonProperty("ReservedDbl1")]
        public double ReservedDbl1 { get; set; }

        /// <summary>
        /// ReservedDbl2
        /// </summary>
        [JsonProperty("ReservedDbl2")]
        public double ReservedDbl2 { get; set; }

        /// <summary>
        /// ReservedDT1
        /// </summary>
        /// 
        [CodePage(NeedsToConvert = false)]
        [JsonProperty("ReservedDT1")]
        public string ReservedDT1 { get; set; }
    }

}
