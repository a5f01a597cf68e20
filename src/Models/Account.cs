using BaseServices.Util;
using Newtonsoft.Json;

namespace BaseServices.Models
{
    /// <summary>
    /// A row of __Account__, the accounts tree. FullId is the code: each level adds as many
    /// characters as __CodeLength__ gives for it, so a parent's FullId is a prefix of its children's.
    /// FAccMode, CCMode and PrjMode tell whether a document line on the account takes a detail
    /// account, a cost center and a project: 0 none, 1 optional, 2 required.
    /// </summary>
    public class Account : BaseModel
    {
        [JsonProperty("FullId")]
        public string FullId { get; set; }

        [JsonProperty("Name")]
        [CodePage(NeedsToConvert = true)]
        public string Name { get; set; }

        [JsonProperty("AccLevel")]
        public int AccLevel { get; set; }

        [JsonProperty("FAccMode")]
        public int FAccMode { get; set; }

        [JsonProperty("CCMode")]
        public int CCMode { get; set; }

        [JsonProperty("PrjMode")]
        public int PrjMode { get; set; }

        [JsonProperty("FPId")]
        public int FPId { get; set; }
    }

    /// <summary>A row of __CostCenter__.</summary>
    public class CostCenter : BaseModel
    {
        [JsonProperty("Id")]
        public int Id { get; set; }

        [JsonProperty("Name")]
        [CodePage(NeedsToConvert = true)]
        public string Name { get; set; }

        [JsonProperty("FPId")]
        public int FPId { get; set; }
    }

    /// <summary>A row of __Project__.</summary>
    public class Project : BaseModel
    {
        [JsonProperty("Id")]
        public int Id { get; set; }

        [JsonProperty("Name")]
        [CodePage(NeedsToConvert = true)]
        public string Name { get; set; }

        [JsonProperty("FPId")]
        public int FPId { get; set; }
    }

    /// <summary>A row of __AccVsDetail__: detail account FAccId may be used with account FullId.</summary>
    public class AccVsDetail : BaseModel
    {
        [JsonProperty("FullId")]
        public string FullId { get; set; }

        [JsonProperty("FAccId")]
        public int FAccId { get; set; }

        [JsonProperty("FPId")]
        public int FPId { get; set; }
    }
}
