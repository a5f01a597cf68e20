namespace MinoTo
{
    /// <summary>A row of __URWebImportHistory__: one import of the web definitions.</summary>
    public class URWebImportHistory
    {
        public int Id { get; set; }
        public string WebVersion { get; set; }
        public DateTime WDate { get; set; }
        public DateTime WTime { get; set; }
    }

    /// <summary>A row of __URWebChangeLog__.</summary>
    public class URWebChangeLogTable
    {
        public int Id { get; set; }
        public DateTime ItemDate { get; set; }
        public string WebVersion { get; set; }
        public string Description { get; set; }
        public string System { get; set; }
        public string XMLFileName { get; set; }
        public string Author { get; set; }
    }

    /// <summary>A change-log item as sent to clients: its date in the Persian calendar.</summary>
    public class URWebChangeLog
    {
        public int Id { get; set; }
        public string ItemDate { get; set; }
        public string WebVersion { get; set; }
        public string Description { get; set; }
        public string System { get; set; }
        public string XMLFileName { get; set; }
        public string Author { get; set; }
    }
}
