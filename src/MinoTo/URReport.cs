/*
 * Holds one report definition as settable properties with no behavior of its own: the procedure
 * name, group, system and database ids, print type, page size, a column string, up to four
 * unique-column indexes and a parent report id.
 */
namespace MinoTo
{
    public class URReport
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string ProcName { get; set; }
        public int GroupId { get; set; }
        public int SysId { get; set; }
        public int HiddenFieldCount { get; set; }
        public URPrintType PrintType { get; set; }
        public string ReportName { get; set; }
        public int CRSReportId { get; set; }
        /// <summary>
        /// All four unique-column indexes are plain ints with no checks, so any value, including
        /// zero or a negative number, is kept as assigned.
        /// </summary>
        public int UniqueColIndex { get; set; }
        public int UniqueColIndex2 { get; set; }
        public int UniqueColIndex3 { get; set; }
        public int UniqueColIndex4 { get; set; }
        public int PageSize { get; set; }
        public string Columns { get; set; }
        public int DirectlyAccessible { get; set; }
        public int DblClickCommandIndex { get; set; }
        public int Modal { get; set; }
        public int CalcButton { get; set; }
        public string PDesc { get; set; }
        public int DbId { get; set; }
        public int FormId { get; set; }
        public int SubFormId { get; set; }
        public string SysTag { get; set; }
        public int ParentReportId { get; set; }
        public string Title { get; set; }
        public string HelpPath { get; set; }
        public int FirstColStatus { get; set; }
    }
}
