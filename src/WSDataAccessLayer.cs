/*
 * Keeps import project definitions in the system database and turns text files into rows of cells.
 * InsertImportProjectAsync checks a new project, gives it the next free Id and ProjectOrder, and
 * writes it to __TWIProject__. It then calls BuildTWFieldsAsync, which writes one __TWIField__ row
 * per column of the project's temp table and may write a create-table script, and finally reads
 * the project's scripts and parameters back. BuildTWFieldsAsync can also rebuild the fields of an
 * existing project, carrying over the saved settings of columns whose names still match. Every
 * public method catches exceptions and returns a LanlafenServiceResult whose ExceptionString is
 * empty on success and holds a message or the exception text, with a null result, on failure.
 * Numbers are spliced into the SQL text, while strings go in as Dapper parameters.
 */
using BaseServices.Repository.Contract;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using BaseServices.Services;
using BaseServices.LanlafenImport;
using BaseServices.LanlafenImport.Models;
using Dapper;
using MinoTo;

namespace BaseServices
{
    public partial class WSDataAccessLayer : SysDataAccessLayer, IWSDataAccessLayer
    {
        /// <summary>
        /// Returns the saved project with Fields and Scripts set, or a null result and a message.
        /// The name, duplicate and temp-table checks all run before anything is written, so failing
        /// any of them leaves the database unchanged. A null Name makes Trim throw, and the catch
        /// turns that into the returned text.
        /// </summary>
        public async Task<LanlafenServiceResult<TWIProject>> InsertImportProjectAsync(TWIProject project, int workspaceId)
        {
            try
            {
                // Trim runs before the empty check, so a name made only of spaces is rejected as
                // empty.
                project.Name = project.Name.Trim();
                if (string.IsNullOrEmpty(project.Name))
                {
                    return new LanlafenServiceResult<TWIProject>(null, "نام پروژه خالی است.");
                }

                // The lookup and the stored row both use the trimmed name, e.g. "  Sales " is
                // checked and saved as "Sales".
                var resGetByName = await GetImportProjectByNameAsync(project.Name);
                if (!string.IsNullOrEmpty(resGetByName.ExceptionString))
                {
                    return new LanlafenServiceResult<TWIProject>(null, resGetByName.ExceptionString);
                }
                if (resGetByName.Result != null)
                {
                    return new LanlafenServiceResult<TWIProject>(null, "نام پروژه تکراری است.");
                }

                // check if temp table name is valid
                if (string.IsNullOrEmpty(project.TempTableName))
                {
                    return new LanlafenServiceResult<TWIProject>(null, "جدول میانی مشخص نشده است.");
                }
                // BuildTWFieldsAsync repeats this check, but running it here stops before the
                // project row is inserted, so nothing has to be deleted when the table is missing.
                var resTables = await GetWorkspaceTablesAsync(workspaceId, project.Payroll, false, project.TempTableName);
                if (!string.IsNullOrEmpty(resTables.ExceptionString))
                {
                    return new LanlafenServiceResult<TWIProject>(null, resTables.ExceptionString);
                }
                // An empty array, not an error string, is what stops here when no table matches
                // TempTableName.
                if (resTables.Result.Length == 0)
                {
                    return new LanlafenServiceResult<TWIProject>(null, "جدول میانی مورد نظر در دیتابیس شرکت وجود ندارد.");
                }

                using (var sqlCon = SysConnection)
                {
                    await sqlCon.OpenAsync();

                    // Id and ProjectOrder are each one more than the current maximum, or 1 in an
                    // empty table: with Ids 1, 2 and 7 present, the new Id is 8. These two reads
                    // and the insert are separate statements with no transaction around them.
                    project.Id = await sqlCon.QuerySingleAsync<int>(@"SELECT 1 + COALESCE(MAX(Id), 0) FROM  __TWIProject__", transaction: null);
                    project.ProjectOrder = await sqlCon.QuerySingleAsync<int>(@"SELECT 1 + COALESCE(MAX(ProjectOrder), 0) FROM  __TWIProject__", transaction: null);
                    string cmd = @"INSERT INTO __TWIProject__ (
		[Id], 				-- int,
		[Name], 			-- nvarchar(50),
		[ProjectOrder], 	-- smallint,
		[Description], 		-- nvarchar(150),
		[SourceType], 		-- tinyint,
		[CodePage], 		-- varchar(10),
		[TextType], 		-- tinyint,
		[Separator], 		-- varchar(10),
		[FixedPattern], 	-- nvarchar(150),
		[Payroll], 			-- bit,
        [EnableLogs], 		-- bit
        [ShowPreview], 		-- bit
		[SheetOrder], 		-- smallint,
		[IgnoreTopRows], 	-- smallint,
		[DataRowsCount], 	-- smallint
		[TempTableName]     -- varchar(50)
	) VALUES (
		" + project.Id + @",  -- Id
		@Name,  -- Name
		" + project.ProjectOrder + @",  -- ProjectOrder
		@Description,  -- Description
		" + ((int)project.SourceType) + @",  -- SourceType
		@CodePage, -- CodePage
		" + ((int)project.TextType) + @", -- TextType
		@Separator, -- Separator
		@FixedPattern, -- FixedPattern
		" + ((project.Payroll ? 1 : 0)) + @",  -- Payroll
		" + ((project.EnableLogs ? 1 : 0)) + @",  -- EnableLogs
		" + ((project.ShowPreview ? 1 : 0)) + @",  -- ShowPreview
		" + project.SheetOrder + @", -- SheetOrder
		" + project.IgnoreTopRows + @",  -- IgnoreTopRows
		" + project.DataRowsCount + @", -- DataRowsCount
		@TempTableName -- TempTableName
	)";
                    // Only the text columns go through parameters, each null turned into "";
                    // TempTableName is already known to be non-empty from the check above.
                    await sqlCon.ExecuteAsync(cmd, new
                    {
                        Name = project.Name,
                        Description = project.Description ?? "",
                        CodePage = project.CodePage ?? "",
                        Separator = project.Separator ?? "",
                        FixedPattern = project.FixedPattern ?? "",
                        TempTableName = project.TempTableName
                    });

                    // build fields
                    var resFields = await BuildTWFieldsAsync(project, workspaceId); // automatically inserts fields into database !
                    // A failure here comes after the insert, so the project row has to be removed
                    // before returning.
                    if (!string.IsNullOrEmpty(resFields.ExceptionString))
                    {
                        // Only the project row is deleted; the database deletes any field rows
                        // already written by BuildTWFieldsAsync with it.
                        cmd = string.Format("DELETE FROM {0} WHERE Id = {1}", "__TWIProject__", project.Id);
                        await sqlCon.ExecuteAsync(cmd);
                        return new LanlafenServiceResult<TWIProject>(null, resFields.ExceptionString);
                    }
                    // Fields are built before scripts are read because BuildTWFieldsAsync writes
                    // the create-table script when the project has no script rows yet, as with a
                    // freshly inserted Id, so the read below normally returns that script.
                    project.Fields = resFields.Result;

                    // get scripts
                    var resScripts = await GetProjectTWIScriptsAsync(project.Id);
                    if (!string.IsNullOrEmpty(resScripts.ExceptionString))
                    {
                        // Same clean-up as for a failed field build: the project row is deleted by
                        // its Id and the error text is passed on.
                        cmd = string.Format("DELETE FROM {0} WHERE Id = {1}", "__TWIProject__", project.Id);
                        await sqlCon.ExecuteAsync(cmd);
                        return new LanlafenServiceResult<TWIProject>(null, resScripts.ExceptionString);
                    }
                    project.Scripts = resScripts.Result;

                    // get parameters
                    var resParams = await GetProjectTWIParametersAsync(project.Id);
                    // Only the error state of this read is used; on success the parameter rows are
                    // not put on the returned project.
                    if (!string.IsNullOrEmpty(resParams.ExceptionString))
                    {
                        cmd = string.Format("DELETE FROM {0} WHERE Id = {1}", "__TWIProject__", project.Id);
                        await sqlCon.ExecuteAsync(cmd);
                        return new LanlafenServiceResult<TWIProject>(null, resParams.ExceptionString);
                    }

                    // The returned project carries the assigned Id and ProjectOrder, the trimmed
                    // name, and the Fields and Scripts read above.
                    return new LanlafenServiceResult<TWIProject>(project, "");
                }
            }
            catch (Exception ex)
            {
                // Any exception ends here, including one thrown after the insert, and comes back
                // as the full exception text with a null result; no row is deleted on this path.
                return new LanlafenServiceResult<TWIProject>(null, ex.ToString());
            }
        }

        /// <summary>
        /// Reads every __TWIField__ row of one project ordered by Id; a project with no fields
        /// gives an empty array, not a null result.
        /// </summary>
        public async Task<LanlafenServiceResult<TWIField[]>> GetProjectTWIFieldsAsync(int id)
        {
            try
            {
                using (var sqlCon = SysConnection)
                {
                    await sqlCon.OpenAsync();

                    // id is an int, so splicing it into the SQL text always yields a plain number.
                    var result = await sqlCon.QueryAsync<TWIField>(@"SELECT * FROM __TWIField__ WHERE ProjectId = " + id + " ORDER BY Id");
                    return new LanlafenServiceResult<TWIField[]>(result.ToArray(), "");
                }
            }
            catch (Exception ex)
            {
                return new LanlafenServiceResult<TWIField[]>(null, ex.ToString());
            }
        }

        /// <summary>
        /// Orders by ScriptType, then ScriptOrder, then Id, so scripts of one type come together in
        /// their set order and Id breaks ties.
        /// </summary>
        public async Task<LanlafenServiceResult<TWISQLScript[]>> GetProjectTWIScriptsAsync(int id)
        {
            try
            {
                using (var sqlCon = SysConnection)
                {
                    await sqlCon.OpenAsync();

                    var result = await sqlCon.QueryAsync<TWISQLScript>(@"SELECT * FROM __TWISQLScript__ WHERE ProjectId = " + id + @" ORDER BY ScriptType, ScriptOrder, Id");
                    return new LanlafenServiceResult<TWISQLScript[]>(result.ToArray(), "");
                }
            }
            catch (Exception ex)
            {
                return new LanlafenServiceResult<TWISQLScript[]>(null, ex.ToString());
            }
        }

        /// <summary>
        /// Reads the __TWIParameter__ rows of one project ordered by Id, with the same result shape
        /// as the field and script reads.
        /// </summary>
        public async Task<LanlafenServiceResult<TWIParameter[]>> GetProjectTWIParametersAsync(int id)
        {
            try
            {
                using (var sqlCon = SysConnection)
                {
                    await sqlCon.OpenAsync();

                    var result = await sqlCon.QueryAsync<TWIParameter>(@"SELECT * FROM __TWIParameter__ WHERE ProjectId = " + id + " ORDER BY Id");
                    return new LanlafenServiceResult<TWIParameter[]>(result.ToArray(), "");
                }
            }
            catch (Exception ex)
            {
                return new LanlafenServiceResult<TWIParameter[]>(null, ex.ToString());
            }
        }

        /// <summary>
        /// Splits a text file into rows of cells, either by a delimiter or by fixed widths.
        /// rowLimit counts lines from the top of the file, skipped lines included, and 0 means no
        /// limit: with 10 lines, rowLimit 4 and skipRows 1, the lines at indices 1 to 3 give three
        /// rows. A negative rowLimit, or skipRows at or past the limit, yields an empty array.
        /// </summary>
        public LanlafenServiceResult<string[][]> ProcessTextFile(string fileName, TWITextSourceType textType, string delimiterOrPattern, string encodingName, int skipRows, int rowLimit)
        {
            try
            {
                Encoding enc;
                // Only the exact names "UTF-8", "Unicode" and "ANSI" are matched,
                // case-sensitively; any other name, null included, falls to Encoding.Default.
                switch (encodingName)
                {
                    case "UTF-8":
                        enc = Encoding.UTF8;
                        break;
                    case "Unicode":
                        enc = Encoding.Unicode;
                        break;
                    case "ANSI":
                        // Encoding.Unicode above is UTF-16 little-endian; "ANSI" is mapped to code
                        // page 1256 by number, and any exception from that lookup is returned
                        // through the catch.
                        enc = Encoding.GetEncoding(1256);
                        break;
                    default:
                        enc = Encoding.Default;
                        break;
                }

                // get all lines
                var lines = File.ReadAllLines(fileName, enc);
                List<string[]> arr = new List<string[]>();

                // limit lines count
                List<string> tmp = new List<string>();
                // The whole file is read first and only the first rowLimit lines are copied; a
                // file with exactly rowLimit lines takes the else branch and still copies every
                // line.
                if (rowLimit == 0 || lines.Length < rowLimit)
                {
                    tmp.AddRange(lines);
                }
                else
                {
                    for (int i = 0; i < rowLimit; i++)
                    {
                        tmp.Add(lines[i]);
                    }
                }

                // create fixed width indexer
                List<int> fixedWidthSizes = new List<int>();
                int fixedWidthLength = 0;
                // For a pattern such as "3,5,2" the sizes become [3, 5, 2] and fixedWidthLength
                // becomes 10. Empty entries from ",," are dropped, and a part that isn't an
                // integer makes int.Parse throw into the catch.
                if (textType == TWITextSourceType.ConstantWidth)
                {
                    var parts = delimiterOrPattern.Split(',', StringSplitOptions.RemoveEmptyEntries);

                    for (int i = 0; i < parts.Length; i++)
                    {
                        fixedWidthSizes.Add(int.Parse(parts[i]));
                        fixedWidthLength += int.Parse(parts[i]);
                    }
                }

                // split
                int rowLen = -1;
                // tmp only bounds the loop; each line is read from lines, which holds the same
                // text at every index below tmp.Count. rowLen stays -1 until the first kept row
                // sets the column count.
                for (int i = skipRows; i < tmp.Count; i++)
                {
                    string line = lines[i];

                    List<string> items = new List<string>();
                    if (textType == TWITextSourceType.Separated)
                    {
                        // Empty entries are kept, so two delimiters in a row give an empty column.
                        string[] tmp2 = line.Split(new string[] { delimiterOrPattern }, StringSplitOptions.None);
                        if (rowLen == -1)
                        {
                            rowLen = tmp2.Length;
                        }
                        else
                        {
                            if (rowLen != tmp2.Length)
                            {
                                return new LanlafenServiceResult<string[][]>(null, string.Format("خط {0} به جای {1} حاوی {2} ستون است.", i + 1, rowLen, tmp2.Length));
                            }
                        }

                        arr.Add(tmp2);
                    }
                    else
                    {
                        // Every type other than Separated is handled as fixed-width. Sizes are
                        // filled only for ConstantWidth, so for any other type fixedWidthLength
                        // stays 0 and only empty lines pass. A line whose length differs from the
                        // pattern total stops processing with an error.
                        if (line.Length != fixedWidthLength)
                        {
                            return new LanlafenServiceResult<string[][]>(null, string.Format("طول خط {0} به جای {1} برابر {2} است.", i + 1, fixedWidthLength, line.Length));
                        }

                        List<string> tmp2 = new List<string>();
                        int indx = 0;
                        for (int k = 0; k < fixedWidthSizes.Count; k++)
                        {
                            // Cells are cut left to right and trimmed: with sizes [3, 5, 2] the
                            // line "001Ali  42" gives "001", "Ali" and "42".
                            tmp2.Add(line.Substring(indx, fixedWidthSizes[k]).Trim());
                            indx += fixedWidthSizes[k];
                        }
                        arr.Add(tmp2.ToArray());
                    }
                }

                // Each inner array is one row. Separated rows all have the same length, and
                // fixed-width rows have one cell per size in the pattern.
                return new LanlafenServiceResult<string[][]>(arr.ToArray(), "");
            }
            catch (Exception ex)
            {
                return new LanlafenServiceResult<string[][]>(null, ex.ToString());
            }
        }

        /// <summary>
        /// Rewrites all field rows of a project from the current columns of its temp table, then
        /// writes or refreshes the create-table script. It relies on project.Id, Payroll and
        /// TempTableName, so the project's Id must already be set, as InsertImportProjectAsync does
        /// right after its insert.
        /// </summary>
        public async Task<LanlafenServiceResult<TWIField[]>> BuildTWFieldsAsync(TWIProject project, int workspaceId)
        {
            try
            {
                using (var sqlCon = SysConnection)
                {
                    await sqlCon.OpenAsync();

                    // check if temp table name is valid
                    if (string.IsNullOrEmpty(project.TempTableName))
                    {
                        return new LanlafenServiceResult<TWIField[]>(null, "جدول میانی مشخص نشده است.");
                    }
                    var resTables = await GetWorkspaceTablesAsync(workspaceId, project.Payroll, false, project.TempTableName);
                    if (!string.IsNullOrEmpty(resTables.ExceptionString))
                    {
                        return new LanlafenServiceResult<TWIField[]>(null, resTables.ExceptionString);
                    }
                    if (resTables.Result.Length == 0)
                    {
                        return new LanlafenServiceResult<TWIField[]>(null, "جدول میانی مورد نظر در دیتابیس شرکت وجود ندارد.");
                    }

                    // get old project fields
                    var oldTWFields = (await sqlCon.QueryAsync<TWIField>(@"SELECT * FROM __TWIField__ WHERE ProjectId = " + project.Id + " ORDER BY Id")).ToArray();

                    // delete last fields
                    if (oldTWFields.Length != 0)
                    {
                        // The old rows are kept in memory so their settings can be copied onto the
                        // new fields below. They are deleted before the table's columns are read,
                        // so if ExtractTableFields fails the project is left with no field rows.
                        string cmd = @"DELETE FROM __TWIField__ WHERE ProjectId = " + project.Id;
                        await sqlCon.ExecuteAsync(cmd);
                    }

                    // get table fields
                    var resFields = await ExtractTableFields(workspaceId, project.Payroll, project.TempTableName);
                    // Id, Name, DataType and DataSize of each field are not set in this method;
                    // they are inserted as ExtractTableFields returned them.
                    if(!string.IsNullOrEmpty(resFields.ExceptionString))
                    {
                        return new LanlafenServiceResult<TWIField[]>(null, resFields.ExceptionString);
                    }
                    // columnIndex counts the spreadsheet columns handed out so far: the next field
                    // without a saved column gets GetExcelColumnName(columnIndex + 1).
                    int columnIndex = 0;
                    var fields = resFields.Result;

                    // process new fields
                    foreach (var field in fields)
                    {
                        field.ProjectId = project.Id;

                        // find matching field
                        var oldField = oldTWFields.Where(f => f.Name == field.Name).SingleOrDefault();
                        if (oldField != null)
                        {
                            // A matched field keeps its saved settings, while its type and size
                            // come from the current table.
                            field.IncStart = oldField.IncStart;
                            field.ConvertPersianNumbers = oldField.ConvertPersianNumbers;
                            field.DefValue = oldField.DefValue;
                            field.DateFormat = oldField.DateFormat;
                            field.Description = oldField.Description;
                            field.IsMiladi = oldField.IsMiladi;
                            field.ConvertCodePage = oldField.ConvertCodePage;

                            // recalculate excel column for ExcelColumn
                            field.SourceValue = oldField.SourceValue;
                            // A saved ExcelColumn is kept only if it is non-empty, made only of
                            // letters A to Z, and equal to GetExcelColumnName(k + 1) for some k
                            // from 0 to 100. Other saved source kinds are copied unchanged and
                            // take no column.
                            if (field.SourceValue == TWISourceValueType.ExcelColumn)
                            {
                                var valid = !string.IsNullOrEmpty(oldField.ExcelColumn);
                                if (valid)
                                {
                                    foreach (char ch in oldField.ExcelColumn.ToArray())
                                    {
                                        if ("ABCDEFGHIJKLMNOPQRSTUVWXYZ".IndexOf(ch) == -1)
                                        {
                                            valid = false;
                                            break;
                                        }
                                    }
                                }

                                var tmp = columnIndex;
                                columnIndex = 0;
                                // The search restarts from 0 for every saved column. On a match at
                                // k, columnIndex becomes k and then k + 1 below, so later new
                                // fields continue after the saved column. After 101 misses
                                // columnIndex reaches 101 and the earlier count is restored.
                                while (GetExcelColumnName(columnIndex + 1) != oldField.ExcelColumn)
                                {
                                    columnIndex++;
                                    if (columnIndex > 100)
                                    {
                                        break;
                                    }
                                }
                                if (columnIndex > 100)
                                {
                                    valid = false;
                                    columnIndex = tmp;
                                }

                                if (valid)
                                {
                                    field.SourceValue = TWISourceValueType.ExcelColumn;
                                    field.ExcelColumn = oldField.ExcelColumn;
                                    columnIndex++;
                                }
                                else
                                {
                                    // An unusable saved column falls back to Default rather than
                                    // taking the next free column.
                                    field.SourceValue = TWISourceValueType.Default;
                                }
                            }
                        }
                        else
                        {
                            // default source value
                            switch (field.Name.ToLower())
                            {
                                case "sessionid":
                                    field.SourceValue = TWISourceValueType.CurrentSessionId;
                                    break;
                                case "excelrow":
                                    field.SourceValue = TWISourceValueType.ExcelRowNumber;
                                    break;
                                default:
                                    field.SourceValue = TWISourceValueType.ExcelColumn;
                                    field.ExcelColumn = GetExcelColumnName(columnIndex + 1);
                                    columnIndex++;
                                    break;
                            }
                        }

                        // insert to database
                        string cmd;
                        // Each field is inserted as soon as it is set up, one INSERT per field,
                        // with numbers and bits written into the text and strings passed as
                        // parameters, null turned into "".
                        cmd = @"INSERT INTO __TWIField__ (
		[ProjectId], 				-- int,
		[Id], 		                -- smallint,
		[Name], 		            -- varchar(30),
		[DataType], 		        -- varchar(50),
		[DataSize], 	            -- smallint,
		[ConvertPersianNumbers], 	-- bit,
		[SourceValue], 		        -- tinyint,
		[DefValue], 		        -- nvarchar(20),
		[ExcelColumn], 		        -- varchar(2),
		[IncStart], 	            -- smallint,
		[IsMiladi], 	            -- bit,
		[DateFormat], 	            -- varchar(10),
		[ConvertCodePage], 	        -- bit,
		[Description]               -- nvarchar(150)
	) VALUES (
		" + field.ProjectId + @",  -- ProjectId
		" + field.Id + @",  -- Id
		@Name,  -- Name
		@DataType,  -- DataType
		" + field.DataSize + @",  -- DataSize
		" + ((field.ConvertPersianNumbers ? 1 : 0)) + @",  -- ConvertPersianNumbers
		" + ((int)field.SourceValue) + @",  -- SourceValue
		@DefValue, -- DefValue
		@ExcelColumn, -- ExcelColumn
		" + field.IncStart + @",  -- IncStart
		" + ((field.IsMiladi ? 1 : 0)) + @",  -- IsMiladi
		@DateFormat, -- DateFormat
		" + ((field.ConvertCodePage ? 1 : 0)) + @",  -- ConvertCodePage
		@Description -- Description
	)";
                        await sqlCon.ExecuteAsync(cmd, new
                        {
                            Name = field.Name ?? "",
                            DataType = field.DataType ?? "",
                            DefValue = field.DefValue ?? "",
                            ExcelColumn = field.ExcelColumn ?? "",
                            DateFormat = field.DateFormat ?? "",
                            Description = field.Description ?? ""
                        });
                    }

                    // create temp script
                    // One more than the project's highest script id: the new create-table
                    // script's id when there is none yet.
                    int scriptId = await sqlCon.QuerySingleAsync<int>(string.Format(@"SELECT 1 + COALESCE(MAX(Id), 0) FROM {0} WHERE ProjectId = {1}", "__TWISQLScript__", project.Id), transaction: null);
                    // For a project with no earlier fields, a create script is written only when
                    // the project has no scripts yet. Otherwise scriptId becomes 0 and none is
                    // written.
                    if (oldTWFields.Length == 0)
                    {
                        if (scriptId > 1)
                        {
                            scriptId = 0;
                        }
                    }

                    // When saved fields existed, scriptId is at least 1 here, so the script is
                    // always rebuilt from the new column list.
                    if (scriptId != 0)
                    {
                        StringBuilder sbSql = new StringBuilder();
                        // The script creates the table only when no user table of that name exists
                        // in the dbo schema, so running it against an existing temp table changes
                        // nothing.
                        sbSql.AppendLine("IF  NOT EXISTS (SELECT * FROM sys.objects WHERE object_id = OBJECT_ID(N'[dbo].[" + project.TempTableName + "]') AND type in (N'U'))");
                        sbSql.AppendLine("BEGIN");
                        sbSql.AppendLine("CREATE TABLE " + project.TempTableName + " (");

                        // add is true only for the first field, so ", " and a line break go
                        // between columns and never before the first.
                        bool add = true;
                        foreach (TWIField field in fields)
                        {
                            if (add)
                            {
                                add = false;
                            }
                            else
                            {
                                sbSql.AppendLine(", ");
                            }

                            // Each column is the bracketed name, a tab and the type, with a size
                            // only for varchar or nvarchar in any case. Code, varchar, size 10
                            // gives [Code], a tab, then varchar(10); Amount, int gives [Amount], a
                            // tab, then int.
                            sbSql.Append("\t\t\t[" + field.Name + "]\t" + field.DataType + ((field.DataType.Equals("varchar", StringComparison.InvariantCultureIgnoreCase) || field.DataType.Equals("nvarchar", StringComparison.InvariantCultureIgnoreCase)) ? ("(" + field.DataSize + ")") : ""));
                        }
                        sbSql.AppendLine(");");
                        sbSql.AppendLine("END");

                        // create script command
                        TWISQLScript script = await sqlCon.QueryFirstOrDefaultAsync<TWISQLScript>(string.Format(@"SELECT * FROM {0} WHERE ProjectId = {1} AND SpecialType = {2}", "__TWISQLScript__", project.Id, (int)TWISpecialType.CreateTable), transaction: null);
                        // An existing create-table script is found by its SpecialType, not by
                        // scriptId. Only when none exists is a new row written, using scriptId,
                        // type PreTransfer, order 1 and Ignorable 0.
                        if (script == null)
                        {
                            var cmd = @"INSERT INTO __TWISQLScript__ (
		[ProjectId], 			-- int,
		[Id], 		            -- int,
		[ScriptType], 		    -- varchar(20),
		[SpecialType], 	        -- tinyint,
		[ScriptOrder], 		    -- smallint,
		[SQL], 		            -- text,
		[Description], 		    -- nvarchar(150),
		[Ignorable] 	        -- bit
	) VALUES (
		" + project.Id + @",  -- ProjectId
		" + scriptId + @",  -- Id
		" + ((int)TWIScriptType.PreTransfer) + @",  -- ScriptType
		" + ((int)TWISpecialType.CreateTable) + @",  -- SpecialType
		1,  -- ScriptOrder
		@Sql,  -- SQL
		N'ساخت جدول میانی', -- Description
		0  -- Ignorable
	)";
                            await sqlCon.ExecuteAsync(cmd, new { Sql = sbSql.ToString() });
                        }
                        else
                        {
                            // The update writes back the script's own type, special type, order,
                            // description and Ignorable, so only its SQL text changes. The row is
                            // picked by its own ProjectId and Id.
                            var cmd = @"UPDATE __TWISQLScript__ SET " + Environment.NewLine +
                                @"[ScriptType] = " + ((int)script.ScriptType) + @", " + Environment.NewLine +
                                @"[SpecialType] = " + ((int)script.SpecialType) + @", " + Environment.NewLine +
                                @"[ScriptOrder] = " + script.ScriptOrder + @", " + Environment.NewLine +
                                @"[SQL] = @Sql,  -- SQL" + Environment.NewLine +
                                @"[Description] = @Description," + Environment.NewLine +
                                @"[Ignorable]  = " + ((script.Ignorable ? 1 : 0)) + @"" + Environment.NewLine +
                                @" WHERE " + Environment.NewLine +
                                @"[ProjectId] = " + script.ProjectId + @"" + Environment.NewLine +
                                @" AND [Id] = " + script.Id;
                            await sqlCon.ExecuteAsync(cmd, new { Sql = sbSql.ToString(), Description = script.Description ?? "" });
                        }
                    }

                    // return fields
                    return new LanlafenServiceResult<TWIField[]>(fields, "");
                }
            }
            catch (Exception ex)
            {
                // Field rows inserted before an exception stay in the table; only the error text
                // comes back.
                return new LanlafenServiceResult<TWIField[]>(null, ex.ToString());
            }
        }

        #region WSAppendice

        /// <summary>
        /// Twelve zero-based column positions, 0 through 11, each constant holding a distinct
        /// index.
        /// </summary>
        private const int BINAPPENDICESQUERY_COLIDX_TITLE = 0;
        private const int BINAPPENDICESQUERY_COLIDX_IDESC = 1;
        private const int BINAPPENDICESQUERY_COLIDX_USERNAME = 2;
        private const int BINAPPENDICESQUERY_COLIDX_FILENAME = 3;
        private const int BINAPPENDICESQUERY_COLIDX_EXT = 4;
        private const int BINAPPENDICESQUERY_COLIDX_ISPRIVATE = 5;
        private const int BINAPPENDICESQUERY_COLIDX_IDATE = 6;
        private const int BINAPPENDICESQUERY_COLIDX_ITIME = 7;
        private const int BINAPPENDICESQUERY_COLIDX_USERID = 8;
        private const int BINAPPENDICESQUERY_COLIDX_IMAGEID = 9;
        private const int BINAPPENDICESQUERY_COLIDX_GUID = 10;
        private const int BINAPPENDICESQUERY_COLIDX_ID = 11;
        #endregion WSAppendice

        #region BackGroundService
        /// <summary>
        /// Being readonly, it can be assigned only in a constructor or a field initializer of this
        /// class.
        /// </summary>
        protected readonly IBackgroundTaskQueue _backgroundTaskQueue;
        #endregion BackGroundService
    }
}
