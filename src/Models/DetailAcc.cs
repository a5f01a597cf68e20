using BaseServices.Util;
using Newtonsoft.Json;

namespace BaseServices.Models
{
    /// <summary>
    /// Only Name is flagged NeedsToConvert = true. T1 to T8, AccDesc and TRes are flagged false, so
    /// a new text field needs its flag chosen on purpose. Debit, Credit, Budget, CurrencyBudget,
    /// CurrencyVal and DRes are doubles, and each defaults to 0 when missing from the JSON, which
    /// cannot be told apart from a real zero amount. LRes is an int and TRes a string, so the two
    /// result columns use different types.
    /// </summary>
    public class DetailAcc : BaseModel
    {
        /// <summary>
        /// شماره 
        /// </summary>
        [JsonProperty("Id")]
        public int Id { get; set; }

        /// <summary>
        /// شرح
        /// </summary>
        [JsonProperty("Name")]
        [CodePage(NeedsToConvert = true)]
        public string Name { get; set; }

        /// <summary>
        ///پایه   
        /// </summary>
        [JsonProperty("AccLevel")]
        public int AccLevel { get; set; }

        /// <summary>
        /// کد ملی
        /// </summary>
        [JsonProperty("T1")]
        [CodePage(NeedsToConvert = false)]
        public string T1 { get; set; }

        /// <summary>
        /// کد اقتصادی
        /// </summary>
        [JsonProperty("T2")]
        [CodePage(NeedsToConvert = false)]
        public string T2 { get; set; }

        /// <summary>
        /// کد تان
        /// </summary>
        [JsonProperty("T3")]
        [CodePage(NeedsToConvert = false)]
        public string T3 { get; set; }

        /// <summary>
        /// فعالیت
        /// </summary>
        [JsonProperty("T4")]
        [CodePage(NeedsToConvert = false)]
        public string T4 { get; set; }

        /// <summary>
        /// حوزه
        /// </summary>
        [JsonProperty("T5")]
        [CodePage(NeedsToConvert = false)]
        public string T5 { get; set; }

        /// <summary>
        /// منطفه
        /// </summary>
        [JsonProperty("T6")]
        [CodePage(NeedsToConvert = false)]
        public string T6 { get; set; }

        /// <summary>
        /// شعبه
        /// </summary>
        [JsonProperty("T7")]
        [CodePage(NeedsToConvert = false)]
        public string T7 { get; set; }

        /// <summary>
        /// بخش فعالیت
        /// </summary>
        [JsonProperty("T8")]
        [CodePage(NeedsToConvert = false)]
        public string T8 { get; set; }

        /// <summary>
        /// بد
        /// </summary>
        [JsonProperty("Debit")]
        public double Debit { get; set; }

        /// <summary>
        /// بس
        /// </summary>
        [JsonProperty("Credit")]
        public double Credit { get; set; }

        /// <summary>
        /// بودجه
        /// </summary>
        [JsonProperty("Budget")]
        public double Budget { get; set; }

        /// <summary>
        /// بودجه ارزی
        /// </summary>
        [JsonProperty("CurrencyBudget")]
        public double CurrencyBudget { get; set; }
        /// <summary>
        /// مقدار ارزی
        /// </summary>
        [JsonProperty("CurrencyVal")]
        public double CurrencyVal { get; set; }
        /// <summary>
        /// آیدی ارز
        /// </summary>
        [JsonProperty("CurrencyId")]
        public int CurrencyId { get; set; }

        /// <summary>
        /// توضیحات
        /// </summary>
        [CodePage(NeedsToConvert = false)]
        [JsonProperty("AccDesc")]
        public string AccDesc { get; set; }

        /// <summary>
        /// نام ستون حسابداری حسابهای نتیجه
        /// </summary>
        [JsonProperty("LRes")]
        public int LRes { get; set; }

        /// <summary>
        /// میزان حسابهای نتیجه
        /// </summary>
        [JsonProperty("DRes")]
        public double DRes { get; set; }

        /// <summary>
        /// نوع ستون حسابداری حسابهای نتیجه
        /// </summary>
        [JsonProperty("TRes")]
        [CodePage(NeedsToConvert = false)]
        public string TRes { get; set; }

        /// <summary>
        /// عامل
        /// </summary>
        [JsonProperty("FPId")]
        public int FPId { get; set; }
    }
}
