/*
 * Stores two per-user print defaults with an update-then-insert upsert: the layout variant for a
 * print report name, and the print report for a report id. Each method returns true on success, or
 * false with the exception text in exceptionStr. exceptionStr is set to empty before any work, so
 * it is always assigned.
 */
using Dapper;

namespace BaseServices
{
    /// <summary>The user's print defaults (read back by GetDefaultPrintVariant and GetPrintReportUserDefault in SysDataAccessLayer.reports.cs).</summary>
    public partial class SysDataAccessLayer
    {
        /// <summary>Keeps the layout variant (defaultReportName) the user prints the print report keyReportName with.</summary>
        public bool SetPrintReportUserDefault(int userId, string keyReportName, string defaultReportName, out string exceptionStr)
        {
            exceptionStr = "";
            try
            {
                using var cn = SysConnection;
                // Both report names are converted to the database code page before the query, the
                // same way GetPrintReportUserDefault converts its key, so a later lookup matches
                // the row stored here.
                var row = new { userId, keyReportName = _codepageService.toLanlafen(keyReportName), defaultReportName = _codepageService.toLanlafen(defaultReportName) };
                // Execute returns the affected row count; zero means this user has no row for the
                // key yet, so the same parameters are inserted instead.
                if (cn.Execute("UPDATE __PrintReportUserDefault__ SET DefaultReportName = @defaultReportName WHERE UserId = @userId AND KeyReportName = @keyReportName", row) == 0)
                    cn.Execute("INSERT INTO __PrintReportUserDefault__ (UserId, KeyReportName, DefaultReportName) VALUES (@userId, @keyReportName, @defaultReportName)", row);
                return true;
            }
            catch (Exception ex)
            {
                exceptionStr = ex.ToString();
                return false;
            }
        }

        /// <summary>Keeps the print report (__URPrintReport__.Id) the user prints the report reportId with.</summary>
        public bool SetDefaultPrintVariant(int userId, int reportId, int printId, out string exceptionStr)
        {
            exceptionStr = "";
            try
            {
                using var cn = SysConnection;
                var row = new { userId, reportId, printId };
                // Same update-then-insert as SetPrintReportUserDefault, keyed on user and report
                // id.
                if (cn.Execute("UPDATE __PrintVariantDefault__ SET PrintId = @printId WHERE UserId = @userId AND ReportId = @reportId", row) == 0)
                    cn.Execute("INSERT INTO __PrintVariantDefault__ (UserId, ReportId, PrintId) VALUES (@userId, @reportId, @printId)", row);
                return true;
            }
            catch (Exception ex)
            {
                exceptionStr = ex.ToString();
                return false;
            }
        }
    }
}
