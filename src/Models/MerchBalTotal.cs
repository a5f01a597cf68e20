/*
 * Holds the same eight double figures as MerchBal under the same JSON names, with no code or name
 * strings and no CodePage attributes.
 */
using Newtonsoft.Json;

namespace BaseServices.Models
{
  public class MerchBalTotal
  {
    /// <summary>
    /// Each figure stays at 0 when its key is absent from the JSON.
    /// </summary>
    [JsonProperty("FirstValue")]
    public double FirstValue { get; set; }

    [JsonProperty("FirstPrice")]
    public double FirstPrice { get; set; }

    [JsonProperty("InputAmount")]
    public double InputAmount { get; set; }

    [JsonProperty("InputPrice")]
    public double InputPrice { get; set; }

    [JsonProperty("OutputAmount")]
    public double OutputAmount { get; set; }

    [JsonProperty("OutputPrice")]
    public double OutputPrice { get; set; }

    [JsonProperty("EndValue")]
    public double EndValue { get; set; }

    [JsonProperty("EndPrice")]
    public double EndPrice { get; set; }
  }
}
