/*
 * Moves user-report data between spreadsheets and the data layer. ExportToExcel fetches every row
 * of a report and writes it to a new workbook, and ChartToExcel writes a chart's labels and
 * series. Both save through Save to a uniquely named file in tempDir and return its path, or null
 * with the exception text. ImportFromExcel reads chosen columns of the first sheet into string
 * rows and passes them to the data layer's import, returning false with the exception text if
 * reading or importing throws.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ClosedXML.Excel;

namespace BaseServices
{
    /// <summary>One line of a chart: its name and one value per horizontal label.</summary>
    public class ChartSeries
    {
        public string Name { get; set; }
        public double?[] Values { get; set; }
    }

    /// <summary>The spreadsheet members the user reports (api/urreports) use.</summary>
    public partial interface IExcelProcessor
    {
        /// <summary>Writes a report's whole data (all pages) to an .xlsx under tempDir and returns its path.</summary>
        string ExportToExcel(string tempDir, DataRetrievalParams dataRetrievalParams, int userId, out string[] validationErrors, out string exceptionString);

        /// <summary>Writes a chart's labels (column A) and series (one column each) to an .xlsx under tempDir.</summary>
        string ChartToExcel(string tempDir, string[] horizontalLabels, ChartSeries[] series, out string exceptionString);

        /// <summary>
        /// Reads the first sheet's rows after skipRows (at most rowLimit, 0: all), takes the cells
        /// of the mapped columns (letters, in the import table's column order) and hands them to
        /// the report command's import.
        /// </summary>
        bool ImportFromExcel(int workspaceId, int userId, int reportId, int commandId, string[] excelColumns, int skipRows, int rowLimit,
            bool rebuildTempTable, string fileName, out string exceptionString);
    }

    public partial class ExcelProcessor
    {
        public string ExportToExcel(string tempDir, DataRetrievalParams dataRetrievalParams, int userId, out string[] validationErrors, out string exceptionString)
        {
            validationErrors = null;
            try
            {
                // Forces the whole result: PageSize -1 asks for every row and StartIndex 0 starts
                // from the first. This also changes the caller's params object.
                dataRetrievalParams.PageSize = -1;
                dataRetrievalParams.StartIndex = 0;
                var data = _wsDataAccessLayer.GetReportData(dataRetrievalParams, userId, out validationErrors, out exceptionString);
                // Missing data or any validation errors end the export with null and no file;
                // validationErrors and exceptionString then hold what the data layer reported.
                if (data == null || validationErrors != null)
                    return null;
                // Sheet direction runs right to left.
                using (var workbook = new XLWorkbook { RightToLeft = true })
                {
                    var sheet = workbook.Worksheets.Add("Sheet1");
                    for (int r = 0; r < data.Data.Length; r++)
                        for (int c = 0; c < data.Data[r].Length; c++)
                            sheet.Cell(r + 1, c + 1).Value = data.Data[r][c] ?? "";
                    // Fits each column to its content but keeps the widths between 10 and 60.
                    sheet.Columns().AdjustToContents(10.0, 60.0);
                    return Save(workbook, tempDir, $"report-{dataRetrievalParams.ReportId}");
                }
            }
            catch (Exception ex)
            {
                exceptionString = ex.ToString();
                return null;
            }
        }

        public string ChartToExcel(string tempDir, string[] horizontalLabels, ChartSeries[] series, out string exceptionString)
        {
            // Set to empty up front, so a successful call returns an empty text rather than null.
            exceptionString = "";
            try
            {
                using (var workbook = new XLWorkbook { RightToLeft = true })
                {
                    var sheet = workbook.Worksheets.Add("Sheet1");
                    for (int r = 0; r < horizontalLabels.Length; r++)
                        sheet.Cell(r + 2, 1).Value = horizontalLabels[r];
                    for (int s = 0; s < series.Length; s++)
                    {
                        sheet.Cell(1, s + 2).Value = series[s].Name;
                        // Runs over the series' own Values length, not the label count.
                        for (int r = 0; r < series[s].Values.Length; r++)
                            sheet.Cell(r + 2, s + 2).Value = series[s].Values[r];
                    }
                    // Makes the series-name row stand out as a header.
                    sheet.Row(1).Style.Font.SetBold();
                    sheet.Columns().AdjustToContents(10.0, 60.0);
                    return Save(workbook, tempDir, "chart");
                }
            }
            catch (Exception ex)
            {
                exceptionString = ex.ToString();
                return null;
            }
        }

        public bool ImportFromExcel(int workspaceId, int userId, int reportId, int commandId, string[] excelColumns, int skipRows, int rowLimit,
            bool rebuildTempTable, string fileName, out string exceptionString)
        {
            try
            {
                string[][] rows;
                // The workbook is disposed before ImportData runs, so the file is closed during
                // the import.
                using (var workbook = new XLWorkbook(fileName))
                {
                    var sheet = workbook.Worksheet(1);
                    // Only the position i of what ReadRows yields is used; cells are read again
                    // from sheet row skipRows+i+1, in excelColumns order, as their formatted text.
                    // For example, skipRows 1 and columns {"C","A"} make the first row [C2, A2].
                    rows = ReadRows(sheet, skipRows, rowLimit)
                        .Select((row, i) => excelColumns.Select(col => sheet.Cell(skipRows + i + 1, col).GetFormattedString()).ToArray())
                        .ToArray();
                }
                return _wsDataAccessLayer.ImportData(workspaceId, userId, reportId, commandId, rows, rebuildTempTable, out exceptionString);
            }
            catch (Exception ex)
            {
                exceptionString = ex.ToString();
                return false;
            }
        }

        private static string Save(XLWorkbook workbook, string tempDir, string name)
        {
            // The "N" Guid format is 32 hex digits without hyphens, so repeated saves such as
            // report-12-<guid>.xlsx do not overwrite one another.
            string fileName = Path.Combine(tempDir, $"{name}-{Guid.NewGuid():N}.xlsx");
            workbook.SaveAs(fileName);
            return fileName;
        }
    }
}
