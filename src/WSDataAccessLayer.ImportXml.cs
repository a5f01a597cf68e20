using System;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Serialization;
using BaseServices.LanlafenImport.Models;
using Dapper;
using MinoTo;

namespace BaseServices
{
    /// <summary>An import project as the desktop (Windows) version keeps it in its .xml file.</summary>
    [XmlRoot("ImportProject")]
    public class WinVersionProject
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public TWIWorkspaceType WorkspaceType { get; set; }
        public string TempTableName { get; set; }
        public int SheetOrder { get; set; }
        public int IgnoreTopRows { get; set; }
        public int DataRowsCount { get; set; }
        public bool EnableLogs { get; set; }
        /// <summary>
        /// An absent Columns or Scripts element leaves the array null rather than empty, which is
        /// why the import falls back to an empty array for both.
        /// </summary>
        [XmlArrayItem("Column")] public WinVersionColumn[] Columns { get; set; }
        [XmlArrayItem("Script")] public WinVersionScript[] Scripts { get; set; }
    }

    public class WinVersionColumn
    {
        [XmlAttribute] public string Name { get; set; }
        [XmlAttribute] public string DataType { get; set; }
        [XmlAttribute] public int DataSize { get; set; }
        [XmlAttribute] public WinVersionColumnSourceType SourceType { get; set; }
        [XmlAttribute] public string ExcelColumn { get; set; }
        /// <summary>The fixed value, or for IncDefaultValue the first number of the sequence.</summary>
        [XmlAttribute] public string DefaultValue { get; set; }
        [XmlAttribute] public WinVerEDateType DateType { get; set; }
        [XmlAttribute] public string DateFormat { get; set; }
        [XmlAttribute] public bool ConvertPersianNumbers { get; set; }
        [XmlAttribute] public bool ConvertCodePage { get; set; }
        [XmlAttribute] public string Description { get; set; }
    }

    public class WinVersionScript
    {
        [XmlAttribute] public TWIScriptType ScriptType { get; set; }
        [XmlAttribute] public int Order { get; set; }
        [XmlAttribute] public string Description { get; set; }
        [XmlAttribute] public bool Ignorable { get; set; }
        /// <summary>
        /// The script body is written as the element's text content, while the other script
        /// properties are attributes.
        /// </summary>
        [XmlText] public string SQL { get; set; }
    }

    public partial class WSDataAccessLayer
    {
        /// <summary>
        /// Writes the project in the desktop version's XML form: its staging table's columns with
        /// their sources, and its scripts other than the generated create-table one (the columns
        /// describe that table).
        /// </summary>
        private static void ExportImportProjectToXmlFile(TWIProject project, string fileName)
        {
            // Any source other than an Excel column or an incremental sequence is written as
            // DefaultValue with DefValue, and that includes row-number and session-id fields. An
            // incremental field writes its IncStart as text, for example 100 becomes "100".
            var win = new WinVersionProject
            {
                Name = project.Name, Description = project.Description,
                WorkspaceType = project.Payroll ? TWIWorkspaceType.Payroll : TWIWorkspaceType.Account,
                TempTableName = project.TempTableName, SheetOrder = project.SheetOrder, IgnoreTopRows = project.IgnoreTopRows,
                DataRowsCount = project.DataRowsCount, EnableLogs = project.EnableLogs,
                Columns = (project.Fields ?? new TWIField[0]).Select(f => new WinVersionColumn
                {
                    Name = f.Name, DataType = f.DataType, DataSize = f.DataSize, ExcelColumn = f.ExcelColumn,
                    SourceType = f.SourceValue == TWISourceValueType.ExcelColumn ? WinVersionColumnSourceType.Excel
                        : f.SourceValue == TWISourceValueType.Incremental ? WinVersionColumnSourceType.IncDefaultValue
                        : WinVersionColumnSourceType.DefaultValue,
                    DefaultValue = f.SourceValue == TWISourceValueType.Incremental ? f.IncStart.ToString() : f.DefValue,
                    DateType = f.IsMiladi ? WinVerEDateType.Miladi : WinVerEDateType.Shamsi, DateFormat = f.DateFormat,
                    ConvertPersianNumbers = f.ConvertPersianNumbers, ConvertCodePage = f.ConvertCodePage, Description = f.Description
                }).ToArray(),
                Scripts = (project.Scripts ?? new TWISQLScript[0]).Where(s => s.SpecialType != TWISpecialType.CreateTable)
                    .Select(s => new WinVersionScript { ScriptType = s.ScriptType, Order = s.ScriptOrder, Description = s.Description, Ignorable = s.Ignorable, SQL = s.SQL })
                    .ToArray()
            };
            // The file is overwritten rather than appended to, and is written as UTF-8 without a
            // byte-order mark.
            using (var writer = new StreamWriter(fileName, false, new UTF8Encoding(false)))
                new XmlSerializer(typeof(WinVersionProject)).Serialize(writer, win);
        }

        /// <summary>
        /// Creates a project from the desktop version's XML file: with tryCreateTable the staging
        /// table is first created from the file's columns when the company database lacks it;
        /// then the project is inserted over that table, its fields take the file's sources (the
        /// row-number and session-id fields, which the file writes as default values, keep their
        /// own) and the file's scripts are added. A nameless project takes the uploaded file's
        /// name, and a taken name gets a number after it.
        /// </summary>
        public async Task<LanlafenServiceResult<TWIProject>> CreateProjectFromWindowsXmlFile(string xmlFile, string orgFileName, int workspaceId, bool tryCreateTable)
        {
            try
            {
                WinVersionProject win;
                // With no encoding given, StreamReader reads UTF-8 and honours a byte-order mark
                // if one is present.
                using (var reader = new StreamReader(xmlFile))
                    win = (WinVersionProject)new XmlSerializer(typeof(WinVersionProject)).Deserialize(reader);
                var columns = win.Columns ?? new WinVersionColumn[0];

                // A named project keeps its trimmed name, for example " Rates " gives "Rates",
                // while a blank name takes the uploaded file's name without extension. A taken
                // name is retried with 2, 3 and so on after it, such as "Rates 2", until the
                // lookup finds no project.
                string name = string.IsNullOrWhiteSpace(win.Name) ? Path.GetFileNameWithoutExtension(orgFileName) : win.Name.Trim();
                for (int i = 2; (await GetImportProjectByNameAsync(name)).Result != null; i++)
                    name = $"{win.Name?.Trim() ?? Path.GetFileNameWithoutExtension(orgFileName)} {i}";

                // The desktop file has no code page, separator or fixed pattern, so these are set
                // to empty strings, and the source type is always an Excel file.
                var project = new TWIProject
                {
                    Name = name, Description = win.Description, SourceType = TWISourceType.ExcelFile, CodePage = "", Separator = "", FixedPattern = "",
                    Payroll = win.WorkspaceType == TWIWorkspaceType.Payroll, EnableLogs = win.EnableLogs, SheetOrder = win.SheetOrder,
                    IgnoreTopRows = win.IgnoreTopRows, DataRowsCount = win.DataRowsCount, TempTableName = win.TempTableName
                };

                // The table is created only when asked, when the file lists columns and when it
                // names a table; otherwise the project is inserted over whatever table the
                // database already has.
                if (tryCreateTable && columns.Length > 0 && !string.IsNullOrEmpty(project.TempTableName))
                {
                    var sql = new StringBuilder();
                    // IF NOT EXISTS makes the batch do nothing when a dbo table of that name
                    // already exists, so an existing table keeps its own columns even when they
                    // differ from the file's.
                    sql.AppendLine("IF  NOT EXISTS (SELECT * FROM sys.objects WHERE object_id = OBJECT_ID(N'[dbo].[" + project.TempTableName + "]') AND type in (N'U'))");
                    sql.AppendLine("BEGIN");
                    sql.AppendLine("CREATE TABLE " + project.TempTableName + " (");
                    // Only varchar and nvarchar get a length from DataSize; for example, nvarchar
                    // with size 50 gives "[Title] nvarchar(50)". Any other type is written exactly
                    // as DataType holds it, so precision for a type such as decimal must be part
                    // of that text.
                    sql.AppendLine(string.Join("," + Environment.NewLine, columns.Select(c => "\t\t\t[" + c.Name + "]\t" + c.DataType +
                        (c.DataType.Equals("varchar", StringComparison.InvariantCultureIgnoreCase) || c.DataType.Equals("nvarchar", StringComparison.InvariantCultureIgnoreCase) ? "(" + c.DataSize + ")" : ""))) + ");");
                    sql.AppendLine("END");
                    // The workspace is looked up with the file's payroll flag, and a missing
                    // workspace returns before anything has been written.
                    WorkSpace workSpace = await GetWorkspaceAsync(workspaceId, project.Payroll);
                    if (workSpace == null)
                        return new LanlafenServiceResult<TWIProject>(null, $"ws is null, workspaceId = {workspaceId}, payroll = {project.Payroll}");
                    using (SqlConnection wsConnection = GetConnection(workSpace, false))
                    {
                        await wsConnection.OpenAsync();
                        await wsConnection.ExecuteAsync(sql.ToString());
                    }
                }

                // The project is inserted only after the table step, and the fields walked below
                // are the ones the insert returns, not the file's columns.
                var rInsert = await InsertImportProjectAsync(project, workspaceId);
                if (!string.IsNullOrEmpty(rInsert.ExceptionString))
                    return rInsert;
                project = rInsert.Result;

                foreach (var field in project.Fields)
                {
                    // Columns match fields by name, ignoring case. A field with no matching column
                    // keeps what the insert gave it, and a column with no matching field is
                    // ignored.
                    var column = columns.FirstOrDefault(c => string.Equals(c.Name, field.Name, StringComparison.OrdinalIgnoreCase));
                    if (column == null)
                        continue;
                    // Only the source type is kept for those two fields; every property below is
                    // still overwritten from the file.
                    if (field.SourceValue != TWISourceValueType.ExcelRowNumber && field.SourceValue != TWISourceValueType.CurrentSessionId)
                        field.SourceValue = column.SourceType == WinVersionColumnSourceType.Excel ? TWISourceValueType.ExcelColumn
                            : column.SourceType == WinVersionColumnSourceType.DefaultValue ? TWISourceValueType.Default : TWISourceValueType.Incremental;
                    field.ExcelColumn = column.SourceType == WinVersionColumnSourceType.Excel ? column.ExcelColumn : "";
                    field.DefValue = column.SourceType == WinVersionColumnSourceType.DefaultValue ? column.DefaultValue : "";
                    // IncStart comes from the column's default value only for an incremental
                    // column whose value parses as an int, for example "100" gives 100; in every
                    // other case it is 1.
                    field.IncStart = column.SourceType == WinVersionColumnSourceType.IncDefaultValue && int.TryParse(column.DefaultValue, out int start) ? start : 1;
                    field.IsMiladi = column.DateType == WinVerEDateType.Miladi;
                    // An empty date format in the file keeps the field's current format instead of
                    // clearing it.
                    field.DateFormat = string.IsNullOrEmpty(column.DateFormat) ? field.DateFormat : column.DateFormat;
                    field.ConvertPersianNumbers = column.ConvertPersianNumbers;
                    field.ConvertCodePage = column.ConvertCodePage;
                    field.Description = column.Description;
                    // Each field is saved on its own. An error returns at once, and nothing here
                    // removes the project already inserted or the fields saved before it.
                    var rField = await UpdateTWIFieldAsync(field);
                    if (!string.IsNullOrEmpty(rField.ExceptionString))
                        return new LanlafenServiceResult<TWIProject>(null, rField.ExceptionString);
                }

                // Scripts are added as ordinary ones with SpecialType None, and a null body is
                // stored as an empty string. The order number is taken from the file as it is.
                foreach (var s in win.Scripts ?? new WinVersionScript[0])
                {
                    var rScript = await InsertTWISQLScriptAsync(new TWISQLScript
                    {
                        ProjectId = project.Id, ScriptType = s.ScriptType, SpecialType = TWISpecialType.None,
                        ScriptOrder = s.Order, SQL = s.SQL ?? "", Description = s.Description, Ignorable = s.Ignorable
                    });
                    if (!string.IsNullOrEmpty(rScript.ExceptionString))
                        return new LanlafenServiceResult<TWIProject>(null, rScript.ExceptionString);
                }

                // The project is read back so that the result carries the updated fields and the
                // added scripts.
                return await GetImportProjectAsync(project.Id);
            }
            catch (Exception ex)
            {
                // Any exception, including one from a malformed XML file, comes back as the
                // result's exception text instead of being thrown.
                return new LanlafenServiceResult<TWIProject>(null, ex.ToString());
            }
        }
    }
}
