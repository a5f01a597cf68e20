using BaseServices.BaseModels;
using BaseServices.Util;
using Newtonsoft.Json;

namespace BaseServices.Models
{
    /// <summary>
    /// Line item of a sales or purchase document, linked by SPId. SalesArticleInfo inherits it, so
    /// any field added here also appears in that class's JSON.
    /// </summary>
    public class SPArticle : BaseModel
    {
        [JsonProperty("Id")]
        public int Id { get; set; }
        [JsonProperty("SPId")]
        public int SPId { get; set; }
        /// <summary>
        /// کالا
        /// </summary>
        [JsonProperty("MerchandiseId")]
        public int MerchandiseId { get; set; }
        /// <summary>
        /// مقدار
        /// </summary>
        [JsonProperty("Amount")]
        public double Amount { get; set; }
        /// <summary>
        /// انبار
        /// </summary>
        [JsonProperty("StockRoomId")]
        public int StockRoomId { get; set; }
        /// <summary>
        /// واحد خرید
        /// </summary>
        [JsonProperty("UnitId")]
        public int UnitId { get; set; }
        /// <summary>
        /// آخرین نرخ خرید
        /// </summary>
        [JsonProperty("UnitPrice")]
        public double UnitPrice { get; set; }
        /// <summary>
        /// شرح سطر
        /// بایت تبدیل
        /// </summary>
        [CodePage(NeedsToConvert = true)]
        [JsonProperty("SPADesc")]
        public string SPADesc { get; set; }
        [JsonProperty("SPARes1")]
        public int SPARes1 { get; set; }
        [JsonProperty("SPARes2")]
        public int SPARes2 { get; set; }
        /// <summary>
        /// The commission travels as an int type code plus a double value. This class does not
        /// compute one from the other.
        /// </summary>
        [JsonProperty("CommissionType")]
        public int CommissionType { get; set; }
        [JsonProperty("CommissionVal")]
        public double CommissionVal { get; set; }
        [JsonProperty("CurrencyVal")]
        public double CurrencyVal { get; set; }
        [JsonProperty("CurrencyId")]
        public int CurrencyId { get; set; }
        /// <summary>
        /// LRes, DRes and TRes form an int, double and text reserve set. Of the three, only TRes is
        /// code-page converted.
        /// </summary>
        [JsonProperty("LRes")]
        public int LRes { get; set; }
        [JsonProperty("DRes")]
        public double DRes { get; set; }
        [CodePage(NeedsToConvert = true)]
        [JsonProperty("TRes")]
        public string TRes { get; set; }
        [JsonProperty("Remainder")]
        public double Remainder { get; set; }
        [JsonProperty("FPId")]
        public int FPId { get; set; }
        /// <summary>
        /// Amount1 and Amount2 are plain doubles kept beside Amount. They are not derived from
        /// Amount or from each other here.
        /// </summary>
        [JsonProperty("Amount1")]
        public double Amount1 { get; set; }
        [JsonProperty("Amount2")]
        public double Amount2 { get; set; }
        /// <summary>
        /// The serial numbers and the Row and Stock account codes are not flagged for conversion.
        /// Only SPADesc and TRes are.
        /// </summary>
        [CodePage(NeedsToConvert = false)]
        [JsonProperty("SerialNo1")]
        public string SerialNo1 { get; set; }
        [CodePage(NeedsToConvert = false)]
        [JsonProperty("SerialNo2")]
        public string SerialNo2 { get; set; }
        /// <summary>
        /// پیش فرض از حساب سطر سند
        /// </summary>
        [CodePage(NeedsToConvert = false)]
        [JsonProperty("RowAccId")]
        public string RowAccId { get; set; }
        /// <summary>
        /// پیش فرض از حساب تفصیلی سطر سند
        /// </summary>
        [JsonProperty("RowFAccId")]
        public int RowFAccId { get; set; }
        /// <summary>
        /// پیش فرض از مرکز هزینه سطر سند
        /// </summary>
        [JsonProperty("RowCCId")]
        public int RowCCId { get; set; }
        /// <summary>
        /// پیش فرض از طرح سطر سند
        /// </summary>
        [JsonProperty("RowPrjId")]
        public int RowPrjId { get; set; }
        /// <summary>
        /// پیش فرض از کالا
        /// </summary>
        [JsonProperty("HasGuaranty")]
        public int HasGuaranty { get; set; }
        /// <summary>
        /// شماره قفسه انبار
        /// </summary>
        [JsonProperty("CabinetId")]
        public int CabinetId { get; set; }
        /// <summary>
        /// پیش فرض از حساب موجودی انبار کالا
        /// </summary>
        [CodePage(NeedsToConvert = false)]
        [JsonProperty("StockAccId")]
        public string StockAccId { get; set; }
        /// <summary>
        /// پیش فرض از حساب تفصیلی موجودی انبار کالا
        /// </summary>
        [JsonProperty("StockFAccId")]
        public int StockFAccId { get; set; }
        /// <summary>
        /// پیش فرض از مرکز هزینه موجودی انبار کالا
        /// </summary>
        [JsonProperty("StockCCId")]
        public int StockCCId { get; set; }
        /// <summary>
        /// پیش فرض از طرح موجودی انبار کالا
        /// </summary>
        [JsonProperty("StockPrjId")]
        public int StockPrjId { get; set; }
        /// <summary>
        /// قیمت خالی ثبت سطر سند در فایل خروجی
        /// </summary>
        [JsonProperty("NetPrice")]
        public double NetPrice { get; set; }
        /// <summary>
        /// T1 and T2 are plain stored doubles. Nothing here links them to NetPrice or UnitPrice.
        /// </summary>
        [JsonProperty("T1")]
        public double T1 { get; set; }
        [JsonProperty("T2")]
        public double T2 { get; set; }
    }
}
