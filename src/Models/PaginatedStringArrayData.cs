namespace BaseServices
{
    /// <summary>
    /// Rows of a look-up as arrays of display strings, with the number of rows in all pages and
    /// the index of the page given.
    /// </summary>
    public class PaginatedStringArrayData
    {
        public int TotalDataSize { get; set; }
        public int CurrentPageIndex { get; set; }
        public string[][] Data { get; set; }
    }

    /// <summary>The parts of an account vector: account, detail account, cost center, project.</summary>
    public enum AccVectorPart
    {
        Account = 0,
        DetailAcc = 1,
        CostCenter = 2,
        Project = 3,
    }
}
