/*
 * Reads one page of posted sales orders for the calling user from the __Android__SalesOrder__
 * table of the header's workspace. GetPostedSOPagination turns the filter into SQL conditions that
 * two queries on one connection share. The first query counts matching rows and derives the page
 * total. The second returns the requested page, sorted by the chosen column. Failures are reported
 * as an error index in the returned tuple with a null result.
 */
using BaseServices.Models;
using BaseServices.Util;
using Microsoft.Extensions.Configuration;
using MinoTo;
using System.Data;
using System.Data.SqlClient;
using BaseServices.Repository.Contract;
using Microsoft.AspNetCore.Identity.UI.Services;
using Newtonsoft.Json;

namespace BaseServices.Services.Implementation
{
    public class PostedSORepository : SysDataAccessLayer, IPostedSOContract    
    {
        #region Global Variables
        /// <summary>
        /// Instance state shared across calls. It is passed by ref to the query helpers and
        /// returned to callers on failure.
        /// </summary>
        int _errIndex;
        /// <summary>
        /// Holds the last SQL text built, so the catch block can publish it with the error.
        /// </summary>
        string _strQuery;
        #endregion

        #region Constructor
        public PostedSORepository(IConfiguration configuration, ICodepageConvertor codepageConvertor, IImgDataAccessLayer
            imgDataAccessLayer, IEmailSender emailSender) :
            base(configuration, codepageConvertor, imgDataAccessLayer, emailSender)
        {
            _errIndex = -1;
            _strQuery = null;
        }
        #endregion

        #region Methods
        public async Task<(int ErrIndex, PostedDoc<List<PostedDocInfo>> postedSO)> GetPostedSOPagination(APIHeader header,
            PostedFilter postedFilter)
        {
            // Reset on each call so an earlier index does not carry over. It stays -1 when the
            // workspace lookup returns null.
            _errIndex = -1;

            if (postedFilter.CustomerIdList == null)
                postedFilter.CustomerIdList = new List<int>();

            // Joins the ids for the IN clause, so [4, 9] gives "4,9". An empty list adds no
            // customer filter.
            var condition = string.Join(",", postedFilter.CustomerIdList);

            var ws = GetWorkspaceInfo(header.WSId, out string exceptionStr);

            if (ws != null)
            {
                using (var connection = GetConnection(ws))
                {
                    try
                    {
                        await connection.OpenAsync();

                        #region Get Posted SO List 

                        var condition1 = postedFilter.CustomerIdList.Count != 0 ? " AND CustomerId IN (" + condition + ")" : "";
                        // At most one of the three date conditions is non-empty. Comparing EDate
                        // against the day after @EDate makes the end date include that whole day.
                        var condition2 = (postedFilter.SDate != null && postedFilter.EDate != null) ? " AND EDate >= (SELECT DATEADD(day, 0, @SDate)) " +
                                                                                                     "AND EDate < (SELECT DATEADD(day, 1, @EDate))" : "";
                        var condition3 = (postedFilter.SDate != null && postedFilter.EDate == null) ? " AND EDate >= (SELECT DATEADD(day, 0, @SDate))" : "";
                        var condition4 = (postedFilter.SDate == null && postedFilter.EDate != null) ? " AND EDate < (SELECT DATEADD(day, 1, @EDate))" : "";
                        // Both queries bind the same date parameters, even when no date condition
                        // uses them.
                        var parameters = new { postedFilter.SDate, postedFilter.EDate };

                        IDbConnection _conn = connection;

                        // Ceiling division gives the page count. For 23 rows with PageSize 10, 23
                        // % 10 = 3, so the result is 23 / 10 + 1 = 3 pages; 20 rows gives exactly
                        // 2.
                        _strQuery = $"SELECT COALESCE((SELECT CASE COUNT(*) % {postedFilter.PageSize} WHEN 0 THEN COUNT(*) / {postedFilter.PageSize} " +
                                    $"ELSE COUNT(*) / {postedFilter.PageSize} +1 END FROM __Android__SalesOrder__ " +
                                    $"WHERE FPId = {header.FPId} AND UserId = {header.UserId} " + condition1 + condition2 + condition3 + condition4 + "), 0) AS [total_page]" ;
                        
                        int total_page = ExecuteQueryFirstOrDefault<int>(ref _conn, _strQuery, ref _errIndex, parameters);

                        // Sort 1 to 3 picks SOReference, CustomerName and CustomerId, 4 and 5 both
                        // pick EDate, and 0 or above 5 falls back to SONo. Any IsAsc other than
                        // true sorts descending. PageNumber 3 with PageSize 10 skips 20 rows and
                        // fetches 10.
                        _strQuery = $"SELECT SONo, SOReference, CustomerId, CustomerName, EDate " +
                                   $"FROM __Android__SalesOrder__ WHERE FPId = {header.FPId} AND UserId = {header.UserId} " + condition1 + condition2 + condition3 + condition4 +
                                   "ORDER BY " + (postedFilter.Sort == 0 || postedFilter.Sort > 5 ? "SONo" : "") +
                                    (postedFilter.Sort == 1 ? "SOReference" : "") +
                                    (postedFilter.Sort == 2 ? "CustomerName" : "") +
                                    (postedFilter.Sort == 3 ? "CustomerId" : "") +
                                    (postedFilter.Sort == 4 || postedFilter.Sort == 5 ? "EDate" : "") +
                                    (postedFilter.IsAsc == true ? " ASC" : " DESC") +
                                   $" OFFSET ({postedFilter.PageNumber} - 1) * {postedFilter.PageSize} ROWS FETCH NEXT {postedFilter.PageSize} ROWS ONLY";

                        var postedSO = ExecuteQuery<PostedDocInfo>(ref _conn, _strQuery, ref _errIndex, parameters);

                        PostedDoc<List<PostedDocInfo>> posted = new PostedDoc<List<PostedDocInfo>>(postedFilter.PageNumber, total_page, postedSO.ToList());
                        // Zero tells the caller the call succeeded.
                        return (0, posted);

                        #endregion
                    }
                    catch (Exception e)
                    {
                        // Publishes the failing SQL with the exception. The caller gets whatever
                        // error index the helpers left.
                        ExceptionHandlerService.PublishError(e, _strQuery);
                        return (_errIndex, null);
                    }
                }
            }

            return (_errIndex, null);
        }
        #endregion
    }
}
