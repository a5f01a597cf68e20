using Dapper;
using Microsoft.Extensions.Configuration;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.Linq;
using MinoTo;

namespace BaseServices
{
	public partial class WSDataAccessLayer : SysDataAccessLayer, IWSDataAccessLayer
	{
		public PaginatedStringArrayData LookupCustomers(SqlConnection connection, string searchTerm, int notType, int fpId, int active, int userId, out string exceptionStr)
		{
			exceptionStr = "";

			// Admins get userId -1, which the query treats as "no per-user restriction" and so
			// returns all customers of the fiscal period.
			if (IsAdmin(userId))
				userId = -1;
			else
			{
				// If no customer in this period is assigned to any user, restriction is switched
				// off for everyone, so a non-admin then sees all customers too.
				int? isChargeUser = connection.QueryFirstOrDefault<int?>($"SELECT TOP 1 CustomerId FROM __CustomerAndUser__ WHERE FPId = {fpId}");
				if (isChargeUser == null)
					userId = -1;
			}

			int wsNotType = notType;
			int wsActive = active;

			// Null, blank and "*" all become an empty term, which drops the whole LIKE block and
			// lists every customer matching the other filters.
			if (searchTerm == null)
				searchTerm = "";
			searchTerm = searchTerm.Trim();
			// The term is converted before the "*" check, so the conversion must leave "*"
			// unchanged for the wildcard to keep working.
			searchTerm = _codepageService.toLanlafen(searchTerm);
			if (searchTerm == "*")
				searchTerm = "";

			// A second form of the term with its digits converted is searched alongside the first,
			// so a number typed in either digit form matches stored text in either form.
			string arabicSearchTerm = _codepageService.numsToLanlafen(searchTerm);

			// Only fpId, notType, active and userId are interpolated; being ints they cannot carry
			// quotes. The search terms go in as parameters.
			string sql = @"SELECT
                    Id AS [کد],
                    Name AS [نام], 
                    SubscriptionNo AS [شماره اشتراک],
                    Credit AS [اعتبار],
                    Discount1 AS [درصد تخفيف نقدي],
                    Discount2 AS [درصد تخفيف غيرنقدي],
                    PhoneNo AS [تلفن],
                    MobileNo AS [تلفن همراه],
                    FaxNo AS [فکس],
                    EcCode AS [کد اقتصادي],
                    Address AS [آدرس],
                    Email AS [آدرس اينترنت],
                    CDesc AS [توضيح],
                    GroupName AS [نام گروه],
                    Province AS [استان],
                    City AS [شهر],
                    Zone AS [منطقه]
					FROM __Customer__ WHERE Id <> 0 " +
				$"AND FPId = {fpId} " +
				$"AND ( Type <> {wsNotType} OR  {wsNotType} = -1 ) " +
				$"AND ( Active = {wsActive}  OR  {wsActive} = -1 ) " +
				$"AND ( {userId} = -1 OR ({userId} <> -1 AND (Id IN (SELECT CustomerId FROM __CustomerAndUser__ WHERE UserId = {userId} AND FPId = {fpId}) ) ) ) ";
			// Each column is matched as a substring against both forms of the term; the clauses
			// are joined by OR, so the last one must not end with OR.
			if (searchTerm != "")
			{
				sql += " AND (";
				sql += " (Id LIKE '%' + @searchTerm + '%' OR Id LIKE '%' + @arabicSearchTerm + '%') OR ";
				sql += " (Name LIKE '%' + @searchTerm + '%' OR Name LIKE '%' + @arabicSearchTerm + '%') OR ";
				sql += " (SubscriptionNo LIKE '%' + @searchTerm + '%' OR SubscriptionNo LIKE '%' + @arabicSearchTerm + '%') OR ";
				sql += " (PhoneNo LIKE '%' + @searchTerm + '%' OR PhoneNo LIKE '%' + @arabicSearchTerm + '%') OR ";
				sql += " (MobileNo LIKE '%' + @searchTerm + '%' OR MobileNo LIKE '%' + @arabicSearchTerm + '%') OR ";
				sql += " (FaxNo LIKE '%' + @searchTerm + '%' OR FaxNo LIKE '%' + @arabicSearchTerm + '%') OR ";
				sql += " (EcCode LIKE '%' + @searchTerm + '%' OR EcCode LIKE '%' + @arabicSearchTerm + '%') OR ";
				sql += " (Address LIKE '%' + @searchTerm + '%' OR Address LIKE '%' + @arabicSearchTerm + '%') OR ";
				sql += " (Email LIKE '%' + @searchTerm + '%' OR Email LIKE '%' + @arabicSearchTerm + '%') OR ";
				sql += " (CDesc LIKE '%' + @searchTerm + '%' OR CDesc LIKE '%' + @arabicSearchTerm + '%') OR ";
				sql += " (GroupName LIKE '%' + @searchTerm + '%' OR GroupName LIKE '%' + @arabicSearchTerm + '%') OR ";
				sql += " (Province LIKE '%' + @searchTerm + '%' OR Province LIKE '%' + @arabicSearchTerm + '%') OR ";
				sql += " (City LIKE '%' + @searchTerm + '%' OR City LIKE '%' + @arabicSearchTerm + '%') OR ";
				sql += " (Zone LIKE '%' + @searchTerm + '%' OR Zone LIKE '%' + @arabicSearchTerm + '%') ";
				sql += " )";
			}
			sql += " ORDER BY Id";

			try
			{
				using (var da = new SqlDataAdapter(sql, connection))
				{
					// Both parameters are always added, even when the LIKE block is absent and the
					// query does not use them.
					da.SelectCommand.Parameters.Add("@searchTerm", SqlDbType.VarChar).Value = searchTerm;
					da.SelectCommand.Parameters.Add("@arabicSearchTerm", SqlDbType.VarChar).Value = arabicSearchTerm ?? "";
					using (var dt = new DataTable())
					{
						da.Fill(dt);

						List<string[]> sra = new List<string[]>();
						// Indexes are the column positions in the SELECT list above; adding,
						// removing or reordering a selected column shifts every later index, so
						// both must change together.
						int iIndex = 0; //Id
						int iNameIndex = ++iIndex; //Name
						int iSubscriptionNoIndex = ++iIndex;    //SubscriptionNo
						int iCreditIndex = ++iIndex;    //Credit
						int iDiscount1Index = ++iIndex; //Discount1
						int iDiscount2Index = ++iIndex; //Discount2
						int iPhoneNoIndex = ++iIndex;   //PhoneNo
						int iMobileNoIndex = ++iIndex;  //MobileNo
						int iFaxNoIndex = ++iIndex;     //FaxNo
						int iEcCodeIndex = ++iIndex;    //EcCode
						int iAddressIndex = ++iIndex;   //Address
						int iEmailIndex = ++iIndex;     //Email
						int iCDescIndex = ++iIndex;     //CDesc
						int iGroupNameIndex = ++iIndex; //GroupName
						int iProvinceIndex = ++iIndex;  //Province
						int iCityIndex = ++iIndex;      //City
						int iZoneIndex = ++iIndex;      //Zone
                        // Credit is shown with group separators and no decimals, discounts with
                        // two decimals, e.g. 1234567 gives "1,234,567" and 12.5 gives "12.50", in
                        // the current culture.
                        string sFormat = "{0:n0}";
                        string dFormat = "{0:n2}";
						foreach(DataRow row in dt.Rows)
						{
							sra.Add(
								new string[]{
									row[iIndex].ToString(),//کد
									_codepageService.fromLanlafen(row[iNameIndex].ToString()),
									row[iSubscriptionNoIndex].ToString(),
                                    string.Format(sFormat, row[iCreditIndex]),
                                    string.Format(dFormat, row[iDiscount1Index]),
                                    string.Format(dFormat, row[iDiscount2Index]),
                                    _codepageService.fromLanlafen(row[iPhoneNoIndex].ToString()),
									_codepageService.fromLanlafen(row[iMobileNoIndex].ToString()),
                                    _codepageService.fromLanlafen(row[iFaxNoIndex].ToString()),
									_codepageService.fromLanlafen(row[iEcCodeIndex].ToString()),
									_codepageService.fromLanlafen(row[iAddressIndex].ToString()),
                                    row[iEmailIndex].ToString(),
                                    _codepageService.fromLanlafen(row[iCDescIndex].ToString()),
                                    _codepageService.fromLanlafen(row[iGroupNameIndex].ToString()),
                                    _codepageService.fromLanlafen(row[iProvinceIndex].ToString()),
                                    _codepageService.fromLanlafen(row[iCityIndex].ToString()),
                                    _codepageService.fromLanlafen(row[iZoneIndex].ToString())
                                });
						}

						// All rows are returned as one page, so TotalDataSize equals the row count
						// and the page index is always 0.
						var psa = new PaginatedStringArrayData
						{
							TotalDataSize = sra.Count,
							CurrentPageIndex = 0,
							Data = sra.ToArray()
						};
						return psa;
					}
				}
			}
			catch (Exception e)
			{
				// On failure the caller gets null and the full SQL text with the exception, for
				// logging.
				exceptionStr = "sql= " + sql + " " + Environment.NewLine + "exception: " + e.ToString();
				return null;
			}
		}

		public string WebshellClientUrl
		{
			get
			{
				// GetSection never returns null in Microsoft.Extensions.Configuration, so a
				// missing section ends at the empty-value check below.
				var section = _configService.GetSection("ClientConnectivity");
				if (section == null)
					return null;
				var url = section.GetValue<string>("WebShellUrl");
				if (string.IsNullOrEmpty(url))
					return null;

				return url;
			}
		}

		public string CartableClientUrl
		{
			get
			{
				var section = _configService.GetSection("ClientConnectivity");
				if (section == null)
					return null;
				var url = section.GetValue<string>("CartableUrl");
				if (string.IsNullOrEmpty(url))
					return null;

				return url;
			}
		}

		public string DashboardClientUrl
		{
			get
			{
				var section = _configService.GetSection("ClientConnectivity");
				if (section == null)
					return null;
				var url = section.GetValue<string>("DashboardUrl");
				if (string.IsNullOrEmpty(url))
					return null;

				return url;
			}
		}

		public string CalendarClientUrl
		{
			get
			{
				var section = _configService.GetSection("ClientConnectivity");
				if (section == null)
					return null;
				var url = section.GetValue<string>("CalendarUrl");
				if (string.IsNullOrEmpty(url))
					return null;

				return url;
			}
		}

		public string GetDatabaseVersion(int workspaceId, out string exceptionStr)
		{
			exceptionStr = "";
			// exceptionStr is reset and then overwritten by GetWorkspaceInfo, whose message is
			// kept in the ws == null branch.
			WorkSpace ws = GetWorkspaceInfo(workspaceId, out exceptionStr);
			if (ws != null)
			{
				using (SqlConnection connection = GetConnection(ws, false))
				{
					try
					{
						connection.Open();
						// Returns null when the version table has no rows.
						string dbVersion = connection.QueryFirstOrDefault<string>("SELECT Version FROM __Version__");
						return dbVersion;
					}
					catch(Exception e)
					{
						exceptionStr = e.ToString();
						return null;
					}
				}
			}
			else
			{
				exceptionStr = "GetDatabaseVersion : ws == null " + exceptionStr;
				return null;
			}
		}

		//نسخه وب آپدیت فعلی را برمی گرداند
		public string GetWebXmlVersion(int workspaceId, out string exceptionStr)
		{
			exceptionStr = "";
			WorkSpace ws = GetWorkspaceInfo(workspaceId, out exceptionStr);
			if (ws != null)
			{
				using (SqlConnection connection = GetConnection(ws, false))
				{
					try
					{
						connection.Open();
						// The latest import is the one with the highest Id; null when no import
						// exists.
						string webVersion = connection.QueryFirstOrDefault<string>("SELECT TOP 1 WebVersion FROM __URWebImportHistory__ ORDER BY Id DESC");
						return webVersion;
					}
					catch (Exception)
					{
						// Any query failure yields the fixed version "98" and leaves exceptionStr
						// empty, unlike the other methods here.
						return "98";
					}
				}
			}
			else
			{
				exceptionStr = "GetWebXmlVersion : ws == null " + exceptionStr;
				return null;
			}
		}

		public DateTime GetWebXmlDateTime(int workspaceId, out string exceptionStr)
		{
			exceptionStr = "";
			WorkSpace ws = GetWorkspaceInfo(workspaceId, out exceptionStr);
			if (ws != null)
			{
				using (SqlConnection connection = GetConnection(ws, false))
				{
					try
					{
						connection.Open();
						URWebImportHistory impHist = connection.QueryFirstOrDefault<URWebImportHistory>("SELECT TOP 1 * FROM __URWebImportHistory__ ORDER BY Id DESC");
						// With no import row, or on any failure, the current time is returned, so
						// callers cannot tell it from a real import time.
						if (impHist == null) return DateTime.Now;
						// WDate holds the day and WTime the time of day; only hour, minute and
						// second are combined, dropping any fractional seconds.
						DateTime d = impHist.WDate.Date;
						d = d.AddHours(impHist.WTime.Hour);
						d = d.AddMinutes(impHist.WTime.Minute);
						d = d.AddSeconds(impHist.WTime.Second);
						return d;
					}
					catch(Exception ex)
					{
						exceptionStr = "GetWebXmlVersion : " + ex.ToString();
						return DateTime.Now;
					}
				}
			}
			else
			{
				exceptionStr = "GetWebXmlVersion : ws == null " + exceptionStr;
				return DateTime.Now;
			}
		}

		public bool PushWebXMLDateTimeForeward(int workspaceId, out string exceptionStr)
		{
			exceptionStr = "";
			WorkSpace ws = GetWorkspaceInfo(workspaceId, out exceptionStr);
			if (ws != null)
			{
				using (SqlConnection connection = GetConnection(ws, false))
				{
					try
					{
						connection.Open();
						URWebImportHistory impHist = connection.QueryFirstOrDefault<URWebImportHistory>("SELECT TOP 1 * FROM __URWebImportHistory__ ORDER BY Id DESC");
						if (impHist == null) return false;
						// Moves the latest import time one second forward. AddSeconds on a
						// DateTime does not roll over into WDate, so 23:59:59 becomes 00:00:00 of
						// the next day while WDate stays the same.
						connection.Execute("UPDATE __URWebImportHistory__ SET WTime = @WTime WHERE Id = @Id", new { WTime = impHist.WTime.AddSeconds(1), Id = impHist.Id });
						return true;
					}
					catch (Exception ex)
					{
						exceptionStr = "PushWebXMLDateTimeForeward : " + ex.ToString();
						return false;
					}
				}
			}
			else
			{
				exceptionStr = "GetWebXmlVersion : ws == null " + exceptionStr;
				// A missing workspace reports true here, while a missing import row reports false.
				return true;
			}
		}
        
        public URWebChangeLog[] GetReportsWebChangeLog(int workspaceId, out string exceptionStr)
		{
			exceptionStr = "";
			WorkSpace ws = GetWorkspaceInfo(workspaceId, out exceptionStr);
			if (ws != null)
			{
				using (SqlConnection connection = GetConnection(ws, false))
				{
					try
					{
						connection.Open();
						URWebChangeLogTable[] table = connection.Query<URWebChangeLogTable>("SELECT * FROM __URWebChangeLog__ ORDER BY WebVersion DESC").ToArray();
						PersianCalendar perCal = new PersianCalendar();
						List<URWebChangeLog> logs = new List<URWebChangeLog>();
						foreach (URWebChangeLogTable tl in table)
						{
							logs.Add(new URWebChangeLog
							{
								Id = tl.Id,
								ItemDate = string.Format("{0:D4}-{1:D2}-{2:D2}", perCal.GetYear(tl.ItemDate), perCal.GetMonth(tl.ItemDate), perCal.GetDayOfMonth(tl.ItemDate)),
								WebVersion = tl.WebVersion,
								Description = _codepageService.fromLanlafen(tl.Description),
								System = _codepageService.fromLanlafen(tl.System),
								XMLFileName = tl.XMLFileName,
								Author = _codepageService.fromLanlafen(tl.Author),
							});
						}

						return logs.ToArray();
					}
					catch
					{
						// Any failure returns an empty array with no exception text, while a
						// missing workspace returns null.
						return new URWebChangeLog[0];
					}
				}
			}
			else
			{
				exceptionStr = "GetReportsWebChangeLog : ws == null " + exceptionStr;
				return null;
			}
		}

		/// <summary>
		/// Creates the default alert columns only for a user who has none at all; a user who has
		/// any column, even with all alerts off, gets an empty array and nothing is inserted.
		/// </summary>
		private CalendarEventsSource[] AddDefaultCalendarEventSourcesForUser(IDbConnection dbConnection, int userId, out string exceptionStr)
		{
			exceptionStr = "";
			try
			{
				var eventsSources = dbConnection.Query<CalendarEventsSource>("SELECT src.* FROM  __CalendarEventsSource__ src " +
							 $"WHERE src.Id IN(SELECT clmn.EventsSourceId FROM __CalendarEventsUserColumn__ clmn WHERE clmn.UserId ={userId}) ").ToArray();
				if (eventsSources.Length != 0)
					return new CalendarEventsSource[0];

				// The default calendar is the row with Id 0; without it no columns are created.
				int? defaultCalendarId = dbConnection.QueryFirstOrDefault<int?>("SELECT Id FROM __CalendarEvents__ WHERE Id = 0");
				if (defaultCalendarId == null)
				{
					exceptionStr = "تقویم پیش فرض وجود ندارد";
					return new CalendarEventsSource[0];
				}
				CalendarEventsSource[] defaultCalendarEventsSources = dbConnection.Query<CalendarEventsSource>(@"SELECT * FROM __CalendarEventsSource__ WHERE DefGroup = 1 ORDER BY Id").ToArray();
				if (defaultCalendarEventsSources.Length == 0)
				{
					exceptionStr = "شرکت باید حذف پرس و جو شود.";
					return new CalendarEventsSource[0];
				}
				// Column Ids are the 1-based position of the source in the Id-ordered default
				// list, counted even for sources the user cannot use, so a source keeps the same
				// column Id for every user.
				int counter = 0;
				foreach (CalendarEventsSource source in defaultCalendarEventsSources)
				{
					++counter;
					if (CanUseSource(dbConnection, userId, source))
					{

						CalendarEventsUserColumn alarmUserColumn = dbConnection.QueryFirstOrDefault<CalendarEventsUserColumn>(
							$"SELECT * FROM __CalendarEventsUserColumn__ WHERE CalendarId = {defaultCalendarId} AND UserId = {userId} AND Id = {counter}");
						// The existence check keeps repeated calls from inserting duplicate
						// columns.
						if (alarmUserColumn == null)
						{
							dbConnection.Execute("INSERT INTO __CalendarEventsUserColumn__ ( [CalendarId], [UserId], [Id], [EventsSourceId], [AggFuncCallType], [ColumnName], [AlertType]) VALUES (" + Environment.NewLine +
													"" + defaultCalendarId + ",  -- CalendarId" + Environment.NewLine +
													userId + ",  -- UserId" + Environment.NewLine +
													counter + ",  -- Id" + Environment.NewLine +
													source.Id + ",  -- EventsSourceId" + Environment.NewLine +
													(int)(source.DefAggFuncCallType) + ",  -- AggFuncCallType" + Environment.NewLine +
													"@ColumnName,  -- ColumnName" + Environment.NewLine +
													source.DefAlertType + " -- AlertType" + Environment.NewLine +
												")", new { ColumnName = source.Name });
						}
					}
				}

				// Only columns with a non-zero AlertType are returned, matching the alert query in
				// GetTodayAlerts.
				return dbConnection.Query<CalendarEventsSource>("SELECT src.* FROM  __CalendarEventsSource__ src " +
							 $"WHERE src.Id IN(SELECT clmn.EventsSourceId FROM __CalendarEventsUserColumn__ clmn WHERE clmn.UserId ={userId} AND clmn.AlertType <> 0) ").ToArray();
			}
			catch (Exception ex2)
			{
				exceptionStr = ex2.ToString();
			}

			return new CalendarEventsSource[0];
		}

		public CalendarEventFunctionOutput[] GetTodayAlerts(int workspaceId, int userId, int fpId, out string exceptionStr)
		{
			WorkSpace ws = GetWorkspaceInfo(workspaceId, out exceptionStr);
			if (ws != null)
			{
				using (SqlConnection connection = GetConnection(ws, false))
				{
					try
					{
						connection.Open();
						
						CalendarEventsSource[] eventsSources = connection.Query<CalendarEventsSource>("SELECT src.* FROM  __CalendarEventsSource__ src " +
							 $"WHERE src.Id IN(SELECT clmn.EventsSourceId FROM __CalendarEventsUserColumn__ clmn WHERE clmn.UserId ={userId} AND clmn.AlertType <> 0) ").ToArray();

						// The defaults are tried only when the user has no active alert columns.
						if (eventsSources.Length == 0)
							eventsSources = AddDefaultCalendarEventSourcesForUser(connection, userId, out exceptionStr);

						List<CalendarEventFunctionOutput> outputs = new List<CalendarEventFunctionOutput>();
						foreach (CalendarEventsSource eventsSource in eventsSources)
						{
							if (CanUseSource(connection, userId, eventsSource))
							{
								// DbId 0 sources run on the workspace's own connection; others
								// open a second connection to the other database.
								if (eventsSource.DbId == 0)
								{
									CalendarEventFunctionOutput[] events = connection.Query<CalendarEventFunctionOutput>(
																						"SELECT @EventSourceName AS [EventSourceName], fnc.[رويداد] AS [EventText], fnc.[مبلغ/مقدار] AS [Amount], fnc.[ساعت] AS [ETime], fnc.[SysId], fnc.[FormId], fnc.[SubFormId], fnc.[UserReportId], fnc.[UserReportKeyParamId], fnc.[UserReportKeyParamId2], fnc.[EntityFPId], fnc.[EntityId], fnc.[EntityId2] " +
																						$" FROM dbo.{eventsSource.FuncName}(DATEADD(dd, DATEDIFF(dd, 0, getdate()), 0), {fpId}, {userId}) fnc",
																						new { EventSourceName = eventsSource.Name }
																					).ToArray();
									if (events.Length != 0)
									{
										foreach (CalendarEventFunctionOutput evFncOut in events)
										{
											evFncOut.EventSourceName = _codepageService.fromLanlafen(evFncOut.EventSourceName);
											evFncOut.EventText = _codepageService.fromLanlafen(evFncOut.EventText);
											evFncOut.Command = _PrepareCommandToShowSysForm(connection, (int) evFncOut.SysId, evFncOut.FormId, (int) LanlafenType.Normal, fpId, evFncOut.EntityId, evFncOut.EntityId2);
										}
										outputs.AddRange(events);
									}
								}
								else
								{
									using (SqlConnection otherWorkSpConnection = GetConnection(ws, true))
									{
										CalendarEventFunctionOutput[] events = otherWorkSpConnection.Query<CalendarEventFunctionOutput>(
																						"SELECT @EventSourceName AS [EventSourceName], fnc.[رويداد] AS [EventText], fnc.[مبلغ/مقدار] AS [Amount], fnc.[ساعت] AS [ETime], fnc.[SysId], fnc.[FormId], fnc.[SubFormId], fnc.[UserReportId], fnc.[UserReportKeyParamId], fnc.[UserReportKeyParamId2], fnc.[EntityFPId], fnc.[EntityId], fnc.[EntityId2] " +
																						$" FROM dbo.{eventsSource.FuncName}(DATEADD(dd, DATEDIFF(dd, 0, getdate()), 0), {fpId}, {userId}) fnc",
																						new { EventSourceName = eventsSource.Name }
																					).ToArray();
										if (events.Length != 0)
										{
											foreach (CalendarEventFunctionOutput evFncOut in events)
											{
												evFncOut.EventSourceName = _codepageService.fromLanlafen(evFncOut.EventSourceName);
												evFncOut.EventText = _codepageService.fromLanlafen(evFncOut.EventText);
												// Commands are prepared on the main connection even
												// when the events came from the other database.
												evFncOut.Command = _PrepareCommandToShowSysForm(connection, (int) evFncOut.SysId, evFncOut.FormId, (int) LanlafenType.Normal, fpId, evFncOut.EntityId, evFncOut.EntityId2);
											}
											outputs.AddRange(events);
										}
									}
								}
							}
						}

						return outputs.ToArray();
					}
					catch (Exception e)
					{
						exceptionStr = e.ToString();
						return null;
					}
				}
			}
			else
			{
				exceptionStr = "GetTodayAlerts : ws == null " + exceptionStr;
				return null;
			}
		}
	}
}
