/*
 * Holds one attachment's fields as plain auto-properties with no logic, keeping the entry's date
 * and its time in two separate DateTime values.
 */
namespace BaseServices
{
    /// <summary>An attachment (__BinAppendix__ row) as listed to the client.</summary>
    public class BinAppendicesQueryResponseModel
    {
        public int Id { get; set; }
        public string Title { get; set; }
        public string IDesc { get; set; }
        public string UserName { get; set; }
        public string FileName { get; set; }
        public string Ext { get; set; }
        public bool IsPrivate { get; set; }
        public DateTime IDate { get; set; }
        public DateTime ITime { get; set; }
        public int UserId { get; set; }
        public int ImageId { get; set; }
        /// <summary>
        /// Nullable, unlike ImageId, so an attachment can be listed with no GUID at all.
        /// </summary>
        public Guid? ImageGuid { get; set; }
    }
}
