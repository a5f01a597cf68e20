/*
 * Reads, checks, updates and deletes import projects stored in the system database, together with
 * each project's fields, SQL scripts and parameters, and reads table and column lists from a
 * workspace database. Each public method catches exceptions and reports its outcome in a
 * LanlafenServiceResult whose ExceptionString is empty on success, so callers chain calls by
 * testing that string and returning early. GetImportProjectAsync builds a full project by loading
 * the project row and then its fields, scripts and parameters in turn. UpdateImportProjectAsync
 * first validates the name and temp table and reads the stored project. It then writes the project
 * row, updates each submitted child item, and deletes stored scripts and parameters that are
 * absent from the submitted model.
 */
using BaseServices.LanlafenImport.Models;
using Dapper;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using MinoTo;

namespace BaseServices
{
    public partial class WSDataAccessLayer
    {
        /// <summary>
        ///     دریافت یک پروژه ورود اطلاعات
        /// </summary>
        public async Task<LanlafenServiceResult<TWIProject>> GetImportProjectAsync(int id)
        {
            try
            {
                // Each method opens its connection inside a using block, so the connection is
                // disposed on every exit path, including early returns and exceptions caught
                // below.
                using (SqlConnection connection = SysConnection)
                {
                    await connection.OpenAsync();

                    // Dapper's QuerySingleOrDefaultAsync returns null when no row matches and
                    // throws when more than one row matches; the catch below turns that exception
                    // into an error result.
                    TWIProject project = await connection.QuerySingleOrDefaultAsync<TWIProject>($@"SELECT * FROM __TWIProject__ WHERE Id = {id}");

                    // A missing project is reported as the error string "Not Found" with a null
                    // result. GetImportProjectByNameAsync differs: it returns a null result with
                    // an empty error string.
                    if (project == null)
                    {
                        return new LanlafenServiceResult<TWIProject>(null, "Not Found");
                    }

                    // The child collections are loaded by three helper calls in sequence. The
                    // first helper that reports an error aborts the load and passes its message
                    // on, so a partly filled project is never returned.
                    LanlafenServiceResult<TWIField[]> fieldsRes = await GetProjectTWIFieldsAsync(id);
                    if (!string.IsNullOrEmpty(fieldsRes.ExceptionString))
                    {
                        return new LanlafenServiceResult<TWIProject>(null, fieldsRes.ExceptionString);
                    }
                    project.Fields = fieldsRes.Result;

                    LanlafenServiceResult<TWISQLScript[]> scriptsRes = await GetProjectTWIScriptsAsync(project.Id);
                    if (!string.IsNullOrEmpty(scriptsRes.ExceptionString))
                    {
                        return new LanlafenServiceResult<TWIProject>(null, scriptsRes.ExceptionString);
                    }
                    project.Scripts = scriptsRes.Result;

                    LanlafenServiceResult<TWIParameter[]> paramRes = await GetProjectTWIParametersAsync(project.Id);
                    if (!string.IsNullOrEmpty(paramRes.ExceptionString))
                    {
                        return new LanlafenServiceResult<TWIProject>(null, paramRes.ExceptionString);
                    }
                    project.Parameters = paramRes.Result;

                    return new LanlafenServiceResult<TWIProject>(project, "");
                }
            }
            catch (Exception ex)
            {
                return new LanlafenServiceResult<TWIProject>(null, ex.ToString());
            }
        }





        /// <summary>
        ///     دریافت تمام پروژه های ورود اطلاعات
        /// </summary>
        public async Task<LanlafenServiceResult<TWIProject[]>> GetImportProjectsAsync()
        {
            try
            {
                using (SqlConnection connection = SysConnection)
                {
                    await connection.OpenAsync();

                    // Only project rows are read here; Fields, Scripts and Parameters are not
                    // loaded. Sorting uses ProjectOrder with Id as the tie-break: rows (order 2,
                    // Id 5), (1, 9) and (1, 3) come back as Id 3, 9, 5.
                    IEnumerable<TWIProject> projects = await connection.QueryAsync<TWIProject>($@"SELECT * FROM __TWIProject__ ORDER BY ProjectOrder, Id");

                    // On success the result is an array that may be empty, never null; null
                    // appears only with an error string from the catch.
                    return new LanlafenServiceResult<TWIProject[]>(new List<TWIProject>(projects).ToArray(), "");
                }
            }
            catch (Exception ex)
            {
                return new LanlafenServiceResult<TWIProject[]>(null, ex.ToString());
            }
        }

        /// <summary>
        ///     دریافت یک پروژه ورود اطلاعات با استفاده از نام پروژه
        /// </summary>
        public async Task<LanlafenServiceResult<TWIProject>> GetImportProjectByNameAsync(string name)
        {
            try
            {
                using (SqlConnection connection = SysConnection)
                {
                    await connection.OpenAsync();

                    // A null name is bound as an empty string. When no project matches, Result is
                    // null and ExceptionString is empty, so callers must test Result to detect
                    // absence. UpdateImportProjectAsync relies on this for its duplicate-name
                    // check.
                    TWIProject project = await connection.QuerySingleOrDefaultAsync<TWIProject>("SELECT * FROM __TWIProject__ WHERE Name = @Name", new { Name = name ?? "" });

                    return new LanlafenServiceResult<TWIProject>(project, "");
                }
            }
            catch (Exception ex)
            {
                return new LanlafenServiceResult<TWIProject>(null, ex.ToString());
            }
        }




        /// <summary>
        ///     به روز رسانی یک پروژه ورود اطلاعات
        /// </summary>
        public async Task<LanlafenServiceResult<bool>> UpdateImportProjectAsync(TWIProject project, int workspaceId)
        {
            try
            {
                // بررسی اینکه نام وارد شده خالی نباشد
                project.Name = project.Name.Trim();
                // Trimming first makes a whitespace-only name such as "  " count as empty. The
                // trimmed name is written back into the model, so it is also the value that is
                // compared and saved. A null Name makes Trim throw, and the catch turns that into
                // a false result.
                if (string.IsNullOrEmpty(project.Name))
                {
                    return new LanlafenServiceResult<bool>(false, "نام پروژه خالی است.");
                }

                // بررسی اینکه نام پروژه تکراری نباشد
                TWIProject projectWithSameName = (await GetImportProjectByNameAsync(project.Name)).Result;
                // A match that has the same Id is the project itself, so a project may keep its
                // own name. Only a different project already holding the trimmed name is rejected.
                if (projectWithSameName != null && projectWithSameName.Id != project.Id)
                {
                    return new LanlafenServiceResult<bool>(false, "نام پروژه تکراری است.");
                }

                if (string.IsNullOrEmpty(project.TempTableName))
                {
                    return new LanlafenServiceResult<bool>(false, "جدول میانی مشخص نشده است.");
                }
                // بررسی اینکه نام جدول میانی مشخص شده وجود داشته باشد
                LanlafenServiceResult<string[]> tablesRes = await GetWorkspaceTablesAsync(workspaceId, project.Payroll, false, project.TempTableName);
                // Passing TempTableName makes GetWorkspaceTablesAsync filter by that exact name
                // instead of the UD prefix. An empty array therefore means the table is not
                // present in the workspace database selected by workspaceId and project.Payroll.
                if (!string.IsNullOrEmpty(tablesRes.ExceptionString))
                {
                    return new LanlafenServiceResult<bool>(false, tablesRes.ExceptionString);
                }
                if (tablesRes.Result.Length == 0)
                {
                    return new LanlafenServiceResult<bool>(false, "جدول میانی مورد نظر در دیتابیس شرکت وجود ندارد.");
                }

                // شماره های ستون جدید را از ستون های قدیمی بدست می آوریم
                LanlafenServiceResult<TWIProject> unmodifiedProjectRes = await GetImportProjectAsync(project.Id);
                // The stored copy is read before anything is written, so its TempTableName still
                // holds the old value for the comparison below.
                if (!string.IsNullOrEmpty(unmodifiedProjectRes.ExceptionString))
                {
                    return new LanlafenServiceResult<bool>(false, unmodifiedProjectRes.ExceptionString);
                }
                if (unmodifiedProjectRes == null)
                {
                    return new LanlafenServiceResult<bool>(false, "پروژهٔ مد نظر وجود ندارد.");
                }

                using (SqlConnection connection = SysConnection)
                {
                    await connection.OpenAsync();

                    // Fields are rebuilt only when the temp table changes; when it stays the same,
                    // the submitted fields are updated in place further down. Only the error
                    // string of BuildTWFieldsAsync's result is inspected here.
                    if (unmodifiedProjectRes.Result.TempTableName != project.TempTableName)
                    {
                        // ارتباط ستون های جدید با ستون های جدول میانی
                        LanlafenServiceResult<TWIField[]> buildFieldRes = await BuildTWFieldsAsync(project, workspaceId);
                        if (!string.IsNullOrEmpty(buildFieldRes.ExceptionString))
                        {
                            return new LanlafenServiceResult<bool>(false, buildFieldRes.ExceptionString);
                        }
                    };

                    // Numbers, enums and booleans are formatted directly into the statement: enums
                    // as their integer value and booleans as 1 or 0. Text columns are bound as
                    // Dapper parameters, with null Description and FixedPattern replaced by empty
                    // strings. CodePage and Separator are turned into strings by interpolation
                    // before binding.
                    await connection.ExecuteAsync("UPDATE __TWIProject__ SET " + Environment.NewLine
                                  + "[Name] = @Name, " + Environment.NewLine
                                  + $"[ProjectOrder] = {project.ProjectOrder}, {Environment.NewLine}"
                                  + "[Description] = @Description, " + Environment.NewLine
                                  + $"[SourceType] = {(int)project.SourceType}, {Environment.NewLine}"
                                  + "[CodePage] = @CodePage, " + Environment.NewLine
                                  + $"[TextType] = {(int)project.TextType}, {Environment.NewLine}"
                                  + "[Separator] = @Separator, " + Environment.NewLine
                                  + "[FixedPattern] = @FixedPattern, " + Environment.NewLine
                                  + $"[Payroll] = {(project.Payroll ? 1 : 0)}, {Environment.NewLine}"
                                  + $"[EnableLogs] = {(project.EnableLogs ? 1 : 0)}, {Environment.NewLine}"
                                  + $"[ShowPreview] = {(project.ShowPreview ? 1 : 0)}, {Environment.NewLine}"
                                  + $"[SheetOrder] = {project.SheetOrder}, {Environment.NewLine}"
                                  + $"[IgnoreTopRows] = {project.IgnoreTopRows}, {Environment.NewLine}"
                                  + $"[DataRowsCount] = {project.DataRowsCount}, {Environment.NewLine}"
                                  + "[TempTableName] = @TempTableName" + Environment.NewLine
                                  + $" WHERE [Id] = {project.Id}",
                                  new
                                  {
                                      Name = project.Name,
                                      Description = project.Description ?? "",
                                      CodePage = $"{project.CodePage}",
                                      Separator = $"{project.Separator}",
                                      FixedPattern = project.FixedPattern ?? "",
                                      TempTableName = project.TempTableName
                                  });

                    // ویرایش فیلد ها          
                    if (project.Fields != null)
                    {
                        // Each submitted field is matched by ProjectId and Id and only updated,
                        // never inserted or deleted. The loop stops at the first failure, by which
                        // time the project row and any earlier fields are already written.
                        foreach (TWIField field in project.Fields)
                        {
                            // ویرایش فیلد ورود اطلاعات
                            LanlafenServiceResult<bool> updateFieldRes = await UpdateTWIFieldAsync(field);
                            if (!string.IsNullOrEmpty(updateFieldRes.ExceptionString))
                            {
                                return new LanlafenServiceResult<bool>(false, updateFieldRes.ExceptionString);
                            }

                        }
                    };

                    // ویرایش اسکریپت ها                        
                    if (project.Scripts != null)
                    {
                        // ویرایش اسکریپت هایی که در مدل ارسال شده
                        foreach (TWISQLScript script in project.Scripts)
                        {
                            // Scripts are only updated here, so a script whose Id has no stored
                            // row changes nothing. New scripts are added through
                            // InsertTWISQLScriptAsync.
                            LanlafenServiceResult<bool> updateScriptRes = await UpdateTWISQLScriptAsync(script);
                            if (!string.IsNullOrEmpty(updateScriptRes.ExceptionString))
                            {
                                return new LanlafenServiceResult<bool>(false, updateScriptRes.ExceptionString);
                            }
                        }

                        // حذف اسکریپتی که وجود ندارد
                        LanlafenServiceResult<TWISQLScript[]> scriptsRes = await GetProjectTWIScriptsAsync(project.Id);
                        if (!string.IsNullOrEmpty(scriptsRes.ExceptionString))
                        {
                            return new LanlafenServiceResult<bool>(false, scriptsRes.ExceptionString);
                        }
                        // The stored list is read again after the updates. An empty Scripts array
                        // deletes every stored script, while a null Scripts leaves them all
                        // untouched because this whole block is skipped.
                        foreach (TWISQLScript oldScript in scriptsRes.Result)
                        {
                            // Matching is by Id alone. For example, with stored Ids 1, 2 and 3 and
                            // submitted Ids 1 and 3, only script 2 is deleted.
                            if (!project.Scripts.Any(s => s.Id == oldScript.Id))
                            {
                                LanlafenServiceResult<bool> deleteScriptRes = await DeleteTWISQLScriptAsync(oldScript.ProjectId, oldScript.Id);
                                if (!string.IsNullOrEmpty(deleteScriptRes.ExceptionString))
                                {
                                    return new LanlafenServiceResult<bool>(false, deleteScriptRes.ExceptionString);
                                }
                            }
                        }
                    }

                    // ویرایش پارامتر ها
                    if (project.Parameters != null)
                    {
                        //  ویرایش پارامترهایی که از کاربر گرفته شده
                        foreach (TWIParameter param in project.Parameters)
                        {
                            // Parameters follow the same pattern as scripts: each submitted
                            // parameter is updated by ProjectId and Id, and the first failure
                            // returns its message.
                            LanlafenServiceResult<bool> updateParamRes = await UpdateTWIParameterAsync(param);
                            if (!string.IsNullOrEmpty(updateParamRes.ExceptionString))
                            {
                                return new LanlafenServiceResult<bool>(false, updateParamRes.ExceptionString);
                            }
                        }

                        // حذف پارامترهایی که در دیتابیس وجود دارد و از سمت کاربر پاک شده
                        LanlafenServiceResult<TWIParameter[]> paramRes = await GetProjectTWIParametersAsync(project.Id);
                        if (!string.IsNullOrEmpty(paramRes.ExceptionString))
                        {
                            return new LanlafenServiceResult<bool>(false, paramRes.ExceptionString);
                        }

                        foreach (TWIParameter oldParam in paramRes.Result)
                        {
                            // Parameters are matched by Id: with stored Ids 4 and 7 and submitted
                            // Id 7 only, parameter 4 is deleted. A null Parameters skips both
                            // updating and deleting.
                            if (!project.Parameters.Any(p => p.Id == oldParam.Id))
                            {
                                LanlafenServiceResult<bool> deleteParamRes = await DeleteTWIParametersAsync(oldParam.ProjectId, oldParam.Id);
                                if (!string.IsNullOrEmpty(deleteParamRes.ExceptionString))
                                {
                                    return new LanlafenServiceResult<bool>(false, deleteParamRes.ExceptionString);
                                }
                            }
                        }
                    }

                    // True is returned only after the project row and every child update and
                    // delete have reported no error.
                    return new LanlafenServiceResult<bool>(true, "");
                }
            }
            catch (Exception ex)
            {
                // Any exception, such as a null project argument, becomes a false result carrying
                // the exception text.
                return new LanlafenServiceResult<bool>(false, ex.ToString());
            }
        }




        /// <summary>
        ///     حذف یک پروژه ورود اطلاعات
        /// </summary>
        public async Task<LanlafenServiceResult<bool>> DeleteImportProjectAsync(int id)
        {
            try
            {
                using (SqlConnection connection = SysConnection)
                {
                    await connection.OpenAsync();

                    // Only the project row is deleted here; the database deletes its fields,
                    // scripts and parameters with it.
                    await connection.ExecuteAsync($@"DELETE FROM __TWIProject__ WHERE Id = {id}");
                    // Success is reported even when no row has this Id, because the affected row
                    // count is ignored.
                    return new LanlafenServiceResult<bool>(true, "");
                }
            }
            catch (Exception ex)
            {
                return new LanlafenServiceResult<bool>(false, ex.ToString());
            }
        }




        /// <summary>
        ///     دریافت جدول های یک شرکت
        /// </summary>
        public async Task<LanlafenServiceResult<string[]>> GetWorkspaceTablesAsync(int workspaceId, bool payroll, bool onlyUDTables = true, string tableName = "")
        {
            try
            {
                // The workspace is resolved from both the id and the payroll flag, and both values
                // are echoed in the error message when no workspace is found.
                WorkSpace ws = await GetWorkspaceAsync(workspaceId, payroll);
                if (ws == null)
                {
                    return new LanlafenServiceResult<string[]>(null, $"ws is null, workspaceId = {workspaceId}, payroll = {payroll}");
                }
                using (SqlConnection connection = GetConnection(ws, false))
                {
                    await connection.OpenAsync();
                    // The filters are chosen in order of precedence. A non-empty tableName gives
                    // an exact match and overrides onlyUDTables. Otherwise onlyUDTables true keeps
                    // names starting with UD, and false keeps every table of type 'U'. For
                    // example, the call (5, false) with defaults uses the LIKE filter.
                    string condition = !string.IsNullOrEmpty(tableName) ? " AND o.name = @TableName "
                                       : onlyUDTables ? " AND o.name LIKE 'UD%' " : "";

                    // The TableName parameter is always bound, even when the chosen condition does
                    // not use it; null becomes an empty string.
                    IEnumerable<string> tables = await connection.QueryAsync<string>("SELECT o.name AS TableName FROM sysobjects o WHERE o.type = 'U' " + condition + " ORDER BY o.name", new { TableName = tableName ?? "" });

                    return new LanlafenServiceResult<string[]>(tables.ToArray(), "");
                }
            }
            catch (Exception ex)
            {
                return new LanlafenServiceResult<string[]>(null, ex.ToString());
            }
        }

        /// <summary>
        ///     دریافت ستون های یک جدول
        /// </summary>
        public async Task<LanlafenServiceResult<TWIField[]>> ExtractTableFields(int workspaceId, bool payroll, string tableName)
        {
            try
            {
                WorkSpace ws = await GetWorkspaceAsync(workspaceId, payroll);
                using (SqlConnection connection = GetConnection(ws, false))
                {
                    await connection.OpenAsync();

                    // Each column of the named table becomes a TWIField. Id comes from the column
                    // order, Name from the column name, DataType from the type name and DataSize
                    // from the stored length. The remaining properties get fixed starting values:
                    // ProjectId 0, IncStart 1, DateFormat yyyy-MM-dd, and empty or zero elsewhere.
                    // Because of the LEFT JOIN, a column with no matching systypes row gets a null
                    // DataType.
                    IEnumerable<TWIField> fields = await connection.QueryAsync<TWIField>(@"SELECT 0 as ProjectId, c.colorder as Id, c.name as Name, t.name as DataType, 
                                                                                        c.length as DataSize, 0 as ConvertPersianNumbers, 0 as SourceValue, '' as DefValue, 
                                                                                        '' as ExcelColumn, 1 as IncStart, 0 as IsMiladi, 'yyyy-MM-dd' as DateFormat, 
                                                                                        0 as ConvertCodePage, '' as Description FROM syscolumns c 
                                                                                        INNER JOIN sysobjects o on o.id= c.id 
                                                                                        LEFT JOIN systypes t on t.xusertype=c.xtype where o.name = @TableName ORDER BY c.colorder", new { TableName = tableName ?? "" });

                    return new LanlafenServiceResult<TWIField[]>(fields.ToArray(), "");
                }
            }
            catch (Exception ex)
            {
                return new LanlafenServiceResult<TWIField[]>(null, ex.ToString());
            }
        }



        /// <summary>
        ///     بروز رسانی ستون ورود اطلاعات
        /// </summary>
        public async Task<LanlafenServiceResult<bool>> UpdateTWIFieldAsync(TWIField field)
        {
            try
            {
                using (SqlConnection connection = SysConnection)
                {
                    await connection.OpenAsync();
                    // Only the import settings of a field are rewritten; Name, DataType and
                    // DataSize keep their stored values. The row is found by ProjectId together
                    // with Id, and null text values are stored as empty strings.
                    await connection.ExecuteAsync("UPDATE __TWIField__ SET  " + Environment.NewLine
                                  + $"[ConvertPersianNumbers] = {(field.ConvertPersianNumbers ? 1 : 0)}, {Environment.NewLine}"
                                  + $"[SourceValue] = {(int)field.SourceValue}, {Environment.NewLine}"
                                  + "[DefValue] = @DefValue, " + Environment.NewLine
                                  + "[ExcelColumn] = @ExcelColumn, " + Environment.NewLine
                                  + $"[IncStart] = {field.IncStart}, {Environment.NewLine}"
                                  + $"[IsMiladi] = {(field.IsMiladi ? 1 : 0)}, {Environment.NewLine}"
                                  + "[DateFormat] = @DateFormat, " + Environment.NewLine
                                  + $"[ConvertCodePage] = {(field.ConvertCodePage ? 1 : 0)}, {Environment.NewLine}"
                                  + "[Description] = @Description" + Environment.NewLine
                                  + " WHERE " + Environment.NewLine
                                  + $"[ProjectId] = {field.ProjectId} {Environment.NewLine}"
                                  + $" AND [Id] = {field.Id}",
                                  new
                                  {
                                      DefValue = field.DefValue ?? "",
                                      ExcelColumn = field.ExcelColumn ?? "",
                                      DateFormat = field.DateFormat ?? "",
                                      Description = field.Description ?? ""
                                  });

                    return new LanlafenServiceResult<bool>(true, "");
                }
            }
            catch (Exception ex)
            {
                return new LanlafenServiceResult<bool>(false, ex.ToString());
            }
        }
    }
}
