/*
 * Plain row with no JSON attributes: a TableName, integer keys LKey1 to LKey3, string keys TKey1
 * to TKey3, a LastModify timestamp, an Operation code, FPId, OPDesc, SubGroup and a Query string.
 */
using System;

namespace BaseServices.Models
{
    public class AndroidLogTrigger : BaseModel
    {
        public int Id { get; set; }

        public string TableName { get; set; }

        public int LKey1 { get; set; }

        public int LKey2 { get; set; }

        public int LKey3 { get; set; }

        public string TKey1 { get; set; }

        public string TKey2 { get; set; }

        public string TKey3 { get; set; }

        public DateTime LastModify { get; set; }

        public int Operation { get; set; }

        public int FPId { get; set; }

        public string OPDesc { get; set; }

        public int SubGroup { get; set; }

        public string Query { get; set; }
    }
}
