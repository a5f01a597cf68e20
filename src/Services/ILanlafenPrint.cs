namespace BaseServices
{
    /// <summary>
    /// The report print engine: it writes a report as a PDF file and returns the file's path,
    /// and lists the layout variants of a print report. Only the members the user reports call
    /// are declared here; the print issue completes it and implements it.
    /// </summary>
    public interface ILanlafenPrint
    {
        /// <summary>The report grid printed as is: the path of the PDF, or null with the reason in exceptionStr.</summary>
        string QuickPrint(int userId, int workspaceId, int fpId, int sysId, string procName, string title, string[] paramValues, string[] paramTexts,
                          bool[] isHidden, int[] paramWidths, int hiddenFieldCount, int[] columnWidths, string[] filterExpressions, string[] sortExpressions,
                          out string exceptionStr);

        /// <summary>The names of the layout variants of a print report, or null with the reason in exceptionStr.</summary>
        string[] GetReportVaraints(string reportName, out string exceptionStr);
    }
}
