/*
 * Reads client URL settings from the "ClientConnectivity" configuration section and reads version
 * data, web import history, the change log and today's calendar alerts from a workspace database.
 * Each database method resolves the workspace with GetWorkspaceInfo, opens a connection from
 * GetConnection and queries it with Dapper. Errors go back through the out exceptionStr instead of
 * being thrown. GetTodayAlerts calls AddDefaultCalendarEventSourcesForUser when the user has no
 * active alert columns. Stored text goes through _codepageService.fromLanlafen before it is
 * returned.
 */
using Dapper;
using Microsoft.Extensions.Configuration;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.Linq;
using MinoTo;
using BaseServices.Repository.Contract;

namespace BaseServices
{
	public partial class WSDataAccessLayer : SysDataAccessLayer, IWSDataAccessLayer
	{
		/// <summary>
		/// A missing section and a null or empty WebShellUrl both give null, so callers test one
		/// value for "not configured"; the three properties below follow the same pattern with
		/// their own keys.
		/// </summary>
		public string WebshellClientUrl
		{
			get
			{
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

		/// <summary>
		/// QueryFirstOrDefault returns null when __Version__ has no rows, so null can mean an empty
		/// table as well as a failure.
		/// </summary>
		public string GetDatabaseVersion(int workspaceId, out string exceptionStr)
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
						return connection.QueryFirstOrDefault<string>("SELECT Version FROM __Version__");
					}
					catch(Exception e)
					{
						// Connection and query failures give null plus the full exception text;
						// nothing is thrown to the caller.
						exceptionStr = e.ToString();
						return null;
					}
				}
			}
			else
			{
				// Any lookup error that GetWorkspaceInfo put in exceptionStr is kept after the
				// prefix.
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
						// Takes the import row with the highest Id; an empty history table gives
						// null.
						return connection.QueryFirstOrDefault<string>("SELECT TOP 1 WebVersion FROM __URWebImportHistory__ ORDER BY Id DESC");
					}
					catch (Exception)
					{
						// On any failure this returns the fixed "98" and leaves exceptionStr
						// empty.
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

		/// <summary>
		/// Builds the result from the date part of WDate plus the hour, minute and second of WTime,
		/// so fractions of a second are dropped; a WTime of 14:05:09.7 adds 14 h, 5 min and 9 s to
		/// midnight of WDate.
		/// </summary>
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
						// An empty history and every failure path return the current local time
						// rather than a marker value.
						if (impHist == null) return DateTime.Now;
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

		/// <summary>
		/// Moves WTime of the newest import row one second later, so a later GetWebXmlDateTime
		/// returns a time one second later. Only WTime changes, so 23:59:59 becomes 00:00:00 and
		/// reads back as midnight of the same WDate.
		/// </summary>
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
						// With no history row nothing is updated and false is returned.
						if (impHist == null) return false;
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
				return true;
			}
		}
        
        /// <summary>
        /// Returns rows with the highest WebVersion first and turns each ItemDate into a
        /// Persian-calendar string of year, month and day padded to 4, 2 and 2 digits, so month 7
        /// becomes "07".
        /// </summary>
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
						// Any failure gives an empty array with exceptionStr left empty, while a
						// missing workspace gives null.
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
		/// Creates user columns from the default sources (DefGroup = 1) and returns the user's
		/// active sources, or an empty array on any early exit or error.
		/// </summary>
		private CalendarEventsSource[] AddDefaultCalendarEventSourcesForUser(IDbConnection dbConnection, int userId, out string exceptionStr)
		{
			exceptionStr = "";
			try
			{
				var eventsSources = dbConnection.Query<CalendarEventsSource>("SELECT src.* FROM  __CalendarEventsSource__ src " +
							 $"WHERE src.Id IN(SELECT clmn.EventsSourceId FROM __CalendarEventsUserColumn__ clmn WHERE clmn.UserId ={userId}) ").ToArray();
				// Any existing column stops the seeding, including columns with AlertType 0.
				// GetTodayAlerts calls this only when no active columns exist, so a user whose
				// columns are all AlertType 0 gets an empty array.
				if (eventsSources.Length != 0)
					return new CalendarEventsSource[0];

				// Calendar row Id 0 must exist, and its Id becomes the CalendarId of every
				// inserted column.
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
				// counter numbers the default sources in Id order from 1 and becomes the column
				// Id. It also advances for sources the user cannot use, so sources A, B and C with
				// B refused give columns 1 and 3.
				int counter = 0;
				foreach (CalendarEventsSource source in defaultCalendarEventsSources)
				{
					++counter;
					if (CanUseSource(dbConnection, userId, source))
					{

						// The lookup by calendar, user and column Id keeps a repeated run from
						// inserting a second row with the same Id.
						CalendarEventsUserColumn alarmUserColumn = dbConnection.QueryFirstOrDefault<CalendarEventsUserColumn>(
							$"SELECT * FROM __CalendarEventsUserColumn__ WHERE CalendarId = {defaultCalendarId} AND UserId = {userId} AND Id = {counter}");
						if (alarmUserColumn == null)
						{
							// Each value sits on its own line because the "--" SQL comment runs to
							// the end of the line; without the Environment.NewLine breaks the
							// later values would be commented out. Only ColumnName is bound as a
							// parameter.
							dbConnection.Execute("INSERT INTO __CalendarEventsUserColumn__ ( [CalendarId], [UserId], [Id], [EventsSourceId], [AggFuncCallType], [ColumnName], [AlertType]) VALUES (" + Environment.NewLine +
													"" + defaultCalendarId + ",  -- CalendarId" + Environment.NewLine +
													userId + ",  -- UserId" + Environment.NewLine +
													counter + ",  -- Id" + Environment.NewLine +
													source.Id + ",  -- EventsSourceId" + Environment.NewLine +
													source.DefAggFuncCallType + ",  -- AggFuncCallType" + Environment.NewLine +
													"@ColumnName,  -- ColumnName" + Environment.NewLine +
													source.DefAlertType + " -- AlertType" + Environment.NewLine +
												")", new { ColumnName = source.Name });
						}
					}
				}

				// Re-reading only columns with AlertType <> 0 leaves out sources seeded with a
				// DefAlertType of 0.
				return dbConnection.Query<CalendarEventsSource>("SELECT src.* FROM  __CalendarEventsSource__ src " +
							 $"WHERE src.Id IN(SELECT clmn.EventsSourceId FROM __CalendarEventsUserColumn__ clmn WHERE clmn.UserId ={userId} AND clmn.AlertType <> 0) ").ToArray();
			}
			catch (Exception ex2)
			{
				exceptionStr = ex2.ToString();
			}

			// Reached only after an exception.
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

						// Seeding errors are written to exceptionStr, but processing continues, so
						// a result can come back with exceptionStr set.
						if (eventsSources.Length == 0)
							eventsSources = AddDefaultCalendarEventSourcesForUser(connection, userId, out exceptionStr);

						List<CalendarEventFunctionOutput> outputs = new List<CalendarEventFunctionOutput>();
						foreach (CalendarEventsSource eventsSource in eventsSources)
						{
							// CanUseSource is checked again for every source when alerts are read.
							if (CanUseSource(connection, userId, eventsSource))
							{
								// Sources with DbId 0 call their table-valued function on the
								// workspace connection; other sources use GetConnection(ws, true).
								// The function receives today at midnight (DATEADD over DATEDIFF
								// strips the time from getdate()), then fpId and userId.
								if (eventsSource.DbId == 0)
								{
									// The AS aliases map the function's Persian column names onto
									// the output properties, and the source name is bound as
									// @EventSourceName.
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
											// SysId is cast to int for the form command, which is
											// built on the main workspace connection.
											evFncOut.Command = _PrepareCommandToShowSysForm(connection, (int) evFncOut.SysId, evFncOut.FormId, (int) LanlafenType.Normal, fpId, evFncOut.EntityId, evFncOut.EntityId2);
										}
										outputs.AddRange(events);
									}
								}
								else
								{
									// This connection is never opened explicitly; Dapper opens a
									// closed connection for the query and closes it afterwards.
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
												// The command still uses the main connection, not
												// otherWorkSpConnection, so form commands resolve
												// against the workspace database.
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
						// A failure in any source discards the alerts already collected and
						// returns null.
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
