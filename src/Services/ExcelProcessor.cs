using System;
using System.Collections.Generic;
using System.Linq;
using ClosedXML.Excel;

namespace BaseServices
{
    /// <summary>
    /// Spreadsheet reading and writing over ClosedXML. Errors come back through the out string
    /// (the result is then null) rather than as exceptions. The members the user reports use
    /// stand in ExcelProcessor.UserReports.cs.
    /// </summary>
    public partial interface IExcelProcessor
    {
        /// <summary>Rows of sheet sheetIndex (0-based) after skipRows rows, at most rowLimit of them (0: all).</summary>
        string[][] PreviewExcel(string fileName, int sheetIndex, int skipRows, int rowLimit, out string exceptionString);

        string[] ExcelSheetNames(string fileName, out string exceptionString);
    }

    public partial class ExcelProcessor : IExcelProcessor
    {
        private readonly WSDataAccessLayer _wsDataAccessLayer;

        public ExcelProcessor(WSDataAccessLayer wsDataAccessLayer)
        {
            _wsDataAccessLayer = wsDataAccessLayer;
        }

        public string[][] PreviewExcel(string fileName, int sheetIndex, int skipRows, int rowLimit, out string exceptionString)
        {
            exceptionString = "";
            try
            {
                using (var workbook = new XLWorkbook(fileName))
                {
                    if (sheetIndex < 0 || sheetIndex >= workbook.Worksheets.Count)
                    {
                        exceptionString = string.Format("فایل ورودی فاقد برگهٔ {0}م است.", sheetIndex + 1);
                        return null;
                    }
                    return ReadRows(workbook.Worksheet(sheetIndex + 1), skipRows, rowLimit);
                }
            }
            catch (Exception ex)
            {
                exceptionString = ex.ToString();
                return null;
            }
        }

        public string[] ExcelSheetNames(string fileName, out string exceptionString)
        {
            exceptionString = "";
            try
            {
                using (var workbook = new XLWorkbook(fileName))
                    return workbook.Worksheets.Select(w => w.Name).ToArray();
            }
            catch (Exception ex)
            {
                exceptionString = ex.ToString();
                return null;
            }
        }

        /// <summary>
        /// The sheet's rows from row 1, as the cells' shown text from column A to the last used
        /// column, after skipRows rows and at most rowLimit rows (0: no limit).
        /// </summary>
        private static string[][] ReadRows(IXLWorksheet sheet, int skipRows, int rowLimit)
        {
            var rows = new List<string[]>();
            var lastCell = sheet.LastCellUsed();
            if (lastCell == null)
                return rows.ToArray();
            int lastRow = lastCell.Address.RowNumber, lastColumn = sheet.LastColumnUsed().ColumnNumber();
            for (int r = skipRows + 1; r <= lastRow && (rowLimit <= 0 || rows.Count < rowLimit); r++)
            {
                var row = new string[lastColumn];
                for (int c = 1; c <= lastColumn; c++)
                    row[c - 1] = sheet.Cell(r, c).GetFormattedString();
                rows.Add(row);
            }
            return rows.ToArray();
        }
    }
}
