/*
 * Carries request parameters as a JSON object: SDate and EDate as raw strings, stock and cabinet
 * ids, flags, the M1/M2 pair, a level, a parent code and a nested Filter.
 */
using Newtonsoft.Json;

namespace BaseServices.Models
{
  public class MerchBalParams
  {
    /// <summary>
    /// Dates stay as strings, so deserialization does no date parsing or validation.
    /// </summary>
    [JsonProperty("SDate")]
    public string SDate { get; set; }

    [JsonProperty("EDate")]
    public string EDate { get; set; }

    /// <summary>
    /// Absent ints deserialize to 0, and absent bools to false.
    /// </summary>
    [JsonProperty("StockId")]
    public int StockId { get; set; }

    [JsonProperty("CabinetId")]
    public int CabinetId { get; set; }

    [JsonProperty("ByGroup")]
    public bool ByGroup { get; set; }

    [JsonProperty("FlowType")]
    public int FlowType { get; set; }

    [JsonProperty("M1")]
    public string M1 { get; set; }

    [JsonProperty("M2")]
    public string M2 { get; set; }

    [JsonProperty("MLevel")]
    public int MLevel { get; set; }

    [JsonProperty("ParentMGroupCode")]
    public string ParentMGroupCode { get; set; }

    [JsonProperty("IsVal")]
    public bool IsVal { get; set; }

    [JsonProperty("Filter")]
    public Filter Filter { get; set; }
  }
}
