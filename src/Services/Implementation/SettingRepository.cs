/*
 * Reads per-workspace settings from SQL Server: user options, group rights, group account access,
 * code lengths and enrolled users. Every public method follows the same path. It resets _errIndex
 * to -1, resolves the workspace from header.WSId, opens a connection from GetConnection, builds a
 * query string and runs it through the inherited ExecuteQuery<T>. It returns (0, rows) when rows
 * come back and (_errIndex, null) otherwise. The two instance fields are shared by all methods, so
 * each call overwrites what the previous call left in them.
 */
using BaseServices.Models;
using BaseServices.Repository.Contract;
using BaseServices.Util;
using Dapper;
using Microsoft.AspNetCore.Identity.UI.Services;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace BaseServices.Services.Implementation
{
    public class SettingRepository : SysDataAccessLayer, ISettingContract
    {
        /// <summary>
        /// Status code returned with a null result; starts at -1 and is passed by ref to
        /// ExecuteQuery, which may replace it with its own error code.
        /// </summary>
        private int _errIndex;
        /// <summary>
        /// Text of the most recently built query, handed to PublishError when a call throws so the
        /// logged error carries the SQL.
        /// </summary>
        private string _strQuery;
        public SettingRepository(IConfiguration configuration, ICodepageConvertor codepageConvertor, IImgDataAccessLayer imgDataAccessLayer, IEmailSender emailSender) : base(configuration, codepageConvertor, imgDataAccessLayer, emailSender)
        {
            _errIndex = -1;
            _strQuery = null;
        }
        /// <summary>
        /// Accepts only digits, whitespace, commas and hyphens, so "1, 2,3" passes and "1a" fails;
        /// null is rejected but an empty string matches. Callers check this before splicing the
        /// value into an IN clause.
        /// </summary>
        private static bool IsIdList(string value)
        {
            return value != null && Regex.IsMatch(value, @"^[\d\s,\-]*$");
        }
        /// <summary>
        /// Doubles each single quote so the value stays inside a T-SQL string literal, e.g. a'b
        /// becomes a''b; null stays null and interpolates as nothing, giving ''.
        /// </summary>
        private static string SqlText(string value)
        {
            return value?.Replace("'", "''");
        }
        /// <summary>
        /// Returns option rows whose Id is in the comma-joined list and that belong either to the
        /// calling user or to UserId 1.
        /// </summary>
        public async System.Threading.Tasks.Task<(int, object)> AppOptions(APIHeader header, string joinedOptionId)
        {
            _errIndex = -1;
            // A null workspace skips the whole body and ends in the final return with -1; the out
            // error text is not used here.
            MinoTo.WorkSpace ws = GetWorkspaceInfo(header.WSId, out string exceptionStr);
            if (ws != null)
            {
                using (SqlConnection connection = GetConnection(ws))
                {
                    try
                    {
                        await connection.OpenAsync();
                        IDbConnection dbConnection = connection;
                        // Placeholder only; it is replaced by the query result before use.
                        object options = new object();

                        // A list that fails the character check returns -1 before any query is
                        // built, with the connection already open and then disposed.
                        if (!IsIdList(joinedOptionId))
                            return (_errIndex, null);
                        _strQuery = $"SELECT * FROM __Options__ WHERE (UserId = {header.UserId} OR UserId = 1) AND Id IN ({joinedOptionId})";
                        options = ExecuteQuery<Options>(ref dbConnection, _strQuery, ref _errIndex, null);
                        // ExecuteQuery signals failure with null, in which case the code it wrote
                        // into _errIndex is passed back.
                        if (options != null)
                            return (0, options);
                        else
                            return (_errIndex, null);
                    }
                    catch (Exception e)
                    {
                        // The returned code is -1 unless ExecuteQuery had already written another
                        // value before the exception.
                        ExceptionHandlerService.PublishError(e, _strQuery);
                        return (_errIndex, null);
                    }
                }
            }
            // Reached only when the workspace lookup returns null, giving (-1, null).
            return (_errIndex, null);
        }
        public async System.Threading.Tasks.Task<(int, object)> OptionsPagination(APIHeader header, string sDate, string eDate, int pageNumber)
        {
            _errIndex = -1;
            MinoTo.WorkSpace ws = GetWorkspaceInfo(header.WSId, out string exceptionStr);
            if (ws != null)
            {
                using (SqlConnection connection = GetConnection(ws))
                {
                    try
                    {
                        await connection.OpenAsync();
                        IDbConnection dbConnection = connection;
                        object options = new object();

                        // A page number of 0 selects every option for the user through one stored
                        // procedure and ignores both dates. Any other value calls the paged
                        // procedure with the start date, end date, user id and page number, in
                        // that order.
                        if (pageNumber == 0)
                            options = ExecuteQuery<Options>(ref dbConnection, $"EXEC [dbo].[__Android__SelectAllOptions__] {header.UserId}", ref _errIndex, null);
                        else
                            options = ExecuteQuery<Options>(ref dbConnection, $"EXEC [dbo].[__Android__GetOptionsByPageNumber__] '{SqlText(sDate)}', '{SqlText(eDate)}', {header.UserId}, {pageNumber}", ref _errIndex, null);

                        // Both branches share this check, so a failed call from either procedure
                        // yields (_errIndex, null).
                        if (options != null)
                            return (0, options);
                        else
                            return (_errIndex, null);
                    }
                    catch (Exception e)
                    {
                        ExceptionHandlerService.PublishError(e, _strQuery);
                        return (_errIndex, null);
                    }
                }
            }
            return (_errIndex, null);
        }
        public async System.Threading.Tasks.Task<(int, object)> RightsPagination(APIHeader header)
        {
            _errIndex = -1;
            MinoTo.WorkSpace ws = GetWorkspaceInfo(header.WSId, out string exceptionStr);
            if (ws != null)
            {
                using (SqlConnection connection = GetConnection(ws))
                {
                    try
                    {
                        await connection.OpenAsync();
                        IDbConnection dbConnection = connection;

                        // Rights are selected only by the caller's group id; no form or subsystem
                        // filter is applied.
                        _strQuery = $"EXEC [dbo].[__Android__SelectAllRights__] {header.GroupId}";
                        List<Rights> rights = ExecuteQuery<Rights>(ref dbConnection, _strQuery, ref _errIndex, null);
                        if (rights != null)
                            return (0, rights);
                        else
                            return (_errIndex, null);
                    }
                    catch (Exception e)
                    {
                        ExceptionHandlerService.PublishError(e, _strQuery);
                        return (_errIndex, null);
                    }
                }
            }
            return (_errIndex, null);
        }
        public async System.Threading.Tasks.Task<(int, object)> AppRights(APIHeader header, string joinedSubSystemId, string joinedFormId)
        {
            _errIndex = -1;
            MinoTo.WorkSpace ws = GetWorkspaceInfo(header.WSId, out string exceptionStr);
            if (ws != null)
            {
                using (SqlConnection connection = GetConnection(ws))
                {
                    try
                    {
                        await connection.OpenAsync();
                        IDbConnection dbConnection = connection;

                        // Both lists must pass the character check; if either fails the method
                        // returns -1 without querying.
                        if (!IsIdList(joinedSubSystemId) || !IsIdList(joinedFormId))
                            return (_errIndex, null);
                        // The table is named with the __Sys__ database prefix, so rows come from
                        // that database whatever database the workspace connection points to.
                        _strQuery = $"SELECT * FROM[__Sys__].[dbo].[__Rights__] " +
                                    $"WHERE[ugId] = {header.GroupId} AND SubSystem IN ({joinedSubSystemId}) AND FormId IN ({joinedFormId}) ";
                        List<Rights> rights = ExecuteQuery<Rights>(ref dbConnection, _strQuery, ref _errIndex, null);
                        if (rights != null)
                            return (0, rights);
                        else
                            return (_errIndex, null);
                    }
                    catch (Exception e)
                    {
                        ExceptionHandlerService.PublishError(e, _strQuery);
                        return (_errIndex, null);
                    }
                }
            }
            return (_errIndex, null);
        }
        public async System.Threading.Tasks.Task<(int, object)> GetGrpAccAccess(APIHeader header)
        {
            _errIndex = -1;
            MinoTo.WorkSpace ws = GetWorkspaceInfo(header.WSId, out string exceptionStr);
            if (ws != null)
            {
                using (SqlConnection connection = GetConnection(ws))
                {
                    try
                    {
                        await connection.OpenAsync();
                        IDbConnection dbConnection = connection;

                        // One batch counts the group's rows for header.FPId and returns them when
                        // there are any. Otherwise it returns a single default row with an empty
                        // AccCode and zero ids and AccessType. For example, GroupId 5 and FPId 3
                        // with no stored rows yields one row with UgId 5 and FPId 3, so a
                        // successful call always returns at least one row.
                        _strQuery = $"DECLARE @count INT " +
                                    $"SET @count = (SELECT COUNT(*) FROM __GrpAccAccess__ WHERE [ugId] = {header.GroupId} AND FPId = {header.FPId}) " +
                                    $"IF(@count > 0) " +
                                        $"SELECT * FROM __GrpAccAccess__ WHERE [ugId] = {header.GroupId} AND FPId = {header.FPId} " +
                                    $"ELSE " +
                                        $"SELECT {header.GroupId} AS UgId, '' AS AccCode, 0 AS FAccId, 0 AS CCId, 0 AS PrjId, 0 AS AccessType, {header.FPId} AS FPId";
                        // The synthesized default row uses the same column names as the stored
                        // table, so both branches map onto GrpAccAccess.
                        List<GrpAccAccess> grpAccAccess = ExecuteQuery<GrpAccAccess>(ref dbConnection, _strQuery, ref _errIndex, null);
                        if (grpAccAccess != null)
                            return (0, grpAccAccess);
                        else
                            return (_errIndex, null);
                    }
                    catch (Exception e)
                    {
                        ExceptionHandlerService.PublishError(e, _strQuery);
                        return (_errIndex, null);
                    }
                }
            }
            return (_errIndex, null);
        }        
        public async System.Threading.Tasks.Task<(int, object)> GetCodeLength(APIHeader header)
        {
            _errIndex = -1;
            MinoTo.WorkSpace ws = GetWorkspaceInfo(header.WSId, out string exceptionStr);
            if (ws != null)
            {
                using (SqlConnection connection = GetConnection(ws))
                {
                    try
                    {
                        await connection.OpenAsync();
                        IDbConnection dbConnection = connection;

                        // Reads the whole table with no filter; the workspace connection alone
                        // decides which data is seen.
                        _strQuery = "SELECT * FROM __CodeLength__";
                        List<CodeLength> codeLength = ExecuteQuery<CodeLength>(ref dbConnection, _strQuery, ref _errIndex, null);
                        if (codeLength != null)
                            return (0, codeLength);
                        else
                            return (_errIndex, null);
                    }
                    catch (Exception e)
                    {
                        ExceptionHandlerService.PublishError(e, _strQuery);
                        return (_errIndex, null);
                    }
                }
            }
            return (_errIndex, null);
        }
        public async System.Threading.Tasks.Task<(int, object)> GetAllUser(APIHeader header)
        {
            _errIndex = -1;
            MinoTo.WorkSpace ws = GetWorkspaceInfo(header.WSId, out string exceptionStr);
            if (ws != null)
            {
                using (SqlConnection connection = GetConnection(ws))
                {
                    try
                    {
                        await connection.OpenAsync();
                        IDbConnection dbConnection = connection;

                        // Only rows with a positive ugId and ugFlag 0 are returned, in ascending
                        // ugId order.
                        _strQuery = "SELECT * FROM __Enroll__ WHERE ugId > 0 AND ugFlag = 0 ORDER BY ugId";
                        List<MinoTo.Enroll> enroll = ExecuteQuery<MinoTo.Enroll>(ref dbConnection, _strQuery, ref _errIndex, null);
                        // Rows pass through CodePageReflection.fromTadbir with the base class's
                        // _codepageService before returning, so the caller receives the converted
                        // list, not the raw query rows.
                        if (enroll != null)
                            return (0, CodePageReflection<MinoTo.Enroll>.fromTadbir(_codepageService, enroll));
                        else
                            return (_errIndex, null);
                    }
                    catch (Exception e)
                    {
                        // As in the other methods, the catch logs the last built query and returns
                        // the current _errIndex.
                        ExceptionHandlerService.PublishError(e, _strQuery);
                        return (_errIndex, null);
                    }
                }
            }
            return (_errIndex, null);
        }
    }
}
