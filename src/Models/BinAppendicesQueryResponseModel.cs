using System;

namespace BaseServices
{
    /// <summary>One attachment as the appendices query lists it.</summary>
    public class BinAppendicesQueryResponseModel
    {
        public string Title { get; set; }
        public string IDesc { get; set; }
        public string UserName { get; set; }
        public string FileName { get; set; }
        public string Ext { get; set; }
        public int IsPrivate { get; set; }
        public DateTime IDate { get; set; }
        public DateTime ITime { get; set; }
        public int UserId { get; set; }
        public int ImageId { get; set; }
        public Guid ImageGuid { get; set; }
        public int Id { get; set; }
    }
}
