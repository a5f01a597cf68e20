/*
 * Turns a WrapperErrorCode into a bad-request tuple of name, status, message and extra data. Name
 * is always "ERR", status always 400 and extra data always null; only the message varies. The
 * static Persian flag picks the Persian or English text for each listed code. Any other code gives
 * a null message.
 */
using BaseServices.Enums;
using System;

namespace BaseServices.Models
{
    public class APIErrorCode
    {
        /// <summary>
        /// Static, so one value is shared by every instance, and changing it switches the language
        /// for all later calls in the process.
        /// </summary>
        public static bool Persian = true;

        /// <summary>
        /// Tuple order is name, statusCode, message, additionalData; callers read the parts by
        /// position (Item1 to Item4).
        /// </summary>
        public Tuple<string, int, string, object> getBadRequestForCode(WrapperErrorCode resultCode)
        {
            var name = "ERR";
            var statusCode = 400;
            var message = "";
            object additionalData = null;

            switch (resultCode)
            {
                case WrapperErrorCode.NotFoundMobileWorkSpace:

                    if (Persian) message = "شرکت اندرویدی برروی سرور یافت نشد";
                    else
                    message = "Not Found Mobile WorkSpace";
                    break;

                case WrapperErrorCode.InvalidUserName:

                    if (Persian) message = "نام کاربری وارد شده اشتباه است";
                    else
                    message = "INVALID USER NAME";
                    break;

                case WrapperErrorCode.InvalidPassword:

                    if (Persian) message = "کلمه عبور وارد شده اشتباه است";
                    else
                    message = "INVALID PASSWORD";
                    break;

                case WrapperErrorCode.InvalidUserAccessFPId:

                    if (Persian) message = "عدم دسترسی کاربر به دوره مالی";
                    else
                    message = "INVALID USER ACCESS FPID";
                    break;

                case WrapperErrorCode.NotFoundCrrentFPId:

                    if (Persian) message = "عدم وجود دوره مالی جاری معتبر";
                    else
                    message = "Not Found Current FPID";
                    break;

                case WrapperErrorCode.InvalidUserAccessRequest:

                    if (Persian) message = "کاربر جاری به سرویس درخواستی دسترسی ندارد";
                    else
                    message = "INVALID USER ACCESS";
                    break;

                case WrapperErrorCode.InvalidServerConnection:

                    if (Persian) message = "خطا در برقراری ارتباط با سرور";
                    else
                    message = "INVALID SERVER CONNECTION";
                    break;

                // An unlisted code still returns "ERR" and 400, so a null Item3 is the only sign
                // that the code had no text.
                default:
                    message = null;
                    break;
            }
            return new Tuple<string, int, string, object>(name, statusCode, message, additionalData);
        }
    }
}
