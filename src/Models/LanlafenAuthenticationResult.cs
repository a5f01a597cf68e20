/*
 * Pairs an authentication result code with an optional extra error message, which defaults to an
 * empty string when omitted.
 */
using BaseServices.Enums;

namespace BaseServices.Models
{
    public class LanlafenAuthenticationResult
    {
        public LanlafenAuthenticationResult(LanlafenAuthenticationResultCode code, string msg = "")
        {
            Code = code;
            AdditionalErrorMessage = msg;
        }

        public LanlafenAuthenticationResultCode Code { get; set; }

        public string AdditionalErrorMessage { get; set; }
    }
}
