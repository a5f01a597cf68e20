/*
 * Loads one page of a user's tours for a workspace and attaches to each tour its start and end
 * geolocation and its broker assignment counts. LoadTour resolves the workspace and opens a
 * connection. It builds one shared FROM/WHERE clause from the filter kind and the search text,
 * then uses that clause for a page-count query and a paged select. For each tour on the page it
 * runs further count and geolocation lookups. The result is an Either holding an int error code or
 * the Pagination. The fields _errIndex and _strQuery carry the current error code and the last
 * query text across the whole call, so the catch block can report both.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity.UI.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Configuration.UserSecrets;
using BaseServices.Models;
using BaseServices.Repository.Contract;
using BaseServices.Util;

namespace BaseServices.Services.Implementation
{
    public partial class TourRepository : SysDataAccessLayer, ITourContract
    {
        /// <summary>
        /// Error code returned on failure; it is passed by ref to the query helpers, and its value
        /// when an exception reaches the catch becomes the result.
        /// </summary>
        private int _errIndex;
        /// <summary>
        /// Text of the most recently built query, published alongside any exception.
        /// </summary>
        private string _strQuery;

        public TourRepository(IConfiguration configuration,
            ICodepageConvertor codepageConvertor,
            IImgDataAccessLayer imgDataAccessLayer,
            IEmailSender emailSender) : base(configuration, codepageConvertor, imgDataAccessLayer, emailSender)
        {
            _errIndex = -1;
            _strQuery = null;
        }

        public async Task<Either<int, Pagination<TourInfo>>> LoadTour(APIHeader header, TourFilter tourFilter)
        {
            // Reset per call so a code left from an earlier call is not returned for a failure in
            // this one.
            _errIndex = -1;
            var ws = GetWorkspaceInfo(header.WSId, out var exceptionStr);
            // An unresolved workspace skips all database work and yields error code 7.
            if (ws != null)
            {
                using (var connection = GetConnection(ws))
                {
                    try
                    {
                        await connection.OpenAsync();
                        IDbConnection db = connection;
                        // Converts the search text with the codepage service before it is compared
                        // with stored text; this overwrites InputFilter on the caller's object.
                        tourFilter.InputFilter = _codepageService.toTadbir(tourFilter.InputFilter);
                        // Wrapping in % makes LIKE a substring match, e.g. "abc" becomes "%abc%";
                        // the values travel as parameters.
                        var queryParams = new { filter = $"%{tourFilter.InputFilter}%", userId = header.UserId, fpId = header.FPId };
                        // The count query and the page query both reuse this clause, so the page
                        // count and the rows always come from the same filtered set.
                        var strRawQuery = "FROM __Android__Tour__ t WHERE t.UserId = @userId AND t.FPId = @fpId ";
                        // Filter values other than 1 to 4 add no condition and behave like 0.
                        switch (tourFilter.Filter)
                        {
                            case 0: // ALL
                                strRawQuery = strRawQuery ?? "";
                                break;
                            case 1: // ASSIGNED
                                // A tour counts as assigned when a BrokerTour row for the same
                                // FPId has Status 0 or 1.
                                strRawQuery += " AND t.Id IN (SELECT TourId FROM __Android__BrokerTour__ bt " +
                                    "WHERE bt.Status IN (0, 1) AND bt.FPId = @fpId) ";
                                break;
                            case 2: // NOT_ASSIGNED
                                strRawQuery += " AND t.Id NOT IN (SELECT TourId FROM __Android__BrokerTour__ bt " +
                                    "WHERE bt.Status IN (0, 1) AND bt.FPId = @fpId) ";
                                break;
                            case 3: // ACTIVE
                                strRawQuery += " AND t.Active = 1 ";
                                break;
                            case 4: // DEACTIVE
                                strRawQuery += " AND t.Active = 0 ";
                                break;
                        }
                        strRawQuery +=
                            " AND ((t.Name LIKE @filter) " +
                            "OR (t.StartTag LIKE @filter) " +
                            "OR (t.EndTag LIKE @filter)) ";

                        // Ceiling division of the matching row count by PageSize, e.g. 25 rows
                        // with PageSize 10 gives 25 % 10 = 5, so 25 / 10 + 1 = 3 pages, while 20
                        // rows give exactly 2; PageSize must be nonzero.
                        _strQuery =
                            $"SELECT COALESCE((SELECT CASE COUNT(*) % {tourFilter.PageSize} WHEN 0 THEN COUNT(*) / {tourFilter.PageSize} " +
                            $" ELSE COUNT(*) / {tourFilter.PageSize} +1 END {strRawQuery}), 0) AS [total_page]";

                        int total_page = ExecuteQueryFirstOrDefault<int>(ref db, _strQuery, ref _errIndex, queryParams, null);

                        string sort_query = null;
                        // Sort must be 0 to 3 so the ORDER BY gets a column.
                        switch (tourFilter.Sort)
                        {
                            case 0:
                                sort_query = "t.Id";
                                break;
                            case 1:
                                sort_query = "t.Name";
                                break;
                            case 2:
                                sort_query = "t.StartTag";
                                break;
                            case 3:
                                sort_query = "t.EndTag";
                                break;
                        }
                        
                        // PageNumber is 1-based: page 3 with PageSize 10 skips 20 rows and takes
                        // the next 10.
                        _strQuery = $"SELECT * {strRawQuery} ORDER BY {sort_query} " +
                                    $"{(tourFilter.IsAsc ? " ASC " : " DESC ")} " +
                                    $"OFFSET ({tourFilter.PageNumber} - 1) * {tourFilter.PageSize} ROWS " +
                                    $"FETCH NEXT {tourFilter.PageSize} ROWS ONLY";

                        var tour = ExecuteQuery<Tour>(ref db, _strQuery, ref _errIndex, queryParams, null);
                        // Converts the loaded rows' text back with the codepage service.
                        tour = CodePageReflection<Tour>.fromTadbir(_codepageService, tour);
                        var tourList = tour.ToList();
                        var tourStatuses = new List<TourInfo>(tourList.Count);
                        for (int i = 0; i < tourList.Count; i++)
                        {
                            // From here on, a failure in any per-tour lookup is reported as code
                            // 2.
                            _errIndex = 2;
                            var tourId = tour.ToList()[i].Id;
                            var tourParams = new { tourId, fpId = header.FPId };
                            _strQuery = "SELECT COUNT(*) FROM __Android__BrokerTour__ WHERE TourId = @tourId AND FPId = @fpId";
                            // Counts every BrokerTour row for this tour regardless of status, so
                            // editable holds only for a tour that has never had a broker row.
                            dynamic result = ExecuteQueryFirstOrDefault<int>(ref db, _strQuery, ref _errIndex, tourParams, null);
                            bool assigned = result > 0;
                            bool editable = result == 0;
                            _strQuery = "SELECT COUNT(*) FROM __Android__BrokerTour__ WHERE TourId = @tourId AND " +
                                "Status IN (0, 1) AND FPId = @fpId";
                            // Counts only rows with Status 0 or 1, the same rule the ASSIGNED and
                            // NOT_ASSIGNED SQL filters use.
                            int assignedNow = ExecuteQueryFirstOrDefault<int>(ref db, _strQuery, ref _errIndex, tourParams, null);

                            var sgId = tour.ToList()[i].SGId;
                            _strQuery = $"SELECT * FROM __Android__Geolocation__ WHERE Id = {sgId}";
                            var start_geolocation_query = ExecuteQueryFirstOrDefault<GeoLocation>(ref db, _strQuery, ref _errIndex);
                            GeoLocation startGeolocation = CodePageReflection<GeoLocation>.fromTadbir(_codepageService, start_geolocation_query);

                            var egId = tour.ToList()[i].EGId;
                            _strQuery = $"SELECT * FROM __Android__Geolocation__ WHERE Id = {egId}";
                            var end_geolocation_query = ExecuteQueryFirstOrDefault<GeoLocation>(ref db, _strQuery, ref _errIndex);
                            GeoLocation endGeolocation = CodePageReflection<GeoLocation>.fromTadbir(_codepageService, end_geolocation_query);

                            // Filter 1 keeps only tours with exactly one current assignment, so a
                            // page can hold fewer than PageSize items; under filter 2 the SQL
                            // already left assignedNow at 0, so every row is added.
                            if (tourFilter.Filter == 1 || tourFilter.Filter == 2)
                            {
                                if (tourFilter.Filter == 1 && assignedNow == 1)
                                    tourStatuses.Add(new TourInfo(tourList[i], startGeolocation, endGeolocation, assignedNow, assigned, editable));
                                else if (tourFilter.Filter == 2 && assignedNow != 1)
                                    tourStatuses.Add(new TourInfo(tourList[i], startGeolocation, endGeolocation, assignedNow, assigned, editable));
                            }
                            else tourStatuses.Add(new TourInfo(tourList[i], startGeolocation, endGeolocation, assignedNow, assigned, editable));
                        }

                        // Returns the requested PageNumber unchanged together with the computed
                        // total page count.
                        return new Either<int, Pagination<TourInfo>>(new Pagination<TourInfo>(tourFilter.PageNumber,
                            total_page, tourStatuses));
                    }
                    catch (Exception e)
                    {
                        // The published query is the last one built, which identifies the step
                        // that failed.
                        ExceptionHandlerService.PublishError(e, _strQuery);
                        return new Either<int, Pagination<TourInfo>>(_errIndex);
                    }
                }
            }
            else
                return new Either<int, Pagination<TourInfo>>(7);
        }
    }
}
