/*
 * Describes one stock entry as a JSON data object: stock, cabinet and SMDesc texts plus double
 * inventory levels, order figures, unit price and two initial amounts.
 */
using BaseServices.Util;
using Newtonsoft.Json;

namespace BaseServices.Models
{
  public class MerchInStock
  {
    /// <summary>
    /// The three text fields are the only ones with a CodePage attribute, and each is marked
    /// NeedsToConvert = true.
    /// </summary>
    [CodePage(NeedsToConvert = true)]
    [JsonProperty("StockName")]
    public string StockName { get; set; }

    [CodePage(NeedsToConvert = true)]
    [JsonProperty("CabinetName")]
    public string CabinetName { get; set; }

    [JsonProperty("InitInventory")]
    public double InitInventory { get; set; }

    [JsonProperty("MaxInventory")]
    public double MaxInventory { get; set; }

    [JsonProperty("MinInventory")]
    public double MinInventory { get; set; }

    [JsonProperty("OrderLimit")]
    public double OrderLimit { get; set; }

    [JsonProperty("OrderAmount")]
    public double OrderAmount { get; set; }

    [JsonProperty("UnitPrice")]
    public double UnitPrice { get; set; }

    [CodePage(NeedsToConvert = true)]
    [JsonProperty("SMDesc")]
    public string SMDesc { get; set; }

    /// <summary>
    /// InitAmount1 and InitAmount2 are separate doubles alongside InitInventory; a missing key
    /// leaves its value at 0.
    /// </summary>
    [JsonProperty("InitAmount1")]
    public double InitAmount1 { get; set; }

    [JsonProperty("InitAmount2")]
    public double InitAmount2 { get; set; }
  }
}
