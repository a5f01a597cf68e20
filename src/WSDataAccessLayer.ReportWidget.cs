/*
 * Adds a chart widget based on a user report to one user's web dashboard and stores all its
 * settings in the workspace database. GetReportChartData runs first to check the request, and any
 * message or validation error stops the method before anything is written. The report's column
 * metadata then supplies the horizontal axis caption and the stored names of the vertical fields.
 * The method makes sure the target page exists, creating page 0 on demand, and assigns the
 * widget's Id and order. It then inserts the widget row, its parameter, vertical-field, filter and
 * sort rows, and last the page link. Exceptions are not thrown to the caller; they come back as a
 * failed result holding the exception text.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using System.Security.Cryptography;
using MinoTo;
using BaseServices.Repository.Contract;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using System.IO.Compression;
using ClosedXML.Excel;
using System.Net.Mail;
using MailKit;
using MailKit.Net.Smtp;
using MimeKit;
using TadbirCodePageServices;
using TadbirColumnMetaInfo = MinoTo.LanlafenColumnMetaInfo;
namespace BaseServices
{
    /// <summary>
    /// Provide interface to access web services relative storage tasks, like authentication verification
    /// e.g login checks and ...
    /// </summary>
    public partial class WSDataAccessLayer : SysDataAccessLayer, IWSDataAccessLayer
    {
        #region Web Dashboards

        /// <summary>
        /// On success the result holds the inserted widget and an empty message; on failure it
        /// holds null and the reason. horizColumnFieldNo2 set to -1 means there is no second
        /// horizontal column, and verticalColumnFieldNos holds field numbers as strings.
        /// </summary>
        public async Task<TadbirServiceResult<WebDashboardWidget>> AddUrReportWidgetToDatabase(int workspaceId, int fpId, int userId, int reportId, string[] paramValues, string[] filterExpressions, string[] sortExpressions,
        int horizColumnFieldNo, int horizColumnFieldNo2, ChartDateGroupingMethod dateGroupingMethod, string[] verticalColumnFieldNos, int pageId ,string title, string chartType)
        {
            // A metadata lookup that finds no matching column, a database error and any other
            // exception all end in the catch below.
            try
            {
                //Find the DbMetaData and the data types of vertical fields names etc, so that
                //respective vertical columns can be created in Web Gateway. THE ABOVE APPROACH IS
                //VALID FOR A READONLY SCENARIO  BUT, IF WRITING IS ALLOWD, THEN, THE VERITICAL COLUMNS AND MAYBE HORIZOTNAL COLUMNS AS WELL,
                //COULD BE CHANGED, WHICH MEANS, NEED TO UPDATE THE DASHBORAD SERVICE DATABASE WITH ACTUAL META DATA! 
                TadbirChartData data = this.GetReportChartData(workspaceId, fpId, userId, reportId, paramValues, filterExpressions, sortExpressions,
                horizColumnFieldNo, horizColumnFieldNo2, dateGroupingMethod, verticalColumnFieldNos, out string[] validationErrors, out string message);
                // The chart data is used here only as a check and its series are not stored; a
                // nonempty message from the report run returns before any database work.
                if (!string.IsNullOrEmpty(message))
                    return new TadbirServiceResult<WebDashboardWidget>(null, message);
                // The report's parameter validators object: the first of their messages is
                // returned. The chart data gives null when none objects.
                if (validationErrors != null && validationErrors.Length > 0)
                    return new TadbirServiceResult<WebDashboardWidget>(null, validationErrors[0]);

                // The widget tables are in the workspace's own database; the using declaration
                // disposes the connection when the try block ends.
                var workspace = await GetWorkspaceAsync(workspaceId, false);
                using SqlConnection conn = GetConnection(workspace, false);
                await conn.OpenAsync();
                var db = conn;
                // Returns every field of the stored procedure behind the report, in FieldNo order,
                // joined to its SQL type, size and format.
                var columnsInfo = await db.QueryAsync<TadbirColumnMetaInfo>(
                    $@"SELECT f.FieldName AS [Name],  
                    x.SqlDataType AS [SqlDataType], 
                    x.SqlDataSize AS [SqlDataSize], 
                    x.ColumnFormat AS [Format],  
                    f.FieldType AS [TadbirDataType], 
                    f.FieldLen AS [TadbirFieldLen],
                    f.Decimal1 AS [DecimalCount], 
                    f.FieldNo AS [FieldNo] 
                    FROM __UserTablesFields__ f  
                    INNER JOIN __URUserTablesFieldsEx__ x ON f.DbObjId = x.DbObjId AND f.FieldName = x.FieldName 
                    INNER JOIN __DbObj__ obj ON obj.DbObjId = f.DbObjId 
                    INNER JOIN __URReport__ r ON obj.ObjName = r.ProcName " +
                    $@"WHERE r.Id = {reportId} ORDER BY f.FieldNo"
                    );
                // The repeated lookups below all run against this in-memory list.
                var _columnsInfo = new List<TadbirColumnMetaInfo>(columnsInfo);
                // Single throws when the field number matches no column or more than one, which
                // ends in the catch; ?? turns a null name into an empty string.
                string axisText = _columnsInfo.Where(e => e.FieldNo == horizColumnFieldNo).Single().Name ?? "";
                // For a SQL datetime column, a suffix naming the grouping method is appended in
                // parentheses. Example: a datetime column named Date with Monthly gives "Date"
                // plus the monthly suffix. Grouping values without a case add nothing.
                if (_columnsInfo.Where(e => e.FieldNo == horizColumnFieldNo).Single().SqlDataType == "datetime")
                {
                    switch (dateGroupingMethod)
                    {
                        case ChartDateGroupingMethod.Daily: axisText += " (روزانه)"; break;
                        case ChartDateGroupingMethod.Monthly: axisText += " (ماهانه)"; break;
                        case ChartDateGroupingMethod.Weekly: axisText += " (هفتگی)"; break;
                        case ChartDateGroupingMethod.Quarterly: axisText += " (فصلی)"; break;
                    }
                }
                // Otherwise the second column's name is appended in parentheses. Example: a plain
                // column X and a datetime column Y with Daily give "X (Y)" plus the daily suffix.
                // Both columns share one dateGroupingMethod, so two datetime columns add the
                // suffix twice.
                if (horizColumnFieldNo2 != -1)
                {
                    axisText += $" ({_columnsInfo.Where(e => e.FieldNo == horizColumnFieldNo2).Single().Name})";
                    if (_columnsInfo.Where(e => e.FieldNo == horizColumnFieldNo2).Single().SqlDataType == "datetime")
                    {
                        switch (dateGroupingMethod)
                        {
                            case ChartDateGroupingMethod.Daily: axisText += " (روزانه)"; break;
                            case ChartDateGroupingMethod.Monthly: axisText += " (ماهانه)"; break;
                            case ChartDateGroupingMethod.Weekly: axisText += " (هفتگی)"; break;
                            case ChartDateGroupingMethod.Quarterly: axisText += " (فصلی)"; break;
                        }
                    }
                }
                // The page lookup matches both the user and the page id, so another user's page
                // with the same id is not found.
                WebDashboardPage page = await db.QueryFirstOrDefaultAsync<WebDashboardPage>(
                    $"SELECT * FROM __WebDashboardPage__ WHERE UserId = {userId} AND Id = {pageId}");

                if (page == null)
                {
                    // Only page 0 is created when it is missing, as a default page with order 0
                    // and layout "11". A missing page with any other id returns an error message
                    // and writes nothing.
                    if (pageId == 0)
                    {
                        page = new WebDashboardPage
                        {
                            UserId = userId,
                            Id = 0,
                            Title = "پیش\u200Cفرض",
                            PageOrder = 0,
                            LayoutType = "11",
                        };
                        await db.ExecuteAsync( 
                        @"INSERT INTO __WebDashboardPage__ ( [UserId], [Id], [Title], [PageOrder], [LayoutType]) VALUES (" + Environment.NewLine +
                        $"{page.UserId}, --UserId" + Environment.NewLine +
                        $"{page.Id}, --Id" + Environment.NewLine +
                        $"N'{page.Title}', --Title" + Environment.NewLine +
                        $"{page.PageOrder},-- PageOrder" + Environment.NewLine +
                        $"'{page.LayoutType}'-- LayoutType" + Environment.NewLine +
                        $" )");
                    }
                    else
                    {
                        return new TadbirServiceResult<WebDashboardWidget>(null, "برگه وجود ندارد");
                    }
                }
                // The widget Id is one more than the largest Id of any user's widget, or 1 when
                // the table is empty; COALESCE supplies the 0 for an empty table.
                int id = 1 + await db.QueryFirstAsync<int>(
                    "SELECT COALESCE((SELECT MAX(Id) FROM __WebDashboardWidget__) , 0)");
                // The order is one more than the highest WidgetOrder among widgets linked to this
                // user's pages, so a user's first widget gets 1. The new widget's own link row is
                // inserted last and is not counted here.
                int order = 1 + await db.QueryFirstAsync<int>(
                    $"SELECT COALESCE(MAX(WidgetOrder), 0) FROM __WebDashboardWidget__ WHERE Id IN (SELECT WidgetId FROM __WebDashboardPageWidget__ WHERE UserId = {userId})");
                // Apart from the caller's choices and the derived axis text, every option starts
                // at a fixed default. FPId is stored as 0, and the fpId argument is used only for
                // the chart data check. ColorField matches the first palette entry below.
                var widget = new WebDashboardWidget
                {
                    Id = id,
                    WidgetType = WDWidgetType.URChart,
                    WidgetOrder = order,
                    Title = title,
                    ReportId = reportId,
                    ChartType = chartType,
                    HorizColumnFieldNo = horizColumnFieldNo,
                    HorizColumnFieldNo2 = horizColumnFieldNo2,
                    ChartDateGroupingMethod = dateGroupingMethod,
                    HorizontalAxisText = axisText,
                    DiagramId = 0,
                    Shamsi = false,
                    YearInLegends = false,
                    OnlyCommitted = 0,
                    ShowCode = false,
                    Comparison = false,
                    NoPrice = false,
                    FormulaId = 0,
                    DrillDownId = 0,
                    BoundToPeriod = false,
                    FractionDigits = 0,
                    ColorField = 0xFF9C27B0,
                    FPId = 0,
                };
                // Title, ChartType and the axis text are passed as Dapper parameters. Numbers are
                // written directly into the SQL text, with booleans as 1 or 0 and enums as their
                // int values.
                await db.ExecuteAsync(
                    @"INSERT INTO __WebDashboardWidget__ ( [Id], [WidgetType], [WidgetOrder], [Title], [ReportId], [ChartType], [HorizColumnFieldNo], [HorizColumnFieldNo2], [ChartDateGroupingMethod], [HorizontalAxisText], [DiagramId], [Shamsi], [YearInLegends], [OnlyCommitted], [ShowCode], [Comparison], [NoPrice], [FormulaId], [DrillDownId], [BoundToPeriod], [FractionDigits], [ColorField], [FPId]) VALUES ( " + Environment.NewLine +
                    $"{widget.Id}, --Id" + Environment.NewLine +
                    $"{(int)widget.WidgetType}, --WidgetType" + Environment.NewLine +
                    $"{widget.WidgetOrder}, --WidgetOrder" + Environment.NewLine +
                    $"@Title, --Title" + Environment.NewLine +
                    $"{widget.ReportId}, --ReportId" + Environment.NewLine +
                    $"@ChartType, --ChartType" + Environment.NewLine +
                    $"{widget.HorizColumnFieldNo}, --HorizColumnFieldNo" + Environment.NewLine +
                    $"{widget.HorizColumnFieldNo2}, --HorizColumnFieldNo2" + Environment.NewLine +
                    $"{(int)widget.ChartDateGroupingMethod}, --ChartDateGroupingMethod" + Environment.NewLine +
                    $"@HorizontalAxisText, --HorizontalAxisText" + Environment.NewLine +
                    $"{widget.DiagramId}, --DiagramId" + Environment.NewLine +
                    $"{(widget.Shamsi ? 1 : 0)}, --Shamsi" + Environment.NewLine +
                    $"{(widget.YearInLegends ? 1 : 0)}, --YearInLegends" + Environment.NewLine +
                    $"{widget.OnlyCommitted}, --OnlyCommitted" + Environment.NewLine +
                    $"{(widget.ShowCode ? 1 : 0)}, --ShowCode" + Environment.NewLine +
                    $"{(widget.Comparison ? 1 : 0)}, --Comparison" + Environment.NewLine +
                    $"{(widget.NoPrice ? 1 : 0)}, --NoPrice" + Environment.NewLine +
                    $"{widget.FormulaId}, --FormulaId" + Environment.NewLine +
                    $"{widget.DrillDownId}, --DrillDownId" + Environment.NewLine +
                    $"{(widget.BoundToPeriod ? 1 : 0)}, --BoundToPeriod" + Environment.NewLine +
                    $"{widget.FractionDigits},-- FractionDigits" + Environment.NewLine +
                    $"{widget.ColorField},-- ColorField" + Environment.NewLine +
                    $"{widget.FPId}-- FPId" + Environment.NewLine +
                    $")",
                    new { widget.Title, widget.ChartType, widget.HorizontalAxisText });
                // Each parameter value gets one row, with position i stored as Id i + 1. Unlike
                // the filter and sort arrays, paramValues and verticalColumnFieldNos have no null
                // check, so a null array throws and ends in the catch.
                for (int i = 0; i < paramValues.Length; i++)
                {
                    await db.ExecuteAsync(
                        @"INSERT INTO __WebDashboardURChartParamValue__ ( WidgetId, Id, Value) VALUES (" + Environment.NewLine +
                        $"{id}, --WidgetId" + Environment.NewLine +
                        $"{i + 1}, --Id" + Environment.NewLine +
                        $"@Value-- Value" + Environment.NewLine +
                        $")",
                        new { Value = paramValues[i] });
                }
                // The eight-entry palette is applied to the vertical fields in order.
                long[] colors = new long[]
                {
                    0xFF9C27B0,
                    0xFFCE93D8,
                    0xFF7B1FA2,
                    0xFFAB47BC,
                    0xFFE1BEE7,
                    0xFF8E24AA,
                    0xFFBA68C8,
                    0xFF6A1B9A,
                };
                // Vertical field i gets Id i + 1 and color colors[i % 8], so the ninth field (i =
                // 8) reuses the first color. Its name is found by comparing FieldNo as text, and a
                // number missing from the report's columns makes Single throw. The inserts are
                // separate statements, so rows already written stay in place when a later step
                // throws.
                for (int i = 0; i < verticalColumnFieldNos.Length; i++)
                {
                    await db.ExecuteAsync(
                        @"INSERT INTO __WebDashboardURChartVFieldNo__ ( WidgetId, Id, FieldNo, FieldName, Color) VALUES (" + Environment.NewLine +
                        $"{id}, --WidgetId" + Environment.NewLine +
                        $"{i + 1}, --Id" + Environment.NewLine +
                        $"@FieldNo ,-- FieldNo" + Environment.NewLine +
                        $"@FieldName,-- FieldName" + Environment.NewLine +
                        $"{colors[i % colors.Length]}-- Color" + Environment.NewLine +
                        $")",
                        new
                        {
                            FieldNo = verticalColumnFieldNos[i],
                            FieldName = _codepageService.fromTadbir(_columnsInfo.Where(e => e.FieldNo.ToString() == verticalColumnFieldNos[i]).Single().Name)
                        });
                }

                // Filter expressions are optional; a null array writes no rows, and otherwise each
                // expression gets one row numbered from 1 in array order.
                if (filterExpressions != null)
                {
                    for (int i = 0; i < filterExpressions.Length; i++)
                    {
                        await db.ExecuteAsync(
                        @"INSERT INTO __WebDashboardURChartFilterExp__ ( WidgetId, Id, Expression) VALUES (" + Environment.NewLine +
                        $"{id}, --WidgetId" + Environment.NewLine +
                        $"{i + 1}, --Id" + Environment.NewLine +
                        $"@Expression-- Expression" + Environment.NewLine +
                        $" )",
                        new { Expression = filterExpressions[i] });
                    }
                }
                // Sort expressions follow the same rule as the filters: null writes nothing, and
                // each entry keeps its array position as Id i + 1.
                if (sortExpressions != null)
                {
                    for (int i = 0; i < sortExpressions.Length; i++)
                    {
                        await db.ExecuteAsync(
                        @"INSERT INTO __WebDashboardURChartSortExp__ ( WidgetId, Id, Expression) VALUES (" + Environment.NewLine +
                        $"{id}, --WidgetId" + Environment.NewLine +
                        $"{i + 1}, --Id" + Environment.NewLine +
                        $"@Expression-- Expression" + Environment.NewLine +
                        $" )",
                        new { Expression = sortExpressions[i] });
                    }
                }
                // The link row ties the widget to the page for this user. When page 0 was just
                // created, pageId is 0, which matches the new page's Id.
                await db.ExecuteAsync(
                        @"INSERT INTO __WebDashboardPageWidget__ ( [UserId], [PageId], [WidgetId]) VALUES (" + Environment.NewLine +
                        $"{userId}, --UserId" + Environment.NewLine +
                        $"{pageId}, --PageId" + Environment.NewLine +
                        $"{id}-- WidgetId" + Environment.NewLine +
                        $")");
                // An empty message marks success.
                return new TadbirServiceResult<WebDashboardWidget>(widget, "");
            }
            catch (Exception ex)
            {
                // ex.ToString() returns the exception type, message and stack trace as the result
                // message.
                return new TadbirServiceResult<WebDashboardWidget>(null, ex.ToString());
            }
        }
        #endregion     
    }
}
