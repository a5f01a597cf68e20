namespace BaseServices
{
    /// <summary>POST api/print: the print report (layout) to print over a user report's rows.</summary>
    public class PrintReportParams
    {
        public int UserReportId { get; set; }
        public int WorkspaceId { get; set; }
        public int FPId { get; set; }
        public int SubsystemId { get; set; }
        public string ReportName { get; set; }
        /// <summary>The SQL type of each parameter value (float, varchar, datetime, ...), in the report's parameter order.</summary>
        public string[] ParamTypes { get; set; } = new string[0];
        public string[] ParamValues { get; set; } = new string[0];
        public string[] FilterExpressions { get; set; } = new string[0];
        public string[] SortExpressions { get; set; } = new string[0];
    }

    /// <summary>POST api/print/quickprint: a user report's grid as shown.</summary>
    public class QuickPrintParams
    {
        public int WorkspaceId { get; set; }
        public int FPId { get; set; }
        public int ReportId { get; set; }
        public string[] ParamValues { get; set; } = new string[0];
        public string[] ParamTexts { get; set; } = new string[0];
        public int[] ColumnWidths { get; set; } = new int[0];
        public string[] FilterExpressions { get; set; } = new string[0];
        public string[] SortExpressions { get; set; } = new string[0];
    }

    /// <summary>POST api/print/setdefault: the layout variant the user prints for a print report.</summary>
    public class PrintReportUserDefaultParams
    {
        public string KeyReportName { get; set; }
        public string DefaultReportName { get; set; }
    }

    /// <summary>POST api/print/setdefvariant: the print report (__URPrintReport__.Id) the user prints a report with.</summary>
    public class PrintReportUserDefaultVariantParams
    {
        public int ReportId { get; set; }
        public int PrintId { get; set; }
    }
}
