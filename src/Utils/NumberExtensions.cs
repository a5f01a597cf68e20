/*
 * Converts Persian digit characters in a string to ASCII digits and leaves every other character
 * unchanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BaseServices.Utils
{
    public static class NumberExtensions
    {
        public static string PersianToEnglish(this string persianStr)
        {
            Dictionary<string, string> LettersDictionary = new Dictionary<string, string>
            {
                ["۰"] = "0",
                ["۱"] = "1",
                ["۲"] = "2",
                ["۳"] = "3",
                ["۴"] = "4",
                ["۵"] = "5",
                ["۶"] = "6",
                ["۷"] = "7",
                ["۸"] = "8",
                ["۹"] = "9"
            };
            // Aggregate passes the string through ten Replace calls in turn, e.g. "۱۲۰" becomes
            // "120"; a null input throws on the first Replace.
            return LettersDictionary.Aggregate(persianStr, (current, item) =>
                current.Replace(item.Key, item.Value));
        }
    }
}
