/*
 * Holds one balance row as a Newtonsoft.Json data object. It has a group code and name, a merch
 * code and name, and eight double figures in First, Input, Output and End value/price pairs, each
 * under a JSON name equal to its property name.
 */
using BaseServices.Util;
using Newtonsoft.Json;

namespace BaseServices.Models
{
    public class MerchBal
    {
    /// <summary>
    /// Only the two name strings carry NeedsToConvert = true; the two codes are explicitly marked
    /// false.
    /// </summary>
    [CodePage(NeedsToConvert = false)]
    [ JsonProperty( "GroupCode" )]
    public string GroupCode { get; set; }

    [CodePage(NeedsToConvert = true)]
    [ JsonProperty( "GroupName" )]

    public string GroupName { get; set; }

    [CodePage(NeedsToConvert = false)]
    [ JsonProperty( "MerchCode" )]
    public string MerchCode { get; set; }

    [CodePage(NeedsToConvert = true)]
    [ JsonProperty( "MerchName" )]
    public string MerchName { get; set; }

    /// <summary>
    /// The doubles carry no CodePage attribute, and a key missing from the JSON leaves its figure
    /// at 0.
    /// </summary>
    [ JsonProperty( "FirstValue" )]
    public double FirstValue { get; set; }

    [ JsonProperty( "FirstPrice" )]
    public double FirstPrice { get; set; }

    [ JsonProperty( "InputAmount" )]
    public double InputAmount { get; set; }

    [ JsonProperty( "InputPrice" )]
    public double InputPrice { get; set; }

    [ JsonProperty( "OutputAmount" )]
    public double OutputAmount { get; set; }

    [ JsonProperty( "OutputPrice" )]
    public double OutputPrice { get; set; }

    [ JsonProperty( "EndValue" )]
    public double EndValue { get; set; }

    [ JsonProperty( "EndPrice" )]
    public double EndPrice { get; set; }
    }
}
