using MinoTo;

namespace MinoTo
{
    /// <summary>
    /// Describes one report column: its title, SQL type and size, and the display format and
    /// decimal places used when the report is built.
    /// </summary>
    public class LanlafenColumnMetaInfo
    {
        public string Name { get; set; } //برای تعیین عنوان ستون هنگام گزارش گیری
        public string SqlDataType { get; set; }
        public int SqlDataSize { get; set; }
        public LanlafenColumnFormatType Format { get; set; } //فرمت خاص ستون برای گزارش گیری
        public DbFarType LanlafenDataType { get; set; } //نوع ستون مطابق نوع توجه در توجه داده ها
        public int LanlafenFieldLen { get; set; } //طول ستون
        // The older names, which the report columns' SQL aliases carry.
        [Newtonsoft.Json.JsonIgnore] public DbFarType TadbirDataType { get => LanlafenDataType; set => LanlafenDataType = value; }
        [Newtonsoft.Json.JsonIgnore] public int TadbirFieldLen { get => LanlafenFieldLen; set => LanlafenFieldLen = value; }
        public int DecimalCount { get; set; } //برای تعیین تعداد عدد اعشار برای ستونهای مبلغ و تعداد و ارز و نرخ
        public int FieldNo { get; set; }
    }
}
