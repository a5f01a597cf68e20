/*
 * Shapes of the sign-in answers. A success carries the new session (id, token, login time) with
 * the user's real name and the workspace and fiscal period it opened on. The imprest app's success
 * adds its imprest settings. A failure carries a result code and two texts.
 */
using BaseServices.Enums;

namespace BaseServices.Models
{
    public class SuccessfulLoginResponseModel
    {
        public int UserId { get; set; }
        public Guid SessionId { get; set; }
        public DateTime LoginTime { get; set; }
        public string Token { get; set; }
        public int WorkspaceId { get; set; }
        public int FPId { get; set; }
        public string UserRealName { get; set; }
    }

    public class PayImprestSuccessfulLoginResponseModel : SuccessfulLoginResponseModel
    {
        public bool ModifyImprest { get; set; }
        public int BinMaxFileSize { get; set; }
        public string[] ValidExtensions { get; set; }
    }

    public class FailedLoginResponseModel
    {
        public LanlafenAuthenticationResultCode code { get; set; }
        public string tadbirAuthenticationResult { get; set; }
        public string additionalInformation { get; set; }
    }
}
