/*
 * Handles import projects packaged as zip archives that hold a project.json description.
 * LoadImportProjectAsync unpacks an archive into a randomly named temp folder and deserializes the
 * project. It then gives the project a name no stored project uses, assigns fresh Id and
 * ProjectOrder values, and writes the project with its fields, scripts and parameters into the
 * system tables over one connection. It can also run table-creating pre-transfer scripts on a
 * workspace database. ExtractSampleFileFromProject unpacks the same kind of archive to find a
 * bundled sample file, and ExportProjectToWindowsXmlFile writes a stored project to XML and zips
 * it; every method reports failure through the result's exception text instead of throwing.
 */
using BaseServices.Repository.Contract;
using System;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using MinoTo;
using TadbirCodePageServices;
using HtmlDocumentNameSpace;
using System.IO;
using Newtonsoft.Json;
using System.IO.Compression;
using BaseServices.LanlafenImport.Models;
using System.Xml.Serialization;

namespace BaseServices
{
    public partial class WSDataAccessLayer : SysDataAccessLayer, IWSDataAccessLayer
    {
        #region Tadbir Import

        /// <summary>
        /// On success this returns the saved project with an empty exception string; on failure it
        /// returns a null result with the error text. workspaceId is only read when tryCreateTable
        /// is true, and only if at least one pre-transfer script matches the CREATE/TABLE test
        /// further down.
        /// </summary>
        public async Task<TadbirServiceResult<TWIProject>> LoadImportProjectAsync(string inputFile, int workspaceId, bool tryCreateTable)
        {
            try
            {
                string temp = Path.GetTempPath();
                // The folder name is a random non-negative integer from a generator seeded with
                // the current millisecond value, 0 to 999, under the system temp path.
                string dir = Path.Combine(temp, new Random(DateTime.Now.Millisecond).Next().ToString());
                if (Directory.Exists(dir))
                {
                    try
                    {
                        // A leftover folder with the same name is cleared first so extraction
                        // starts from an empty folder.
                        Directory.Delete(dir, true);
                    }
                    catch
                    {
                        // If the leftover folder cannot be removed, another random name is drawn.
                        // If that one also exists and its deletion throws, the exception reaches
                        // the outer catch and the call returns the exception text.
                        temp = Path.GetTempPath();
                        dir = Path.Combine(temp, new Random(DateTime.Now.Millisecond).Next().ToString());
                        if (Directory.Exists(dir))
                        {
                            Directory.Delete(dir, true);
                        }
                    }
                }
                Directory.CreateDirectory(dir);
                // The overwrite flag set to true lets archive entries replace any files already
                // present in the folder instead of throwing.
                ZipFile.ExtractToDirectory(inputFile, dir, true);
                // project.json must sit at the root of the archive. Without it the extracted
                // folder is removed and a null result carries the error message, so nothing is
                // written to the database.
                if (!File.Exists(Path.Combine(dir, "project.json")))
                {
                    Directory.Delete(dir, true);
                    return new TadbirServiceResult<TWIProject>(null, "فایل ورودی فاقد اطلاعات پروژهٔ انتقال اطلاعات تدبیر است.");
                }

                // The whole project, including its Fields, Scripts and Parameters collections,
                // comes from this one JSON file. The temp folder is not needed afterwards, so it
                // is removed before any database work starts.
                TWIProject project = JsonConvert.DeserializeObject<TWIProject>(File.ReadAllText(Path.Combine(dir, "project.json")));
                Directory.Delete(dir, true);

                #region Remove duplicate
                // Finds a free name by trying the base name, then "Name 2", "Name 3" and so on.
                // Example: if "Sales" and "Sales 2" are stored, the loop checks "Sales 2" (taken),
                // then "Sales 3" (free), sets baseName to "Sales 3" and stops because res1.Result
                // is now null. A lookup error at any step aborts the import with that error text.
                string baseName = project.Name;
                int i = 2;
                var res1 = await GetImportProjectByNameAsync(baseName);
                if (!string.IsNullOrEmpty(res1.ExceptionString))
                {
                    return new TadbirServiceResult<TWIProject>(null, res1.ExceptionString);
                }
                while (res1.Result != null)
                {
                    res1 = await GetImportProjectByNameAsync(string.Format("{0} {1}", baseName, i));
                    if (!string.IsNullOrEmpty(res1.ExceptionString))
                    {
                        return new TadbirServiceResult<TWIProject>(null, res1.ExceptionString);
                    }
                    if (res1.Result == null)
                    {
                        // baseName is reassigned only once a free name is found, so the number is
                        // always appended to the original name and suffixes never pile up, as in
                        // "Sales 2 3".
                        baseName = string.Format("{0} {1}", baseName, i);
                    }
                    i++;
                }
                project.Name = baseName;
                #endregion Remove duplicate

                using (SqlConnection connection = this.SysConnection)
                {
                    await connection.OpenAsync();
                    // The new Id is one above the current maximum, or 1 when the table is empty;
                    // for example, stored Ids 3 and 7 give 8. ProjectOrder is derived the same
                    // way, so the imported project gets the highest order value.
                    project.Id = await connection.QuerySingleAsync<int>("SELECT 1 + COALESCE(MAX(Id), 0) FROM  __TWIProject__");
                    project.ProjectOrder = await connection.QuerySingleAsync<int>("SELECT 1 + COALESCE(MAX(ProjectOrder), 0) FROM  __TWIProject__");
                    // Numeric and enum values go into the SQL text directly, with enums as their
                    // integer values and booleans as 1 or 0. The text columns go through Dapper
                    // parameters instead.
                    var sql = "INSERT INTO __TWIProject__ ( [Id], [Name], [ProjectOrder], [Description], [SourceType], [CodePage], [TextType], [Separator], [FixedPattern],  [Payroll], [EnableLogs], [ShowPreview], [SheetOrder], [IgnoreTopRows], [DataRowsCount], [TempTableName]) VALUES (" + Environment.NewLine +
                    $"{project.Id},  -- Id{Environment.NewLine}" +
                    "@Name,  -- Name" + Environment.NewLine +
                    $"{project.ProjectOrder},  -- ProjectOrder{Environment.NewLine}" +
                    "@Description,  -- Description" + Environment.NewLine +
                    $"{(int)project.SourceType},  -- SourceType{Environment.NewLine}" +
                    "@CodePage,  -- CodePage" + Environment.NewLine +
                    $"{(int)project.TextType},  -- TextType{Environment.NewLine}" +
                    "@Separator,  -- Separator" + Environment.NewLine +
                    "@FixedPattern,  -- FixedPattern" + Environment.NewLine +
                    $"{(project.Payroll ? 1 : 0)},  -- Payroll{Environment.NewLine}" +
                    $"{(project.EnableLogs ? 1 : 0)},  -- EnableLogs{Environment.NewLine}" +
                    $"{(project.ShowPreview ? 1 : 0)},  -- ShowPreview{Environment.NewLine}" +
                    $"{project.SheetOrder},  -- SheetOrder{Environment.NewLine}" +
                    $"{project.IgnoreTopRows},  -- IgnoreTopRows{Environment.NewLine}" +
                    $"{project.DataRowsCount},  -- DataRowsCount{Environment.NewLine}" +
                    "@TempTableName -- TempTableName" + Environment.NewLine +
                    ")";
                // ToSqlText turns null text into an empty string, so these columns receive ''
                // rather than NULL.
                await connection.ExecuteAsync(sql, new
                {
                    Name = ToSqlText(project.Name),
                    Description = ToSqlText(project.Description),
                    CodePage = ToSqlText(project.CodePage),
                    Separator = ToSqlText(project.Separator),
                    FixedPattern = ToSqlText(project.FixedPattern),
                    TempTableName = ToSqlText(project.TempTableName)
                });

                foreach (var field in project.Fields)
                {
                    // Each field row is pointed at the newly assigned project Id, while the
                    // field's own Id is kept as it came from the file. Scripts and parameters
                    // below follow the same rule.
                    field.ProjectId = project.Id;
                    sql = "INSERT INTO __TWIField__ ( " +
                    "[ProjectId], [Id], [Name], [DataType], [DataSize], [ConvertPersianNumbers], [SourceValue], [DefValue], [ExcelColumn], [IncStart], [IsMiladi], [DateFormat], [ConvertCodePage], [Description]) VALUES (" + Environment.NewLine +
                    $"{field.ProjectId},  -- ProjectId{Environment.NewLine}" +
                    $"{field.Id},  -- Id{Environment.NewLine}" +
                    "@Name,  -- Name" + Environment.NewLine +
                    "@DataType,  -- DataType" + Environment.NewLine +
                    $"{field.DataSize},  -- DataSize{Environment.NewLine}" +
                    $"{(field.ConvertPersianNumbers ? 1 : 0)},  -- ConvertPersianNumbers{Environment.NewLine}" +
                    $"{(int)field.SourceValue},  -- SourceValue{Environment.NewLine}" +
                    "@DefValue,  -- DefValue" + Environment.NewLine +
                    "@ExcelColumn,  -- ExcelColumn" + Environment.NewLine +
                    $"{field.IncStart},  -- IncStart{Environment.NewLine}" +
                    $"{(field.IsMiladi ? 1 : 0)},  -- IsMiladi{Environment.NewLine}" +
                    "@DateFormat,  -- DateFormat" + Environment.NewLine +
                    $"{(field.ConvertCodePage ? 1 : 0)},  -- ConvertCodePage{Environment.NewLine}" +
                    "@Description -- Description" + Environment.NewLine +
                    " )";
                    await connection.ExecuteAsync(sql, new
                    {
                        Name = ToSqlText(field.Name),
                        DataType = ToSqlText(field.DataType),
                        DefValue = ToSqlText(field.DefValue),
                        ExcelColumn = ToSqlText(field.ExcelColumn),
                        DateFormat = ToSqlText(field.DateFormat),
                        Description = ToSqlText(field.Description)
                    });
                }

                foreach (var sqlScript in project.Scripts)
                {
                    sqlScript.ProjectId = project.Id;
                    sql = "INSERT INTO __TWISQLScript__ ( " +
                    "[ProjectId], [Id], [ScriptType], [SpecialType], [ScriptOrder], [SQL], [Description], [Ignorable]) VALUES (" + Environment.NewLine +
                    $"{project.Id},  -- ProjectId{Environment.NewLine}" +
                    $"{sqlScript.Id},  -- Id{Environment.NewLine}" +
                    $"{(int)sqlScript.ScriptType},  -- ScriptType{Environment.NewLine}" +
                    $"{(int)sqlScript.SpecialType},  -- SpecialType{Environment.NewLine}" +
                    $"{sqlScript.ScriptOrder},  -- ScriptOrder{Environment.NewLine}" +
                    "@Sql,  -- SQL" + Environment.NewLine + // instead of sqlScript.SQL
                    "@Description, -- Description" + Environment.NewLine +
                    $"{(sqlScript.Ignorable ? 1 : 0)}  -- Ignorable{Environment.NewLine}" +
                    " )";
                    // Unlike the other text columns, the script body is passed without going
                    // through ToSqlText.
                    await connection.ExecuteAsync(sql, new { Sql = sqlScript.SQL, Description = ToSqlText(sqlScript.Description) });
                }

                foreach (var parameter in project.Parameters)
                {
                    parameter.ProjectId = project.Id;
                    sql = "INSERT INTO  __TWIParameter__ ( " +
                    "[ProjectId], [Id], [Name], [FriendlyName], [ParameterType], [UserChangable], [Value]) VALUES (" + Environment.NewLine +
                    $"{parameter.ProjectId},  -- ProjectId{Environment.NewLine}" +
                    $"{parameter.Id},  -- Id{Environment.NewLine}" +
                    "@Name, -- Name" + Environment.NewLine +
                    "@FriendlyName, -- FriendlyName" + Environment.NewLine +
                    $"{(int)parameter.ParameterType},  -- ParameterType{Environment.NewLine}" +
                    $"{(parameter.UserChangable ? 1 : 0)},  -- UserChangable{Environment.NewLine}" +
                    "@Value -- Value" + Environment.NewLine +
                    " )";
                    await connection.ExecuteAsync(sql, new
                    {
                        Name = ToSqlText(parameter.Name),
                        FriendlyName = ToSqlText(parameter.FriendlyName),
                        Value = ToSqlText(parameter.Value)
                    });
                }

                // When requested, each pre-transfer script whose uppercased text contains both
                // CREATE and TABLE anywhere is run against the target workspace database. Any
                // error from such a script is swallowed, and the workspace is looked up and a new
                // connection opened for every matching script.
                if (tryCreateTable)
                {
                    foreach (var preScript in project.Scripts.Where(s => s.ScriptType == TWIScriptType.PreTransfer))
                    {
                        if (preScript.SQL.ToUpper().Contains("CREATE") && preScript.SQL.ToUpper().Contains("TABLE"))
                        {
                            WorkSpace workSpace = await GetWorkspaceAsync(workspaceId, project.Payroll);
                            using (SqlConnection wsConnection = GetConnection(workSpace, false))
                            {
                                await wsConnection.OpenAsync();
                                try
                                {
                                    await wsConnection.ExecuteAsync(preScript.SQL);
                                }
                                catch { }
                            }
                        }
                    }
                }
                }

                // On success the result holds the stored project, which now carries its new Id,
                // unique Name and ProjectOrder.
                return new TadbirServiceResult<TWIProject>(project, "");
            }
            catch (Exception ex)
            {
                // Any other failure, such as an unreadable archive, malformed JSON or a database
                // error, comes back as the full exception text with a null result.
                return new TadbirServiceResult<TWIProject>(null, ex.ToString());
            }
        }

        /// <summary>
        /// Converts a value to parameter text: null becomes an empty string, and anything else
        /// becomes its ToString() result.
        /// </summary>
        private static string ToSqlText(object value)
        {
            return value == null ? "" : value.ToString();
        }

        /// <summary>
        /// Unpacks a project archive and returns the path of the first file matching SampleFile.*
        /// inside it. The extracted folder is left in place when a sample is found, because the
        /// returned path points into it. If there is no sample, the result is null with an empty
        /// exception string, which tells that case apart from an error.
        /// </summary>
        public TadbirServiceResult<string> ExtractSampleFileFromProject(string projectFile)
        {
            try
            {
                string dir = Path.Combine(Path.GetTempPath(), new Random(DateTime.Now.Millisecond).Next().ToString());
                if (Directory.Exists(dir))
                {
                    try
                    {
                        Directory.Delete(dir, true);
                    }
                    catch
                    {
                        dir = Path.Combine(Path.GetTempPath(), new Random(DateTime.Now.Millisecond).Next().ToString());
                        if (Directory.Exists(dir))
                        {
                            Directory.Delete(dir, true);
                        }
                    }
                }
                Directory.CreateDirectory(dir);
                ZipFile.ExtractToDirectory(projectFile, dir, true);
                if (!File.Exists(Path.Combine(dir, "project.json")))
                {
                    Directory.Delete(dir, true);
                    return new TadbirServiceResult<string>(null, "فایل ورودی فاقد اطلاعات پروژهٔ انتقال اطلاعات تدبیر است.");
                }

                // Only the top level of the extracted folder is searched. When several files
                // match, the first one in the array returned by Directory.GetFiles is taken.
                var files = Directory.GetFiles(dir, "SampleFile.*");
                if (files.Length > 0)
                {
                    return new TadbirServiceResult<string>(files[0], "");
                }
                else
                {
                    // When the archive is valid but has no sample, the extracted folder is not
                    // needed and is removed.
                    Directory.Delete(dir, true);
                    return new TadbirServiceResult<string>(null, "");
                }
            }
            catch (Exception ex)
            {
                return new TadbirServiceResult<string>(null, ex.ToString());
            }
        }

        /// <summary>
        /// Builds a zip in the temp folder that holds project-{Id}.xml for the stored project, and
        /// returns the zip's path. The zip is named by project Id, so exporting the same project
        /// again replaces the earlier zip.
        /// </summary>
        public async Task<TadbirServiceResult<string>> ExportProjectToWindowsXmlFile(int projectId)
        {
            try
            {
                var projectResult = await GetImportProjectAsync(projectId);
                if (!string.IsNullOrEmpty(projectResult.ExceptionString))
                {
                    return new TadbirServiceResult<string>(null, projectResult.ExceptionString);
                }

                var project = projectResult.Result;
                // The staging folder is named after the project Id. If an old folder with that
                // name cannot be deleted, a random name is used instead.
                string dir = Path.Combine(Path.GetTempPath(), $"{project.Id}");
                if (Directory.Exists(dir))
                {
                    try
                    {
                        Directory.Delete(dir, true);
                    }
                    catch
                    {
                        dir = Path.Combine(Path.GetTempPath(), new Random(DateTime.Now.Millisecond).Next().ToString());
                        if (Directory.Exists(dir))
                        {
                            Directory.Delete(dir, true);
                        }
                    }
                }
                Directory.CreateDirectory(dir);
                // ExportImportProjectToXmlFile writes the XML into the staging folder, and the
                // whole folder is then zipped.
                ExportImportProjectToXmlFile(project, Path.Combine(dir, $"project-{project.Id}.xml"));
                string zipFile = Path.Combine(Path.GetTempPath(), $"zipped-project-{project.Id}.zip");
                // A zip left from an earlier export of this project is removed first, because
                // ZipFile.CreateFromDirectory throws when the target file already exists.
                if (File.Exists(zipFile))
                {
                    File.Delete(zipFile);
                }
                ZipFile.CreateFromDirectory(dir, zipFile);
                try
                {
                    // Removing the staging folder is best effort: a failure here does not fail the
                    // export, and the zip path is still returned.
                    Directory.Delete(dir, true);
                }
                catch { }
                return new TadbirServiceResult<string>(zipFile, "");
            }
            catch (Exception ex)
            {
                return new TadbirServiceResult<string>(null, ex.ToString());
            }
        }


        #endregion
    }
}
