using System.Globalization;

namespace BaseServices.Util
{
    /// <summary>
    /// The one text form of dates and times that the models send and take.
    /// </summary>
    public static class DateUtil
    {
        public const string DATE_TIME_FORMATING = "yyyy-MM-dd HH:mm:ss";

        public static DateTime String2Date(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return default;
            if (DateTime.TryParseExact(value, DATE_TIME_FORMATING, CultureInfo.InvariantCulture, DateTimeStyles.None, out var date))
                return date;
            return DateTime.Parse(value, CultureInfo.InvariantCulture);
        }
    }
}
