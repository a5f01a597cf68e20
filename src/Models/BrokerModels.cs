/*
 * Declares JSON payloads, most of them list queries. Six classes share the same six fields: a
 * numeric Filter, free-text InputFilter, numeric Sort with an IsAsc direction, and PageNumber with
 * PageSize. Other classes drop or add fields around that core. Every JsonProperty name repeats its
 * property name, so JSON keys keep the property's exact casing. The classes share no state and
 * call nothing, and each inherits BaseModel.
 */
using Newtonsoft.Json;

namespace BaseServices.Models
{
    /// <summary>
    /// Extends the common query fields with BrokerName and an SDate/EDate range; the dates are
    /// plain strings, so their format is not checked when JSON is read.
    /// </summary>
    public class BrokerFilter : BaseModel
    {
        /// <summary>
        /// When a key is absent from the incoming JSON, the property keeps its default: 0 for ints,
        /// false for bools, null for strings.
        /// </summary>
        [JsonProperty("Filter")]
        public int Filter { get; set; }
        [JsonProperty("InputFilter")]
        public string InputFilter { get; set; }
        [JsonProperty("BrokerName")]
        public string BrokerName { get; set; }
        [JsonProperty("SDate")]
        public string SDate { get; set; }
        [JsonProperty("EDate")]
        public string EDate { get; set; }
        [JsonProperty("Sort")]
        public int Sort { get; set; }
        [JsonProperty("IsAsc")]
        public bool IsAsc { get; set; }
        /// <summary>
        /// PageNumber and PageSize are plain ints with no range checks here, so zero or negative
        /// values pass through to whatever consumes the filter.
        /// </summary>
        [JsonProperty("PageNumber")]
        public int PageNumber { get; set; }
        [JsonProperty("PageSize")]
        public int PageSize { get; set; }
    }

    /// <summary>
    /// Holds only the six common fields, the same shape as SPBrokerMerchListFilter,
    /// TargetArticleListFilter, TargetListFilter, TourFilter and TourVisitFilter; the types stay
    /// separate, so changing one does not change the others.
    /// </summary>
    public class BrokerTargetListFilter : BaseModel
    {
        [JsonProperty("Filter")]
        public int Filter { get; set; }
        [JsonProperty("InputFilter")]
        public string InputFilter { get; set; }
        [JsonProperty("Sort")]
        public int Sort { get; set; }
        [JsonProperty("IsAsc")]
        public bool IsAsc { get; set; }
        [JsonProperty("PageNumber")]
        public int PageNumber { get; set; }
        [JsonProperty("PageSize")]
        public int PageSize { get; set; }
    }

    /// <summary>
    /// Has no InputFilter, so a JSON key of that name has no property to bind to here.
    /// </summary>
    public class LoadCustomerFilter : BaseModel
    {
        [JsonProperty("Filter")]
        public int Filter { get; set; }
        [JsonProperty("Sort")]
        public int Sort { get; set; }
        [JsonProperty("IsAsc")]
        public bool IsAsc { get; set; }
        [JsonProperty("PageNumber")]
        public int PageNumber { get; set; }
        [JsonProperty("PageSize")]
        public int PageSize { get; set; }
    }

    /// <summary>
    /// Has no numeric Filter, only the InputFilter text plus the sort and paging fields.
    /// </summary>
    public class MerchandiseTargetArticleFilter : BaseModel
    {
        [JsonProperty("InputFilter")]
        public string InputFilter { get; set; }
        [JsonProperty("Sort")]
        public int Sort { get; set; }
        [JsonProperty("IsAsc")]
        public bool IsAsc { get; set; }
        [JsonProperty("PageNumber")]
        public int PageNumber { get; set; }
        [JsonProperty("PageSize")]
        public int PageSize { get; set; }
    }

    /// <summary>
    /// Uses camelCase property names, unlike the rest of the file, and has no sorting or paging;
    /// donotShowOtherCustomers is false when its key is absent.
    /// </summary>
    public class SelectCustomerFilter : BaseModel
    {
        [JsonProperty("searchFilter")]
        public string searchFilter { get; set; }
        [JsonProperty("donotShowOtherCustomers")]
        public bool donotShowOtherCustomers { get; set; }
    }

    public class SPBrokerMerchListFilter : BaseModel
    {
        [JsonProperty("Filter")]
        public int Filter { get; set; }
        [JsonProperty("InputFilter")]
        public string InputFilter { get; set; }
        [JsonProperty("Sort")]
        public int Sort { get; set; }
        [JsonProperty("IsAsc")]
        public bool IsAsc { get; set; }
        [JsonProperty("PageNumber")]
        public int PageNumber { get; set; }
        [JsonProperty("PageSize")]
        public int PageSize { get; set; }
    }

    /// <summary>
    /// Unlike the filters, holds four free-text strings, each null until set.
    /// </summary>
    public class SyncParameter : BaseModel
    {
        [JsonProperty("Model")]
        public string Model { get; set; }
        [JsonProperty("Name")]
        public string Name { get; set; }
        [JsonProperty("Brand")]
        public string Brand { get; set; }
        [JsonProperty("SoftwareId")]
        public string SoftwareId { get; set; }

    }

    public class TargetArticleListFilter : BaseModel
    {
        [JsonProperty("Filter")]
        public int Filter { get; set; }
        [JsonProperty("InputFilter")]
        public string InputFilter { get; set; }
        [JsonProperty("Sort")]
        public int Sort { get; set; }
        [JsonProperty("IsAsc")]
        public bool IsAsc { get; set; }
        [JsonProperty("PageNumber")]
        public int PageNumber { get; set; }
        [JsonProperty("PageSize")]
        public int PageSize { get; set; }
    }

    public class TargetListFilter : BaseModel
    {
        [JsonProperty("Filter")]
        public int Filter { get; set; }
        [JsonProperty("InputFilter")]
        public string InputFilter { get; set; }
        [JsonProperty("Sort")]
        public int Sort { get; set; }
        [JsonProperty("IsAsc")]
        public bool IsAsc { get; set; }
        [JsonProperty("PageNumber")]
        public int PageNumber { get; set; }
        [JsonProperty("PageSize")]
        public int PageSize { get; set; }
    }

    /// <summary>
    /// Adds TourName and a StartTime/EndTime pair, also as unchecked strings.
    /// </summary>
    public class TourBrokerInfoFilter : BaseModel
    {
        [JsonProperty("Filter")]
        public int Filter { get; set; }
        [JsonProperty("Sort")]
        public int Sort { get; set; }
        [JsonProperty("IsAsc")]
        public bool IsAsc { get; set; }
        [JsonProperty("PageNumber")]
        public int PageNumber { get; set; }
        [JsonProperty("PageSize")]
        public int PageSize { get; set; }
        [JsonProperty("InputFilter")]
        public string InputFilter { get; set; }
        [JsonProperty("StartTime")]
        public string StartTime { get; set; }
        [JsonProperty("EndTime")]
        public string EndTime { get; set; }
        [JsonProperty("TourName")]
        public string TourName { get; set; }
    }

    public class TourFilter : BaseModel
    {
        [JsonProperty("Filter")]
        public int Filter { get; set; }
        [JsonProperty("InputFilter")]
        public string InputFilter { get; set; }
        [JsonProperty("Sort")]
        public int Sort { get; set; }
        [JsonProperty("IsAsc")]
        public bool IsAsc { get; set; }
        [JsonProperty("PageNumber")]
        public int PageNumber { get; set; }
        [JsonProperty("PageSize")]
        public int PageSize { get; set; }
    }

    /// <summary>
    /// Same fields and JSON keys as TourFilter, so one JSON object can fill either type.
    /// </summary>
    public class TourVisitFilter : BaseModel
    {
        [JsonProperty("Filter")]
        public int Filter { get; set; }
        [JsonProperty("InputFilter")]
        public string InputFilter { get; set; }
        [JsonProperty("Sort")]
        public int Sort { get; set; }
        [JsonProperty("IsAsc")]
        public bool IsAsc { get; set; }
        [JsonProperty("PageNumber")]
        public int PageNumber { get; set; }
        [JsonProperty("PageSize")]
        public int PageSize { get; set; }
    }

}
