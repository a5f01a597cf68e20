namespace BaseServices
{
    /// <summary>
    /// The report print engine: it writes a report as a PDF file and returns the file's path,
    /// and lists the layout variants of a print report.
    /// </summary>
    public interface ILanlafenPrint
    {
        /// <summary>A print report (its layout named reportName, or the user's default variant of it) over the rows of procName: the path of the PDF, or null with the reason in exceptionStr.</summary>
        string PrintReport(int userId, int workspaceId, int fpId, int subsystemId, string reportName, string[] paramTypes, string[] paramValues,
                           string[] filterExpressions, string[] sortExpressions, string procName, out string exceptionStr);

        /// <summary>The report grid printed as is: the path of the PDF, or null with the reason in exceptionStr.</summary>
        string QuickPrint(int userId, int workspaceId, int fpId, int sysId, string procName, string title, string[] paramValues, string[] paramTexts,
                          bool[] isHidden, int[] paramWidths, int hiddenFieldCount, int[] columnWidths, string[] filterExpressions, string[] sortExpressions,
                          out string exceptionStr);

        /// <summary>The names of the layout variants of a print report, or null with the reason in exceptionStr.</summary>
        string[] GetReportVariants(string reportName, out string exceptionStr);
    }
}
