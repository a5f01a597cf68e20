using BaseServices.Enums;
using BaseServices.Models;
using Newtonsoft.Json;

namespace BaseServices
{
    /// <summary>
    /// The body of every mobile-app reply: {"code", "message", "data"} and, only for a failed call
    /// to an outside service, "status".
    /// <list type="bullet">
    /// <item>Success: code is WrapperSuccessfulCode (0), message is null, data is the payload.</item>
    /// <item>(ServiceCode, errorCode[, httpStatus]): code is the ServiceCode value and message is
    /// the caller's "{serviceCode}-{detail}" text (e.g. "1017-3"); status is the outside service's
    /// HTTP status when given.</item>
    /// <item>(WrapperErrorCode, ...): code is the WrapperErrorCode value and message is
    /// APIErrorCode's text for it; when APIErrorCode has none, the caller's "{serviceCode}-{detail}"
    /// text, or "{serviceCode}-{code}" for the (WrapperErrorCode, int serviceCode) form.</item>
    /// </list>
    /// APIErrorCode chooses its language with its process-wide static Persian flag; the isPersian
    /// arguments are accepted but do not change the text.
    /// </summary>
    public class WrapperResponse<T>
    {
        [JsonProperty("code")]
        public int Code { get; set; }

        [JsonProperty("message")]
        public string Message { get; set; }

        [JsonProperty("data")]
        public T Data { get; set; }

        [JsonProperty("status", NullValueHandling = NullValueHandling.Ignore)]
        public int? Status { get; set; }

        public WrapperResponse()
        {
        }

        public WrapperResponse(WrapperSuccessfulCode code, T data, bool isPersian = true)
        {
            Code = (int)code;
            Data = data;
        }

        public WrapperResponse(ServiceCode serviceCode, string errorCode, bool isPersian)
        {
            Code = (int)serviceCode;
            Message = errorCode;
        }

        public WrapperResponse(ServiceCode serviceCode, string errorCode, int httpStatus, bool isPersian)
            : this(serviceCode, errorCode, isPersian)
        {
            Status = httpStatus;
        }

        public WrapperResponse(WrapperErrorCode errorCode, string detail, bool isPersian)
        {
            Code = (int)errorCode;
            Message = new APIErrorCode().getBadRequestForCode(errorCode).Item3 ?? detail;
        }

        public WrapperResponse(WrapperErrorCode errorCode, int serviceCode, bool isPersian)
            : this(errorCode, serviceCode + "-" + (int)errorCode, isPersian)
        {
        }
    }
}
