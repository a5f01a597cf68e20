/*
 * Turns a report procedure's result into a PDF file and returns the file's path. PrintReport and
 * QuickPrint both run the procedure through SelectRows, which applies the caller's filter and sort
 * expressions and turns every cell into display text; they then hand that text table to WritePdf,
 * which lays it out page by page. PrintReport first picks the variant name that becomes the title
 * and reshapes the parameter values, while QuickPrint takes its title, parameter lines and column
 * widths from the caller. The constructor installs the process-wide font resolver before any PDF
 * is drawn.
 */
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using MinoTo;
using BaseServices.Services;
using Dapper;
using Microsoft.Extensions.Configuration;
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;

namespace BaseServices
{
    /// <summary>
    /// The print engine: runs a report's procedure on the workspace database with the given
    /// parameter values, filters and sorts its rows, and writes them to a PDF under the temporary
    /// folder in the plainest layout (title, parameter lines, column headers, rows). The variants
    /// of a print report are its own layout and the ones named for it in __PrintReportVariant__;
    /// a variant prints under its own name.
    /// </summary>
    public class LanlafenPrint : SysDataAccessLayer, ILanlafenPrint
    {
        public LanlafenPrint(IConfiguration configService, ICodepageConvertor codepageService) : base(configService, codepageService)
        {
            // Every construction calls Install, but only a call that finds no PrintFontResolver in
            // place changes the global setting.
            PrintFontResolver.Install(configService);
        }

        public string[] GetReportVariants(string reportName, out string exceptionStr)
        {
            exceptionStr = "";
            try
            {
                using var cn = SysConnection;
                // The name is converted to the database code page for the lookup, and each stored
                // variant name is converted back from it.
                var names = cn.Query<string>("SELECT VariantName FROM __PrintReportVariant__ WHERE KeyReportName = @reportName ORDER BY VariantName",
                    new { reportName = _codepageService.toLanlafen(reportName) }).Select(n => _codepageService.fromLanlafen(n));
                // The report's own name always comes first and is not repeated; for example, Sales
                // with stored names A and Sales gives Sales, A.
                return new[] { reportName }.Concat(names.Where(n => n != reportName)).ToArray();
            }
            catch (Exception ex)
            {
                exceptionStr = ex.ToString();
                return null;
            }
        }

        public string PrintReport(int userId, int workspaceId, int fpId, int subsystemId, string reportName, string[] paramTypes, string[] paramValues,
                                  string[] filterExpressions, string[] sortExpressions, string procName, out string exceptionStr)
        {
            if (string.IsNullOrEmpty(procName))
            {
                exceptionStr = $"PrintReport: the print report '{reportName}' has no report query (UserReportId names no report).";
                return null;
            }
            // When the variant lookup fails, the user default is not read, and the lookup's error
            // text is the one returned.
            string[] variants = GetReportVariants(reportName, out exceptionStr);
            string userDefault = variants == null ? null : GetPrintReportUserDefault(userId, reportName, out exceptionStr);
            if (userDefault == null)
                return null;
            // A stored default that is not among the variants falls back to the report itself; for
            // example, variants Sales and Sales-A with default Sales-B print as Sales. The chosen
            // name is used only as the PDF title.
            string variant = variants.Contains(userDefault) ? userDefault : reportName;

            // Values go to the procedure as the report grid sends them: numbers without
            // thousands separators, text in the databases' code page.
            var values = (paramValues ?? new string[0]).Select((v, i) =>
            {
                string type = paramTypes != null && i < paramTypes.Length ? paramTypes[i] : "";
                v = (v ?? "").Trim();
                // A value without a matching type is only trimmed; a float value "1,250,000"
                // becomes "1250000".
                return type == "float" ? v.Replace(",", "") : type == "varchar" ? _codepageService.toLanlafen(v) : v;
            }).ToArray();
            DataTable rows = SelectRows(workspaceId, procName, values, filterExpressions, sortExpressions, 0, out exceptionStr);
            // No parameter lines and no widths are passed, so every column gets an equal share of
            // the page.
            return rows == null ? null : WritePdf(variant, new string[0], rows, new int[0], out exceptionStr);
        }

        public string QuickPrint(int userId, int workspaceId, int fpId, int sysId, string procName, string title, string[] paramValues, string[] paramTexts,
                                 bool[] isHidden, int[] paramWidths, int hiddenFieldCount, int[] columnWidths, string[] filterExpressions, string[] sortExpressions,
                                 out string exceptionStr)
        {
            DataTable rows = SelectRows(workspaceId, procName, paramValues, filterExpressions, sortExpressions, hiddenFieldCount, out exceptionStr);
            if (rows == null)
                return null;
            string[] lines = paramTexts.Where((t, i) => !isHidden[i]).Select(t => _codepageService.fromLanlafen(t)).ToArray();
            return WritePdf(_codepageService.fromLanlafen(title), lines, rows, columnWidths, out exceptionStr);
        }

        /// <summary>
        /// The rows of "EXEC [dbo].[procName] 'v1', ... WITH RECOMPILE" (the report query's form),
        /// filtered by "column$operator$value" and sorted by "column$ASC|DESC" expressions, with
        /// the last hiddenFieldCount columns dropped and every cell as display text; null on an error.
        /// </summary>
        private DataTable SelectRows(int workspaceId, string procName, string[] paramValues, string[] filterExpressions, string[] sortExpressions,
                                     int hiddenFieldCount, out string exceptionStr)
        {
            WorkSpace ws = GetWorkspaceInfo(workspaceId, out exceptionStr);
            if (ws == null)
            {
                exceptionStr = $"Print: ws == null : workspaceId : {workspaceId} {exceptionStr}";
                return null;
            }
            try
            {
                using SqlConnection cn = GetConnection(ws, false);
                // Every value is sent as a quoted string with its quotes doubled, so O'Neil
                // becomes 'O''Neil'; the procedure name goes between the brackets as given.
                string sql = "EXEC [dbo].[" + procName + "] " + string.Join(", ", (paramValues ?? new string[0]).Select(v => "'" + (v ?? "").Replace("'", "''") + "'")) + " WITH RECOMPILE";
                var table = new DataTable();
                using (var adapter = new SqlDataAdapter(sql, cn))
                    adapter.Fill(table);

                var view = table.DefaultView;
                // Each "column$operator$value" entry becomes one DataView condition, and all of
                // them are joined with AND; for example, "Amount$>=$100" gives [Amount] >= '100'.
                // LIKE wraps the value in % and brackets [, * and % so they match literally.
                // Entries without three parts, with an unknown column or with another operator are
                // dropped, and when none is left every row shows.
                view.RowFilter = string.Join(" AND ", (filterExpressions ?? new string[0]).Select(f => (f ?? "").Split('$'))
                    .Where(f => f.Length == 3 && table.Columns.Contains(_codepageService.toLanlafen(f[0].Trim())) && new[] { "=", "<>", "<", ">", "<=", ">=", "LIKE" }.Contains(f[1].Trim().ToUpperInvariant()))
                    .Select(f => "[" + _codepageService.toLanlafen(f[0].Trim()).Replace("\\", "\\\\").Replace("]", "\\]") + "] " + f[1].Trim().ToUpperInvariant() + " '" +
                                 (f[1].Trim().ToUpperInvariant() == "LIKE" ? "%" + _codepageService.toLanlafen(f[2]).Replace("'", "''").Replace("[", "[[]").Replace("*", "[*]").Replace("%", "[%]") + "%"
                                                                          : _codepageService.toLanlafen(f[2]).Replace("'", "''")) + "'"));
                // Empty parts are removed before the parts are counted, so "Date$$DESC" still
                // gives [Date] DESC. Names that hold a comma or bracket are dropped, as are
                // directions other than ASC and DESC.
                view.Sort = string.Join(", ", (sortExpressions ?? new string[0]).Select(s => (s ?? "").Split('$', StringSplitOptions.RemoveEmptyEntries))
                    .Where(s => s.Length == 2 && table.Columns.Contains(_codepageService.toLanlafen(s[0])) && s[0].IndexOfAny(new[] { ',', '[', ']' }) == -1 &&
                                new[] { "ASC", "DESC" }.Contains(s[1].Trim().ToUpperInvariant()))
                    .Select(s => "[" + _codepageService.toLanlafen(s[0]) + "] " + s[1].Trim()));

                var result = new DataTable();
                // The hidden columns are the last ones; for example, 10 columns with
                // hiddenFieldCount 3 keep the first 7, and a count above the total keeps none.
                int shown = Math.Max(0, table.Columns.Count - hiddenFieldCount);
                for (int j = 0; j < shown; j++)
                    result.Columns.Add(_codepageService.fromLanlafen(table.Columns[j].ColumnName));
                // Enumerating the view rather than the table is what applies the filter and the
                // sort order.
                foreach (DataRowView row in view)
                    result.Rows.Add(Enumerable.Range(0, shown).Select(j => (object)CellText(row[j])).ToArray());
                return result;
            }
            catch (Exception ex)
            {
                exceptionStr = ex.ToString();
                return null;
            }
        }

        private string CellText(object value)
        {
            if (value == null || value is DBNull) return "";
            if (value is string s) return _codepageService.fromLanlafen(s);
            if (value is DateTime d)
            {
                // Dates outside 1901 to 2500 print as an empty cell.
                if (d < new DateTime(1901, 1, 1) || d > new DateTime(2500, 1, 1)) return "";
                // Dates print in the Persian calendar as year/month/day, with 4, 2 and 2 digits.
                var pc = new PersianCalendar();
                return $"{pc.GetYear(d):D4}/{pc.GetMonth(d):D2}/{pc.GetDayOfMonth(d):D2}";
            }
            // Other values use the invariant culture, so 1234.5 prints with a dot and no thousands
            // separator.
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        /// <summary>Writes the title, the parameter lines, the column headers and the rows to a new PDF (A4, pages as needed); its path, or null on an error.</summary>
        private static string WritePdf(string title, string[] paramLines, DataTable rows, int[] columnWidths, out string exceptionStr)
        {
            exceptionStr = "";
            try
            {
                const double margin = 36, lineHeight = 16;
                var titleFont = new XFont(PrintFontResolver.Family, 14, XFontStyleEx.Bold);
                var headerFont = new XFont(PrintFontResolver.Family, 9, XFontStyleEx.Bold);
                var font = new XFont(PrintFontResolver.Family, 9, XFontStyleEx.Regular);

                using var document = new PdfDocument();
                document.Info.Title = title ?? "";
                int n = rows.Columns.Count;
                // The grid's widths cover its leading row-number column too; they only weigh the columns here.
                int[] widths = (columnWidths ?? new int[0]).Length == n + 1 ? columnWidths.Skip(1).ToArray() : columnWidths ?? new int[0];
                // A missing or non-positive width weighs 100; for example, grid widths 30, 120, 0
                // for two columns lose their first entry and give weights 120 and 100.
                double[] weights = Enumerable.Range(0, n).Select(j => j < widths.Length && widths[j] > 0 ? (double)widths[j] : 100).ToArray();

                PdfPage page = null;
                XGraphics gfx = null;
                double y = 0, usable = 0;
                void Row(string[] cells, XFont f)
                {
                    double x = margin;
                    for (int j = 0; j < n; j++)
                    {
                        // Each column takes its weight's share of the usable width. On A4 (about
                        // 595 points wide, 523 after the margins), weights 120 and 100 give about
                        // 285 and 238 points.
                        double w = usable * weights[j] / weights.Sum();
                        gfx.DrawString(cells[j], f, XBrushes.Black, new XRect(x + 2, y, w - 4, lineHeight), XStringFormats.CenterLeft);
                        x += w;
                    }
                    y += lineHeight;
                }
                void NewPage()
                {
                    gfx?.Dispose();
                    page = document.AddPage();
                    gfx = XGraphics.FromPdfPage(page);
                    usable = page.Width.Point - 2 * margin;
                    y = margin;
                    // Only the first page carries the title and the parameter lines; every page
                    // repeats the column headers and the rule under them.
                    if (document.PageCount == 1)
                    {
                        gfx.DrawString(title ?? "", titleFont, XBrushes.Black, new XRect(margin, y, usable, 24), XStringFormats.Center);
                        y += 28;
                        foreach (string line in paramLines)
                        {
                            gfx.DrawString(line ?? "", font, XBrushes.Black, new XRect(margin, y, usable, lineHeight), XStringFormats.CenterLeft);
                            y += lineHeight;
                        }
                    }
                    Row(rows.Columns.Cast<DataColumn>().Select(c => c.ColumnName).ToArray(), headerFont);
                    gfx.DrawLine(XPens.Black, margin, y, margin + usable, y);
                }

                NewPage();
                foreach (DataRow row in rows.Rows)
                {
                    // A row that would cross the bottom margin starts a new page, so each page
                    // holds as many 16-point rows as fit.
                    if (y + lineHeight > page.Height.Point - margin)
                        NewPage();
                    Row(row.ItemArray.Select(v => (string)v).ToArray(), font);
                }
                // NewPage disposes the graphics of each earlier page; the last page's graphics are
                // disposed here, before saving.
                gfx.Dispose();

                // Each call writes a new, uniquely named file in the temporary folder and leaves
                // it there for the caller.
                string path = Path.Combine(Path.GetTempPath(), "print-" + Guid.NewGuid().ToString("N") + ".pdf");
                document.Save(path);
                return path;
            }
            catch (Exception ex)
            {
                exceptionStr = ex.ToString();
                return null;
            }
        }
    }

    /// <summary>
    /// PDFsharp finds no fonts by itself on Linux: every family is served from one TrueType font
    /// (Print:FontFile, its bold face Print:BoldFontFile), by default Debian's DejaVu Sans
    /// (package fonts-dejavu-core), which holds Latin, Persian and Arabic letters.
    /// </summary>
    internal class PrintFontResolver : IFontResolver
    {
        public const string Family = "PrintFont";
        private static readonly object Lock = new object();
        private readonly string _regular, _bold;

        private PrintFontResolver(string regular, string bold) { _regular = regular; _bold = bold; }

        public static void Install(IConfiguration config)
        {
            lock (Lock)
            {
                // The lock and the type check make later calls keep the first resolver and ignore
                // their own configuration.
                if (GlobalFontSettings.FontResolver is PrintFontResolver) return;
                GlobalFontSettings.FontResolver = new PrintFontResolver(
                    config?["Print:FontFile"] ?? "/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf",
                    config?["Print:BoldFontFile"] ?? "/usr/share/fonts/truetype/dejavu/DejaVuSans-Bold.ttf");
            }
        }

        public FontResolverInfo ResolveTypeface(string familyName, bool isBold, bool isItalic) =>
            new FontResolverInfo(isBold && File.Exists(_bold) ? "bold" : "regular");

        /// <summary>
        /// The face file is read from disk on each call, and a missing regular file fails here.
        /// </summary>
        public byte[] GetFont(string faceName) => File.ReadAllBytes(faceName == "bold" ? _bold : _regular);
    }
}
