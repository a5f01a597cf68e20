namespace BaseServices.Util
{
    /// <summary>
    /// Class CodePageAttribute. برای سازگاری محتوای ارسالی در خصوص کد های فارسی برای نمایش به فرمت یونیکد.
    /// </summary>
    public class CodePageAttribute : System.Attribute
    {
        /// <summary>
        /// If true the data will be converted from Cp1256 to Unicode. If false, no conversion will occur.
        /// </summary>
        /// <value><c>true</c> if needs to convert; otherwise, <c>false</c>.</value>
        public bool NeedsToConvert { get; set; }

        public CodePageAttribute() { }
    }
}
