using System.Globalization;
using Dapper;

namespace BaseServices
{
    /// <summary>The user's settings of the report screens kept in the system database: column widths and print defaults.</summary>
    public partial class SysDataAccessLayer
    {
        /// <summary>The column widths the user saved for a form (none saved: an empty array), or null on an error.</summary>
        public int[] GetSavedColumnWidths(int userId, int sysId, int formId, int subFormId, out string exceptionStr)
        {
            exceptionStr = "";
            try
            {
                using var cn = SysConnection;
                string widths = cn.QueryFirstOrDefault<string>(
                    "SELECT Widths FROM __ColumnWidths__ WHERE UserId = @userId AND SysId = @sysId AND FormId = @formId AND SubFormId = @subFormId",
                    new { userId, sysId, formId, subFormId });
                return (widths ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries).Select(w => int.Parse(w, CultureInfo.InvariantCulture)).ToArray();
            }
            catch (Exception ex)
            {
                exceptionStr = ex.ToString();
                return null;
            }
        }

        public bool SavedColumnWidths(int userId, int sysId, int formId, int subFormId, int[] widths, out string exceptionStr)
        {
            exceptionStr = "";
            try
            {
                using var cn = SysConnection;
                var row = new { userId, sysId, formId, subFormId, widths = string.Join(",", widths ?? new int[0]) };
                if (cn.Execute("UPDATE __ColumnWidths__ SET Widths = @widths WHERE UserId = @userId AND SysId = @sysId AND FormId = @formId AND SubFormId = @subFormId", row) == 0)
                    cn.Execute("INSERT INTO __ColumnWidths__ (UserId, SysId, FormId, SubFormId, Widths) VALUES (@userId, @sysId, @formId, @subFormId, @widths)", row);
                return true;
            }
            catch (Exception ex)
            {
                exceptionStr = ex.ToString();
                return false;
            }
        }

        /// <summary>The print report (__URPrintReport__.Id) the user chose as a report's default: 0 when none, -1 on an error.</summary>
        public int GetDefaultPrintVariant(int userId, int reportId, out string exceptionStr)
        {
            exceptionStr = "";
            try
            {
                using var cn = SysConnection;
                return cn.QueryFirstOrDefault<int?>("SELECT PrintId FROM __PrintVariantDefault__ WHERE UserId = @userId AND ReportId = @reportId",
                    new { userId, reportId }) ?? 0;
            }
            catch (Exception ex)
            {
                exceptionStr = ex.ToString();
                return -1;
            }
        }

        /// <summary>The layout variant the user chose for a print report: "" when none, null on an error.</summary>
        public string GetPrintReportUserDefault(int userId, string reportName, out string exceptionStr)
        {
            exceptionStr = "";
            try
            {
                using var cn = SysConnection;
                return _codepageService.fromLanlafen(cn.QueryFirstOrDefault<string>(
                    "SELECT DefaultReportName FROM __PrintReportUserDefault__ WHERE UserId = @userId AND KeyReportName = @reportName",
                    new { userId, reportName = _codepageService.toLanlafen(reportName) })) ?? "";
            }
            catch (Exception ex)
            {
                exceptionStr = ex.ToString();
                return null;
            }
        }
    }
}
