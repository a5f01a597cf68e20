/*
 * Data access for import sessions and their projects: it deletes a project's script and parameter
 * rows, lists sessions and their script, import and verification logs in pages, rebuilds a
 * session's SQL as one text, exports verification results to an Excel file, cancels sessions and
 * packs a project into a zip. Each public method opens its own connection from SysConnection, does
 * its work inside try/catch and reports failure through LanlafenServiceResult with the full
 * exception text instead of throwing. The paged methods share one scheme: PageSize -1 means no
 * OFFSET/FETCH clause, and COUNT(*) is run as a separate query with the same filter, so the totals
 * cover every matching row and not only the page.
 */
using BaseServices.Repository.Contract;
using BaseServices.Models;
using BaseServices.Models.Generic;
using BaseServices.LanlafenImport.Models;
using ClosedXML.Excel;
using Dapper;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.IO.Compression;
using System.IO.Pipes;
using System.Linq;
using System.Threading.Tasks;
using MinoTo;


namespace BaseServices
{
   public partial class WSDataAccessLayer : SysDataAccessLayer, IWSDataAccessLayer
   {
      /// <summary>
      /// Removes the script row that matches both the project and the id. It returns true whenever
      /// no exception occurs, even if no row matched, because the row count from ExecuteAsync is
      /// ignored. It returns false only from the catch, with the exception text.
      /// </summary>
      public async Task<LanlafenServiceResult<bool>> DeleteTWISQLScriptAsync(int ProjectId, int id)
      {
         try
         {
            // The using block disposes the connection when it is left, including by the return
            // inside it.
            using (SqlConnection connection = SysConnection)
            {
               await connection.OpenAsync();
               await connection.ExecuteAsync($@"DELETE FROM  __TWISQLScript__ WHERE ProjectId = {ProjectId} AND Id = {id}");

               return new LanlafenServiceResult<bool>(true, "");
            }
         }
         catch (Exception ex)
         {
            return new LanlafenServiceResult<bool>(false, ex.ToString());
         }
      }
      /// <summary>
      /// Same pattern as DeleteTWISQLScriptAsync, applied to parameter rows: true unless an
      /// exception is caught, whether or not a row matched.
      /// </summary>
      public async Task<LanlafenServiceResult<bool>> DeleteTWIParametersAsync(int ProjectId, int id)
      {
         try
         {
            using (SqlConnection connection = SysConnection)
            {
               await connection.OpenAsync();
               await connection.ExecuteAsync($@"DELETE FROM  __TWIParameter__ WHERE ProjectId = {ProjectId} AND Id = {id}");

               return new LanlafenServiceResult<bool>(true, "");
            }
         }
         catch (Exception ex)
         {
            return new LanlafenServiceResult<bool>(false, ex.ToString());
         }
      }

      /// <summary>
      /// Returns one page of sessions, newest first (Id descending), together with paging metadata.
      /// </summary>
      public async Task<LanlafenServiceResult<(PaginationMetadata, TWISession[])>> GetSessionsAsync(PagingParameterModel paging)
      {
         try
         {
            using (SqlConnection connection = SysConnection)
            {
               await connection.OpenAsync();
               // Example: PageNumber 3 and PageSize 20 give OFFSET 40 ROWS FETCH NEXT 20 ROWS
               // ONLY. With PageSize -1 the clause is empty and every row is returned. SQL Server
               // needs ORDER BY for OFFSET/FETCH, and the query below supplies it before the
               // clause is appended.
               string limit = paging.PageSize == -1 ? "" : $@"OFFSET {(paging.PageNumber - 1) * paging.PageSize} ROWS FETCH NEXT {paging.PageSize} ROWS ONLY";
               int itemsCount = await connection.QuerySingleAsync<int>($@"SELECT COUNT(*) as c FROM __TWISession__ ");
               TWISession[] sessions = (await connection.QueryAsync<TWISession>($@"SELECT * FROM __TWISession__  ORDER BY Id DESC " + limit)).ToArray();
               foreach (var session in sessions)
               {
                  // Long exception texts are cut to their first 99 characters followed by " ..."
                  // so the list stays compact; the full text comes from GetSessionByIdAsync.
                  if (!string.IsNullOrEmpty(session.ExceptionString) && session.ExceptionString.Length > 100)
                  {
                     session.ExceptionString = session.ExceptionString.Substring(0, 99) + " ...";
                  }
               }
               // Example with 65 sessions, page 3 and size 20: 40 + 20 = 60 < 65, so hasNextPage
               // is true, and totalPages is the ceiling (65 + 19) / 20 = 4. pageSize reports the
               // rows actually returned, so it can be smaller than the requested size on the last
               // page.
               return new LanlafenServiceResult<(PaginationMetadata, TWISession[])>((new PaginationMetadata()
               {
                  totalCount = itemsCount,
                  currentPage = paging.PageNumber,
                  hasNextPage = (paging.PageNumber - 1) * paging.PageSize + sessions.Length < itemsCount,
                  hasPreviousPage = paging.PageNumber > 1,
                  pageSize = sessions.Length,
                  totalPages = paging.PageSize == -1 ? 1 : (itemsCount + paging.PageSize - 1) / paging.PageSize
               }, sessions), "");
            }
         }
         catch (Exception ex)
         {
            return new LanlafenServiceResult<(PaginationMetadata, TWISession[])>((null, null), ex.ToString());
         }
      }
      /// <summary>
      /// Returns the full row, with an exception text that is not trimmed. Dapper's
      /// QuerySingleOrDefaultAsync yields null when no row has the id, so the result is then null
      /// with an empty error string. More than one matching row throws and ends in the catch.
      /// </summary>
      public async Task<LanlafenServiceResult<TWISession>> GetSessionByIdAsync(int id)
      {
         try
         {
            using (SqlConnection connection = SysConnection)
            {
               await connection.OpenAsync();
               TWISession session = await connection.QuerySingleOrDefaultAsync<TWISession>($@"SELECT * FROM __TWISession__  WHERE Id = {id}");

               return new LanlafenServiceResult<TWISession>(session, "");
            }
         }
         catch (Exception ex)
         {
            return new LanlafenServiceResult<TWISession>(null, ex.ToString());
         }
      }
      /// <summary>
      /// Deletes only the session row itself. It reports true even when the id does not exist.
      /// </summary>
      public async Task<LanlafenServiceResult<bool>> DeleteSessionByIdAsync(int id)
      {
         try
         {
            using (SqlConnection connection = SysConnection)
            {
               await connection.OpenAsync();
               await connection.ExecuteAsync($@"DELETE FROM __TWISession__  WHERE Id = {id}");

               return new LanlafenServiceResult<bool>(true, "");
            }
         }
         catch (Exception ex)
         {
            return new LanlafenServiceResult<bool>(false, ex.ToString());
         }
      }
      /// <summary>
      /// Builds the SQL text of a session run in execution order: first the script logs that had
      /// started by the time the first import log started, then every import log's insert script,
      /// then the remaining script logs. Each entry is followed by a newline. When onlyErrors is
      /// set, both lists keep only rows with a non-empty Exception, so the split is computed on the
      /// filtered rows.
      /// </summary>
      public async Task<LanlafenServiceResult<string>> BuildSqlDumpOfRunAsync(int id, bool onlyErrors)
      {
         try
         {
            using (SqlConnection connection = SysConnection)
            {
               await connection.OpenAsync();
               // The same filter string is used for both tables, so both must have an Exception
               // column.
               string additionAllCondition = onlyErrors ? "AND Exception IS NOT NULL AND Exception <> ''" : "";
               string orderByClause = "ORDER BY Id";
               TWIScriptLog[] scriptLogs= (await connection.QueryAsync<TWIScriptLog>($@"SELECT * FROM __TWIScriptLog__ WHERE SessionId = {id} {additionAllCondition} {orderByClause}")).ToArray();
               TWIImportLog[] importLogs = (await connection.QueryAsync<TWIImportLog>($@"SELECT * FROM __TWIImportLog__ WHERE SessionId = {id} {additionAllCondition} {orderByClause}")).ToArray();

               // j is the 1-based position of the first script log that started after the first
               // import log; script logs before it go ahead of the insert scripts and the rest
               // follow. If there are no import logs, j stays 1 and every script log is written
               // after the insert scripts; if no script log started later, all go ahead of them.
               int j = 1;
               if (importLogs.Length > 0)
               {
                  var il = importLogs.First();
                  // This default puts the split past the end: if no script log started later than
                  // the first import log, the first loop writes all script logs and the last loop
                  // writes none.
                  j = scriptLogs.Length + 1;
                  // Both arrays are ordered by Id, so the split point comes from the import log
                  // with the lowest Id and from the first script log in Id order whose StartTime
                  // is strictly later. A script log with an equal StartTime counts as before.
                  // Script logs after the split are written after the inserts even if they started
                  // earlier.
                  var scriptLog = scriptLogs.Where(s => s.StartTime > il.StartTime).FirstOrDefault();
                  if (scriptLog != null)
                  {
                     // Example: with 5 script logs where the third is the first one that started
                     // later, IndexOf returns 2 and j becomes 3. Logs 1–2 are written before the
                     // inserts and logs 3–5 after them.
                     j = Array.IndexOf(scriptLogs, scriptLog) + 1;
                  }
               }

               string txt = "";

               // j is 1-based, so the loop runs over indexes 0 to j-2. For j = 1 it writes
               // nothing.
               for (int i = 1; i < j; i++)
               {
                  txt += scriptLogs[i - 1].SQL;
                  txt += Environment.NewLine;
               }

               foreach (var importLog in importLogs)
               {
                  txt += importLog.InsertScript;
                  txt += Environment.NewLine;
               }

               // This loop starts at the split and runs to the last script log inclusive, so each
               // script log is written exactly once across the two loops.
               for (int i = j; i <= scriptLogs.Length; i++)
               {
                  txt += scriptLogs[i - 1].SQL;
                  txt += Environment.NewLine;
               }

               return new LanlafenServiceResult<string>(txt, "");
            }
         }
         catch (Exception ex)
         {
            return new LanlafenServiceResult<string>(null, ex.ToString());
         }
      }
      /// <summary>
      /// Returns one page of a session's script logs. sortOnDuration orders by Milliseconds,
      /// longest first; otherwise rows are in Id order. onlyErrors is applied to both the count and
      /// the page, so totalCount and totalPages describe only the filtered rows.
      /// </summary>
      public async Task<LanlafenServiceResult<(PaginationMetadata, TWIScriptLog[])>> GetSessionScriptLogsAsync(int id, PagingParameterModel paging, bool onlyErrors, bool sortOnDuration)
      {
         try
         {
            using (SqlConnection connection = SysConnection)
            {
               await connection.OpenAsync();
               string limit = paging.PageSize == -1 ? "" : $@"OFFSET {(paging.PageNumber - 1) * paging.PageSize} ROWS FETCH NEXT {paging.PageSize} ROWS ONLY";
               string additionAllCondition = onlyErrors ? "AND Exception IS NOT NULL AND Exception <> ''" : "";
               string orderByClause = sortOnDuration ? "ORDER BY Milliseconds DESC" : "ORDER BY Id";
               int itemsCount = await connection.QuerySingleAsync<int>($@"SELECT COUNT(*) as c FROM __TWIScriptLog__ WHERE SessionId = {id} {additionAllCondition}");
               TWIScriptLog[] logs = (await connection.QueryAsync<TWIScriptLog>($@"SELECT * FROM __TWIScriptLog__ WHERE SessionId = {id} {additionAllCondition} {orderByClause} {limit}")).ToArray();

               return new LanlafenServiceResult<(PaginationMetadata, TWIScriptLog[])>((new PaginationMetadata()
               {
                  totalCount = itemsCount,
                  currentPage = paging.PageNumber,
                  hasNextPage = (paging.PageNumber - 1) * paging.PageSize + logs.Length < itemsCount,
                  hasPreviousPage = paging.PageNumber > 1,
                  pageSize = logs.Length,
                  totalPages = paging.PageSize == -1 ? 1 : (itemsCount + paging.PageSize - 1) / paging.PageSize
               }, logs), "");
            }
         }
         catch (Exception ex)
         {
            return new LanlafenServiceResult<(PaginationMetadata, TWIScriptLog[])>((null, null), ex.ToString());
         }
      }

      /// <summary>
      /// Same as GetSessionScriptLogsAsync, run against the import log table: the error filter,
      /// duration sorting and paging metadata work the same way.
      /// </summary>
      public async Task<LanlafenServiceResult<(PaginationMetadata, TWIImportLog[])>> GetSessionImportLogsAsync(int id, PagingParameterModel paging, bool onlyErrors, bool sortOnDuration)
      {
         try
         {
            using (SqlConnection connection = SysConnection)
            {
               await connection.OpenAsync();
               string limit = paging.PageSize == -1 ? "" : $@"OFFSET {(paging.PageNumber - 1) * paging.PageSize} ROWS FETCH NEXT {paging.PageSize} ROWS ONLY";
               string additionAllCondition = onlyErrors ? "AND Exception IS NOT NULL AND Exception <> ''" : "";
               string orderByClause = sortOnDuration ? "ORDER BY Milliseconds DESC" : "ORDER BY Id";
               int itemsCount = await connection.QuerySingleAsync<int>($@"SELECT COUNT(*) as c FROM __TWIImportLog__ WHERE SessionId = {id} {additionAllCondition}");
               TWIImportLog[] logs = (await connection.QueryAsync<TWIImportLog>($@"SELECT * FROM __TWIImportLog__ WHERE SessionId = {id} {additionAllCondition} {orderByClause} {limit}")).ToArray();

               return new LanlafenServiceResult<(PaginationMetadata, TWIImportLog[])>((new PaginationMetadata()
               {
                  totalCount = itemsCount,
                  currentPage = paging.PageNumber,
                  hasNextPage = (paging.PageNumber - 1) * paging.PageSize + logs.Length < itemsCount,
                  hasPreviousPage = paging.PageNumber > 1,
                  pageSize = logs.Length,
                  totalPages = paging.PageSize == -1 ? 1 : (itemsCount + paging.PageSize - 1) / paging.PageSize
               }, logs), "");
            }
         }
         catch (Exception ex)
         {
            return new LanlafenServiceResult<(PaginationMetadata, TWIImportLog[])>((null, null), ex.ToString());
         }
      }

      /// <summary>
      /// Returns one page of a session's verification results in Id order. There is no error
      /// filter, so the count covers all of the session's results.
      /// </summary>
      public async Task<LanlafenServiceResult<(PaginationMetadata, TWIVerificationResult[])>> GetSessionVerificationResultsAsync(int id, PagingParameterModel paging)
      {
         try
         {
            using (SqlConnection connection = SysConnection)
            {
               await connection.OpenAsync();
               string limit = paging.PageSize == -1 ? "" : $@"OFFSET {(paging.PageNumber - 1) * paging.PageSize} ROWS FETCH NEXT {paging.PageSize} ROWS ONLY";
               int itemsCount = await connection.QuerySingleAsync<int>($@"SELECT COUNT(*) as c FROM __TWIVerificationResult__ WHERE SessionId = {id}");
               TWIVerificationResult[] results = (await connection.QueryAsync<TWIVerificationResult>($@"SELECT * FROM __TWIVerificationResult__ WHERE SessionId = {id} ORDER BY Id {limit}")).ToArray();

               return new LanlafenServiceResult<(PaginationMetadata, TWIVerificationResult[])>((new PaginationMetadata()
               {
                  totalCount = itemsCount,
                  currentPage = paging.PageNumber,
                  hasNextPage = (paging.PageNumber - 1) * paging.PageSize + results.Length < itemsCount,
                  hasPreviousPage = paging.PageNumber > 1,
                  pageSize = results.Length,
                  totalPages = paging.PageSize == -1 ? 1 : (itemsCount + paging.PageSize - 1) / paging.PageSize
               }, results), "");
            }
         }
         catch (Exception ex)
         {
            return new LanlafenServiceResult<(PaginationMetadata, TWIVerificationResult[])>((null, null), ex.ToString());
         }
      }
      /// <summary>
      /// Writes one page of a session's verification results to an .xlsx file in the temp folder
      /// and returns its path. Each result's Result field must hold a JSON object. When the page is
      /// empty, it returns null with a fixed message and creates no file. Malformed JSON throws and
      /// ends in the catch.
      /// </summary>
      public async Task<LanlafenServiceResult<string>> ExportSessionVerificationResultsToExcelAsync(int id, PagingParameterModel paging)
      {
         try
         {
            using (SqlConnection connection = SysConnection)
            {
               await connection.OpenAsync();
               string limit = paging.PageSize == -1 ? "" : $@"OFFSET {(paging.PageNumber - 1) * paging.PageSize} ROWS FETCH NEXT {paging.PageSize} ROWS ONLY";
               TWIVerificationResult[] results = (await connection.QueryAsync<TWIVerificationResult>($@"SELECT * FROM __TWIVerificationResult__ WHERE SessionId = {id} ORDER BY Id {limit}")).ToArray();
               if (results.Length == 0)
               {
                  return new LanlafenServiceResult<string>(null, "خطایی وجود ندارد.");
               }
               // The header comes from the object with the most keys. Ties keep the earlier row:
               // with key counts 3, 5, 5, the second row supplies the header names.
               IDictionary<string, object> d = JsonConvert.DeserializeObject<IDictionary<string, object>>(results[0].Result);
               int columnsCount = d.Keys.Count;

               for (int i = 1; i < results.Length; i++)
               {
                  IDictionary<string, object> ds = JsonConvert.DeserializeObject<IDictionary<string, object>>(results[i].Result);
                  if (ds.Keys.Count > columnsCount)
                  {
                     d = ds;
                     columnsCount = d.Keys.Count;
                  }
               }
               // The extra column is the first one, which holds ScriptDesc. So with 5 JSON keys
               // the sheet has 6 columns.
               columnsCount++;
               var workbook = new XLWorkbook() { RightToLeft = true };
               var worksheet = workbook.Worksheets.Add("Sheet1");

               // The first column's header is a fixed label. Columns 2 and up take the chosen
               // object's keys in their enumeration order, and each column's name string is joined
               // with a row number to form cell addresses.
               var columns = new List<string>() { GetExcelColumnName(1) };
               worksheet.Cell(columns[0] + "1").Value = "خطا";
               for (int i = 1; i < columnsCount; i++)
               {
                  columns.Add(GetExcelColumnName(i + 1));
                  worksheet.Cell(columns[i] + "1").Value = d.Keys.ElementAt(i - 1);
               }
               // Freezes the header row and all of the sheet's columns, so the header stays
               // visible while scrolling.
               worksheet.SheetView.Freeze(1, columnsCount);
               var headingRange = worksheet.Range("A1:" + columns[columnsCount - 1] + "1");
               headingRange.Style.Font.SetBold().Fill.SetBackgroundColor(XLColor.LightGreen).Alignment.SetHorizontal(XLAlignmentHorizontalValues.Center);

               // The result at index i goes to sheet row i + 2, because row 1 holds the header.
               // Values are placed by position in that row's own key order; keys are not matched
               // to the header names.
               for (int i = 0; i < results.Length; i++)
               {
                  IDictionary<string, object> ds = JsonConvert.DeserializeObject<IDictionary<string, object>>(results[i].Result);
                  int columnIndex = 0;
                  string address = columns[columnIndex] + (i + 2).ToString();
                  worksheet.Cell(address).Style.Alignment.WrapText = true;
                  // Text values with the quote prefix (Excel's leading apostrophe) keep values that
                  // look like numbers or dates as written.
                  worksheet.Cell(address).Value = "" + results[i].ScriptDesc;
                  worksheet.Cell(address).Style.IncludeQuotePrefix = true;
                  columnIndex++;
                  foreach (string key in ds.Keys)
                  {
                     // This guard keeps columnIndex within the columns list. A row with more keys
                     // than the list holds would have its extra values dropped.
                     if (columnIndex >= columns.Count)
                     {
                        break;
                     }
                     address = columns[columnIndex] + (i + 2).ToString();
                     worksheet.Cell(address).Style.Alignment.WrapText = true;
                     // A null JSON value becomes an empty cell, because "" + null yields an empty
                     // string.
                     worksheet.Cell(address).Value = "" + ds[key]?.ToString();
                     worksheet.Cell(address).Style.IncludeQuotePrefix = true;
                     columnIndex++;
                  }
               }

               // Adjust the column width to fit the contents.
               worksheet.Columns().AdjustToContents(10.0, 60.0);
               string temFilesPath = Path.GetTempPath();
               // Save the Excel file
               string newFileName = Path.Combine(temFilesPath, $@"verification-results-{id}.xlsx");
               // An older export with the same name is deleted first. If that fails, for example
               // because the file is open, a random numeric suffix is tried. Up to 1000 more names
               // are tried while the name exists; if all of them are taken, the method returns an
               // error instead of overwriting.
               if (File.Exists(newFileName))
               {
                  try
                  {
                     File.Delete(newFileName);
                  }
                  catch
                  {
                     // The seed is the current millisecond (0–999), so the sequence of suffixes
                     // can repeat between calls; the existence check in the loop below is what
                     // prevents a clash.
                     Random rnd = new Random(DateTime.Now.Millisecond);
                     newFileName = Path.Combine(temFilesPath, $"verification-results-{id}-{rnd.Next()}.xlsx");
                     int i = 0;
                     while (File.Exists(newFileName) && i < 1000)
                     {
                        newFileName = Path.Combine(temFilesPath, $"verification-results-{id}-{rnd.Next()}.xlsx");
                        i++;
                     }
                     if (i >= 1000)
                     {
                        return new LanlafenServiceResult<string>(null, "File name determination error!");
                     }
                  }
               }
               workbook.SaveAs(newFileName);

               return new LanlafenServiceResult<string>(newFileName, "");
            }
         }
         catch (Exception ex)
         {
            return new LanlafenServiceResult<string>(null, ex.ToString());
         }
      }
      /// <summary>
      /// Maps a script type to a fixed display label. PreTransfer and Validation have their own
      /// labels; every other value falls to the default label.
      /// </summary>
      static string _ScriptTypeDesc(TWIScriptType scriptType)
      {
         switch (scriptType)
         {
            case TWIScriptType.PreTransfer: return "اسکریپت پیش از اجرا";
            case TWIScriptType.Validation: return "اسکریپت اعتبارسنجی";
            default: return "اسکریپت نهایی";
         }
      }
      /// <summary>
      /// Cancels a session according to its status. A session paused at validation is set directly
      /// to Canceled with progress 100. A running session is set to Canceling with its progress
      /// kept. Any other status fails with a fixed message. A missing id returns false with an
      /// empty error string.
      /// </summary>
      public async Task<LanlafenServiceResult<bool>> CancelImportSessionAsync(int id)
      {
         try
         {
            using (SqlConnection connection = SysConnection)
            {
               await connection.OpenAsync();
               TWISession session = await connection.QuerySingleOrDefaultAsync<TWISession>($@"SELECT * FROM __TWISession__  WHERE Id = {id}");
               if (session == null)
               {
                  return new LanlafenServiceResult<bool>(false, "");
               }
               if (session.Status == TWISessionStatus.PausedOnValidaion)
               {
                  // Success depends only on the ExceptionString of UpdateTWSession's result. A
                  // non-empty text is passed back to the caller as the failure.
                  var r = await UpdateTWSession(session.Id, 100, "", TWISessionStage.None, TWISessionStatus.Canceled);
                  if (!string.IsNullOrEmpty(r.ExceptionString))
                  {
                     return new LanlafenServiceResult<bool>(false, r.ExceptionString);
                  }
                  else
                  {
                     return new LanlafenServiceResult<bool>(true, "");
                  }
               }
               else if (session.Status != TWISessionStatus.Running)
               {
                  return new LanlafenServiceResult<bool>(false, "این جلسه در حال اجرا نیست.");
               }
               else
               {
                  // Passing session.Progress keeps the stored progress value unchanged while the
                  // status moves to Canceling.
                  var r = await UpdateTWSession(session.Id, session.Progress, "", TWISessionStage.None, TWISessionStatus.Canceling);
                  if (!string.IsNullOrEmpty(r.ExceptionString))
                  {
                     return new LanlafenServiceResult<bool>(false, r.ExceptionString);
                  }
                  else
                  {
                     return new LanlafenServiceResult<bool>(true, "");
                  }
               }
            }
         }
         catch (Exception ex)
         {
            return new LanlafenServiceResult<bool>(false, ex.ToString());
         }
      }
      /// <summary>
      /// Packs a project into tip-{Id}.zip in the temp folder and returns that path. It writes the
      /// project loaded by GetImportProjectAsync as project.json into a work folder, adds an
      /// optional copy of the sample file, zips the folder and then removes it. A failed load is
      /// passed back with its error text.
      /// </summary>
      public async Task<LanlafenServiceResult<string>> SaveImportProjectAsync(int projectId, string sampleInputFileName)
      {

         try
         {
            var r1 = await GetImportProjectAsync(projectId);
            if (!string.IsNullOrEmpty(r1.ExceptionString))
            {
               return new LanlafenServiceResult<string>(null, r1.ExceptionString);
            }
            var project = r1.Result;
            string temFilesPath = Path.GetTempPath();
            // Save the project file
            string projFolder = Path.Combine(temFilesPath, project.Id.ToString());
            // A work folder left from an earlier run is removed first. If that fails, a randomly
            // named folder is used instead; if that one also exists and cannot be deleted, the
            // exception goes to the outer catch.
            if (Directory.Exists(projFolder))
            {
               try
               {
                  Directory.Delete(projFolder, true);
               }
               catch
               {
                  Random rnd = new Random(DateTime.Now.Millisecond);
                  projFolder = Path.Combine(temFilesPath, rnd.Next().ToString());
                  if (Directory.Exists(projFolder))
                  {
                     Directory.Delete(projFolder, true);
                  }
               }
            }
            Directory.CreateDirectory(projFolder);
            File.WriteAllText(Path.Combine(projFolder, "project.json"), JsonConvert.SerializeObject(project));
            if (!string.IsNullOrEmpty(sampleInputFileName))
            {
               // The sample file is copied as SampleFile with its original extension. The work
               // folder was just created empty, so the copy does not meet an existing target.
               File.Copy(sampleInputFileName, Path.Combine(projFolder, "SampleFile" + Path.GetExtension(sampleInputFileName)));
            }
            string newFileName = Path.Combine(temFilesPath, $"tip-{project.Id}.zip");
            // An existing archive is deleted first, because ZipFile.CreateFromDirectory throws if
            // the destination file already exists.
            if (File.Exists(newFileName))
            {
               File.Delete(newFileName);
            }
            // By default CreateFromDirectory stores the folder's contents at the root of the
            // archive, not the folder itself.
            ZipFile.CreateFromDirectory(projFolder, newFileName);
            try
            {
               // The zip is already written at this point, so a failure to remove the work folder
               // is ignored and the path is still returned.
               Directory.Delete(projFolder, true);
            }
            catch { }
            return new LanlafenServiceResult<string>(newFileName, "");
         }
         catch (Exception ex)
         {
            return new LanlafenServiceResult<string>(null, ex.ToString());
         }
      }
   }
}
