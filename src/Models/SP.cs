/*
 * Plain JSON data models bound through Newtonsoft attributes: a large header record, a status
 * record with timestamps, a tax line, an access entry, an item id and name pair, and several
 * validation replies made of integer fields. The models never call one another. They relate only
 * through shared integer keys such as SPId and FPId. Every date property parses its input with
 * Convert.ToDateTime and stores it reformatted with DateUtil.DATE_TIME_FORMATING. Text needing
 * code-page handling is either marked with the CodePage attribute or, in SPTax, converted directly
 * in its accessors through _codepageService.
 */
using BaseServices.Util;
using Newtonsoft.Json;
using System;
namespace BaseServices.Models
{
    /// <summary>
    /// A flat record of ids, amounts and texts with no logic of its own apart from the three date
    /// setters. Numeric fields default to 0 when absent from the JSON.
    /// </summary>
    public class SPFactor : BaseModel
    {
        [JsonProperty("Id")]
        public int Id { get; set; }

        [JsonProperty("FactorNo")]
        public int FactorNo { get; set; }

        /// <summary>
        /// Holds null until the setter runs; the getter hands back exactly what the setter stored.
        /// </summary>
        private string _SPDate;
        /// <summary>
        /// NeedsToConvert = false marks this value as not needing code-page conversion, like the
        /// other id and date strings here.
        /// </summary>
        [CodePage(NeedsToConvert = false)]
        [JsonProperty("SPDate")]
        public string SPDate
        {
            get { return _SPDate; }
            set
            {
                // Parsing uses the current culture, so the accepted input depends on it. A null
                // value becomes DateTime.MinValue and is stored as that value formatted, never as
                // null. An unparsable string throws FormatException, which also makes JSON
                // deserialization of the whole object fail. Reading the property back gives the
                // DateUtil format, not the text that was sent.
                _SPDate = Convert.ToDateTime(value).ToString(DateUtil.DATE_TIME_FORMATING);
            }
        }

        [JsonProperty("FactorType")]
        public int FactorType { get; set; }

        [JsonProperty("Committed")]
        public int Committed { get; set; }

        [JsonProperty("SPReference")]
        public int SPReference { get; set; }

        /// <summary>
        /// Account id strings are excluded from conversion, in contrast to the descriptive texts
        /// below.
        /// </summary>
        [CodePage(NeedsToConvert = false)]
        [JsonProperty("AccountId")]
        public string AccountId { get; set; }

        [CodePage(NeedsToConvert = false)]
        [JsonProperty("SPAccountId")]
        public string SPAccountId { get; set; }

        [JsonProperty("CustomerId")]
        public int CustomerId { get; set; }

        [JsonProperty("FAccId")]
        public int FAccId { get; set; }

        [CodePage(NeedsToConvert = false)]
        [JsonProperty("PreAccId")]
        public string PreAccId { get; set; }

        [JsonProperty("PreAccPercent")]
        public double PreAccPercent { get; set; }

        [JsonProperty("Total")]
        public double Total { get; set; }

        [JsonProperty("Discount")]
        public double Discount { get; set; }

        [JsonProperty("Expense")]
        public double Expense { get; set; }

        /// <summary>
        /// Free-text fields are marked NeedsToConvert = true. The property stores the string as
        /// given; any conversion is left to code that honors the attribute.
        /// </summary>
        [CodePage(NeedsToConvert = true)]
        [JsonProperty("SPDesc")]
        public string SPDesc { get; set; }

        [CodePage(NeedsToConvert = true)]
        [JsonProperty("CustomerName")]
        public string CustomerName { get; set; }

        [CodePage(NeedsToConvert = true)]
        [JsonProperty("CustomerPhoneNo")]
        public string CustomerPhoneNo { get; set; }

        [CodePage(NeedsToConvert = true)]
        [JsonProperty("CustomerEcCode")]
        public string CustomerEcCode { get; set; }

        [CodePage(NeedsToConvert = true)]
        [JsonProperty("CustomerAddress")]
        public string CustomerAddress { get; set; }

        [JsonProperty("BrokerId")]
        public int BrokerId { get; set; }

        [JsonProperty("BrokerShare")]
        public double BrokerShare { get; set; }

        [JsonProperty("BrokerPercent")]
        public double BrokerPercent { get; set; }

        [JsonProperty("CurrencyVal")]
        public double CurrencyVal { get; set; }

        [JsonProperty("CurrencyId")]
        public int CurrencyId { get; set; }

        [JsonProperty("LRes")]
        public int LRes { get; set; }

        [JsonProperty("DRes")]
        public double DRes { get; set; }

        [CodePage(NeedsToConvert = true)]
        [JsonProperty("TRes")]
        public string TRes { get; set; }

        [JsonProperty("UserId")]
        public int UserId { get; set; }

        [JsonProperty("SecId")]
        public int SecId { get; set; }

        /// <summary>
        /// ETime follows the same parse-and-reformat rule as SPDate.
        /// </summary>
        private string _ETime;
        [CodePage(NeedsToConvert = false)]
        [JsonProperty("ETime")]
        public string ETime
        {
            get { return _ETime; }
            set
            {
                // As with SPDate, null becomes DateTime.MinValue, and invalid text throws during
                // assignment.
                _ETime = Convert.ToDateTime(value).ToString(DateUtil.DATE_TIME_FORMATING);
            }
        }

        private string _EDate;
        [CodePage(NeedsToConvert = false)]
        [JsonProperty("EDate")]
        public string EDate
        {
            get { return _EDate; }
            set
            {
                // Same normalization as SPDate and ETime, so all three date strings share one
                // format.
                _EDate = Convert.ToDateTime(value).ToString(DateUtil.DATE_TIME_FORMATING);
            }
        }

        [JsonProperty("FPId")]
        public int FPId { get; set; }

        [JsonProperty("CCId")]
        public int CCId { get; set; }

        [JsonProperty("PrjId")]
        public int PrjId { get; set; }

        [JsonProperty("SPFAccId")]
        public int SPFAccId { get; set; }

        [JsonProperty("SPCCId")]
        public int SPCCId { get; set; }

        [JsonProperty("SPPrjId")]
        public int SPPrjId { get; set; }

        [JsonProperty("RONo")]
        public int RONo { get; set; }

        [CodePage(NeedsToConvert = true)]
        [JsonProperty("SPRefNo")]
        public string SPRefNo { get; set; }

        [CodePage(NeedsToConvert = true)]
        [JsonProperty("ContractNo")]
        public string ContractNo { get; set; }

        [CodePage(NeedsToConvert = true)]
        [JsonProperty("ShipmentNo")]
        public string ShipmentNo { get; set; }

        [JsonProperty("Cancelled")]
        public int Cancelled { get; set; }

        [JsonProperty("SvcJobNo")]
        public int SvcJobNo { get; set; }

        [CodePage(NeedsToConvert = true)]
        [JsonProperty("SvcDesc")]
        public string SvcDesc { get; set; }

        [JsonProperty("SvcCommPercent")]
        public double SvcCommPercent { get; set; }

        [JsonProperty("SvcCommAmount")]
        public double SvcCommAmount { get; set; }

        [JsonProperty("PreFAccId")]
        public int PreFAccId { get; set; }

        [JsonProperty("PreCCId")]
        public int PreCCId { get; set; }

        [JsonProperty("PrePrjId")]
        public int PrePrjId { get; set; }

        [JsonProperty("PRetFAccId")]
        public int PRetFAccId { get; set; }

        [JsonProperty("PRetCCId")]
        public int PRetCCId { get; set; }

        [JsonProperty("PRetPrjId")]
        public int PRetPrjId { get; set; }

        [JsonProperty("TEnable")]
        public int TEnable { get; set; }

        [JsonProperty("TValue")]
        public double TValue { get; set; }

        [JsonProperty("TRS")]
        public int TRS { get; set; }
    }
    /// <summary>
    /// A status record for one SP entry. Each int flag (Approved, Edited, Errored, Retrieved) sits
    /// beside its time or times. None of these properties carries a CodePage attribute.
    /// </summary>
    public class SPFactorInfo : BaseModel
    {
        [JsonProperty("SPId")]
        public int SPId { get; set; }

        [JsonProperty("FPId")]
        public int FPId { get; set; }

        [JsonProperty("Approved")]
        public int Approved { get; set; }

        private string _ApproveStartTime;
        [JsonProperty("ApproveStartTime")]
        public string ApproveStartTime
        {
            get { return _ApproveStartTime; }
            // Same rule as the SPFactor dates: null stores DateTime.MinValue formatted, and
            // unparsable text throws.
            set { _ApproveStartTime = Convert.ToDateTime(value).ToString(DateUtil.DATE_TIME_FORMATING); }
        }

        private string _ApproveEndTime;
        [JsonProperty("ApproveEndTime")]
        public string ApproveEndTime
        {
            get { return _ApproveEndTime; }
            set { _ApproveEndTime = Convert.ToDateTime(value).ToString(DateUtil.DATE_TIME_FORMATING); }
        }

        [JsonProperty("Edited")]
        public int Edited { get; set; }

        private string _EditStartTime;
        [JsonProperty("EditStartTime")]
        public string EditStartTime
        {
            get { return _EditStartTime; }
            // The start and end edit times are normalized independently; nothing here checks that
            // the start comes before the end.
            set { _EditStartTime = Convert.ToDateTime(value).ToString(DateUtil.DATE_TIME_FORMATING); }
        }

        private string _EditEndTime;
        [JsonProperty("EditEndTime")]
        public string EditEndTime
        {
            get { return _EditEndTime; }
            set { _EditEndTime = Convert.ToDateTime(value).ToString(DateUtil.DATE_TIME_FORMATING); }
        }

        [JsonProperty("Errored")]
        public int Errored { get; set; }

        private string _ErrorTime;
        [JsonProperty("ErrorTime")]
        public string ErrorTime
        {
            get { return _ErrorTime; }
            set { _ErrorTime = Convert.ToDateTime(value).ToString(DateUtil.DATE_TIME_FORMATING); }
        }

        [JsonProperty("Retrieved")]
        public int Retrieved { get; set; }

        private string _RetrieveTime;
        [JsonProperty("RetrieveTime")]
        public string RetrieveTime
        {
            get { return _RetrieveTime; }
            // Like the other timestamps, this stays null only until a value is assigned, even a
            // null one.
            set { _RetrieveTime = Convert.ToDateTime(value).ToString(DateUtil.DATE_TIME_FORMATING); }
        }

        private string _PostTime;
        [JsonProperty("PostTime")]
        public string PostTime
        {
            get { return _PostTime; }
            set { _PostTime = Convert.ToDateTime(value).ToString(DateUtil.DATE_TIME_FORMATING); }
        }

        /// <summary>
        /// Coordinates are plain doubles with no range check, and they read 0 when missing from the
        /// JSON.
        /// </summary>
        [JsonProperty("PostLatitude")]
        public double PostLatitude { get; set; }

        [JsonProperty("PostLongitude")]
        public double PostLongitude { get; set; }

        [JsonProperty("BTId")]
        public int BTId { get; set; }
    }
    /// <summary>
    /// A tax line tied to an SP record by SPId. Unlike the other models, it converts its two text
    /// fields inside the property accessors.
    /// </summary>
    public class SPTax : BaseModel
    {
        [JsonProperty("Id")]
        public int Id { get; set; }

        [JsonProperty("SPId")]
        public int SPId { get; set; }

        /// <summary>
        /// Conversion happens here in the accessors, not through a CodePage attribute. The field
        /// holds the legacy-encoded form produced by toLanlafen, and every read decodes it with
        /// fromLanlafen.
        /// </summary>
        private string _TaxAccount;
        /// <summary>
        /// Newtonsoft reads JSON into the object through this setter and writes it out through the
        /// getter. The private field has no JsonProperty, so JSON always carries the decoded text.
        /// </summary>
        [JsonProperty("TaxAccount")]
        public string TaxAccount
        {
            get { return _codepageService.fromLanlafen(_TaxAccount); }
            set { _TaxAccount = _codepageService.toLanlafen(value); }
        }

        [JsonProperty("TaxFAccId")]
        public int TaxFAccId { get; set; }

        [JsonProperty("TaxCCId")]
        public int TaxCCId { get; set; }

        [JsonProperty("TaxPrjId")]
        public int TaxPrjId { get; set; }

        [JsonProperty("TaxAmount")]
        public double TaxAmount { get; set; }

        private string _SPTaxDesc;
        [JsonProperty("SPTaxDesc")]
        public string SPTaxDesc
        {
            // Decodes on every read, so repeated gets repeat the conversion instead of caching it.
            get { return _codepageService.fromLanlafen(_SPTaxDesc); }
            // Encodes on assignment, in the same pattern as TaxAccount.
            set { _SPTaxDesc = _codepageService.toLanlafen(value); }
        }

        [JsonProperty("FPId")]
        public int FPId { get; set; }
    }
    /// <summary>
    /// Does not derive from BaseModel, so it has no _codepageService; all four fields are integers
    /// that need no text conversion.
    /// </summary>
    public class StockAccess
    {
        [JsonProperty("UgId")]
        public int UgId { get; set; }

        [JsonProperty("StockId")]
        public int StockId { get; set; }

        [JsonProperty("AccessType")]
        public int AccessType { get; set; }

        [JsonProperty("FPId")]
        public int FPId { get; set; }
    }
    public class ItemIdName : BaseModel
    {
        [JsonProperty("ItemId")]
        public int ItemId { get; set; }

        /// <summary>
        /// Flagged for code-page conversion, like the SPFactor free-text fields.
        /// </summary>
        [CodePage(NeedsToConvert = true)]
        [JsonProperty("ItemName")]
        public string ItemName { get; set; }
    }
    /// <summary>
    /// Reports validation results for one record named by Id. Each condition is its own int field,
    /// and a condition missing from the JSON reads as 0.
    /// </summary>
    public class ValidationSalesOrderResponse : BaseModel
    {
        [JsonProperty("Id")]
        public int Id { get; set; }

        [JsonProperty("CustomerNotFound")]
        public int CustomerNotFound { get; set; }

        [JsonProperty("ReqDateOutofFP")]
        public int ReqDateOutofFP { get; set; }

        [JsonProperty("UserInaccessible")]
        public int UserInaccessible { get; set; }

        [JsonProperty("InsertServerError")]
        public int InsertServerError { get; set; }

        [JsonProperty("RollbackError")]
        public int RollbackError { get; set; }
    }
    /// <summary>
    /// The same reply pattern, linked to its parent order through SOId.
    /// </summary>
    public class ValidationSOArticleResponse : BaseModel
    {
        [JsonProperty("Id")]
        public int Id { get; set; }

        [JsonProperty("SOId")]
        public int SOId { get; set; }

        [JsonProperty("MerchandiseNotFound")]
        public int MerchandiseNotFound { get; set; }

        [JsonProperty("UnitNotFound")]
        public int UnitNotFound { get; set; }

        [JsonProperty("InsertServerError")]
        public int InsertServerError { get; set; }
    }
    /// <summary>
    /// Per-line results for an SP record, linked through SPId, with added inventory and stock-room
    /// checks.
    /// </summary>
    public class ValidationSPArticleResponse : BaseModel
    {
        [JsonProperty("Id")]
        public int Id { get; set; }

        [JsonProperty("SPId")]
        public int SPId { get; set; }

        [JsonProperty("MerchandiseNotFound")]
        public int MerchandiseNotFound { get; set; }

        [JsonProperty("UnitNotFound")]
        public int UnitNotFound { get; set; }

        [JsonProperty("InventoryNotEnough")]
        public int InventoryNotEnough { get; set; }

        [JsonProperty("StockRoomNotFound")]
        public int StockRoomNotFound { get; set; }

        [JsonProperty("InsertServerError")]
        public int InsertServerError { get; set; }
    }
    /// <summary>
    /// Header-level results for an SP record, adding account and credit checks to the ones in the
    /// sales order reply.
    /// </summary>
    public class ValidationSPFactorResponse : BaseModel
    {
        [JsonProperty("Id")]
        public int Id { get; set; }

        [JsonProperty("CustomerNotFound")]
        public int CustomerNotFound { get; set; }

        [JsonProperty("CustomerAccountNotFound")]
        public int CustomerAccountNotFound { get; set; }

        [JsonProperty("CustomerCreditNotEnough")]
        public int CustomerCreditNotEnough { get; set; }

        [JsonProperty("UserInaccessible")]
        public int UserInaccessible { get; set; }

        [JsonProperty("InsertServerError")]
        public int InsertServerError { get; set; }

        [JsonProperty("RollbackError")]
        public int RollbackError { get; set; }
    }
}
