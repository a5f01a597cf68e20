/// <summary>
/// This partial is for query related methods
/// </summary>
using BaseServices.Contexts;
using Dapper;
using Microsoft.Extensions.Configuration;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Threading.Tasks;
using MinoTo;
using BaseServices.Repository.Contract;

namespace BaseServices
{
    public partial class WSDataAccessLayer : SysDataAccessLayer, IWSDataAccessLayer
    {
        /// <summary>
        /// Returns the petty-cash (imprest) records tied to one user's account vector, filtered by
        /// a status and optionally by a single record id. Each record comes back with computed
        /// amounts and flags, and optionally with its article lines. The method resolves the user's
        /// workspace, opens one connection to it and reads the user's four-part account vector. It
        /// then runs one large query bound to that vector and reworks each row in C#, reusing the
        /// same open connection for article and appendix lookups. Errors are returned rather than
        /// thrown: a missing workspace or vector, or any caught exception, yields null data with a
        /// message, while success carries an empty message.
        /// </summary>
        public async Task<TadbirServiceResult<PayImprestsQueryResponseModel[]>> GetPayImprestsAsync(int nUserId, PayImprestStatus status, bool includeArticles, int nFilterId = 0)
        {
            try
            {
                var requestWorkSpace = await GetPayImprestWorkspaceAsync(nUserId);

                if (requestWorkSpace == null)
                    return new TadbirServiceResult<PayImprestsQueryResponseModel[]>(null, "شرکت کاربر مشخص نیست.");

                using (var connection = GetConnection(requestWorkSpace, false))
                {
                    // The connection stays open for the whole method, because the per-row article
                    // queries and _GetBinAppendicesStructured below reuse it; they must stay
                    // inside this using block.
                    await connection.OpenAsync();

                    // Every imprest returned must match all four ids of this vector. When the user
                    // has no row here the result is null, and the method stops with an error
                    // message.
                    var acc =
                        await connection.QueryFirstOrDefaultAsync<AccVectorModel>("SELECT [AccId], [FAccId], [CCId], [PrjId] FROM __PayImprestUserAcc__ WHERE UserId = @pUserId", new { pUserId = nUserId });

                    if (acc == null)
                        return new TadbirServiceResult<PayImprestsQueryResponseModel[]>(null, "حساب تنخواه کاربر مشخص نیست.");

                    // When nFilterId is below 1 (the default 0, or negative) there is no id
                    // filter. Otherwise the fragment ends in AND so it can sit in front of the
                    // vector conditions in the WHERE clause. pFilterId is still passed as a
                    // parameter in both cases.
                    var filter = nFilterId < 1 ? "" : $"p.Id = @pFilterId {Environment.NewLine} AND";


                    // DueDate is null when CloseDateLimit is 0 or no RelType 0 payment link
                    // exists; otherwise it is the linked payment's date plus CloseDateLimit days,
                    // for example plus 10. Remaining is Amount minus the sum of the record's
                    // articles, e.g. 1000 - (300 + 200) = 500. PreRemaining is 0 when UseRemAmount
                    // is 0. For an unclosed imprest it sums the remaining amounts of all imprests
                    // with the same vector and FPId. For a closed one it is the negated own
                    // remaining amount when that is negative, e.g. -150 gives 150, else 0.
                    // DueDatePassed compares the due date with today truncated to midnight.
                    var sqlPettyCash =
                        "SELECT p.Id AS [Id], " + Environment.NewLine +
                        "p.ImprestNo AS [ImprestNo], " + Environment.NewLine +
                        "p.PDate AS [PDate], " + Environment.NewLine +
                        "p.Amount AS [Amount], " + Environment.NewLine +
                        "p.UseRemAmount AS [UseRemAmount], " + Environment.NewLine +
                        "p.RechargeDateLimit AS [RechargeDateLimit], " + Environment.NewLine +
                        "p.RechargeRatioLimit AS [RechargeRatioLimit], " + Environment.NewLine +
                        "CASE PayType WHEN 0 THEN 1 ELSE 0 END AS [PrePaid], " + Environment.NewLine +
                        "CASE WHEN p.CloseDateLimit = 0 OR NOT EXISTS(SELECT rel.* FROM __PayImprestRelPay__ rel WHERE rel.ImprestId = p.Id AND rel.FPId = p.FPId AND rel.RelType = 0) THEN CAST(NULL AS DATETIME) ELSE " + Environment.NewLine +
                        "(SELECT TOP 1 DATEADD(\"DAY\", p.CloseDateLimit, pay.PDate) FROM __PayImprestRelPay__ rel INNER JOIN __PayRcv__ pay ON rel.PayId = pay.Id AND rel.FPId = pay.FPId AND rel.RelType = 0 WHERE rel.ImprestId = p.Id AND rel.FPId = p.FPId AND rel.RelType = 0) END " + Environment.NewLine +
                        "AS [DueDate], " + Environment.NewLine +
                        "CASE WHEN p.CloseDateLimit = 0 OR NOT EXISTS(SELECT rel.* FROM __PayImprestRelPay__ rel WHERE rel.ImprestId = p.Id AND rel.FPId = p.FPId AND rel.RelType = 0) THEN 0 ELSE 1 END AS [DueDateIsValid], " + Environment.NewLine +
                        "p.CloseDateLimit AS [CloseDateLimitInDays], " + Environment.NewLine +
                        "(p.Amount - COALESCE((SELECT SUM(a.Amount) FROM __PayImprestArticle__ a WHERE a.ImprestId = p.Id AND a.FPId = p.FPId), 0)) AS [Remaining], " + Environment.NewLine +
                        "COALESCE((SELECT SUM(a.Amount) FROM __PayImprestArticle__ a WHERE a.ImprestId = p.Id AND a.FPId = p.FPId), 0) AS [ConsumedAmount], " + Environment.NewLine +
                        "CASE WHEN p.UseRemAmount = 0 THEN 0 ELSE --1" + Environment.NewLine +
                        "CASE WHEN ClosedUserId = 0 THEN  --2" + Environment.NewLine +
                        "(SELECT COALESCE(SUM(pre.Amount), 0) FROM __PayImprestRemaining__ pre " + Environment.NewLine +
                        "INNER JOIN __PayImprest__ pp ON pre.ImprestId = pp.Id AND pre.FPId = pp.FPId " + Environment.NewLine +
                        "WHERE pp.AccId = @pAccId AND pp.FAccId = @pFAccId AND pp.CCId = @pCCId AND pp.PrjId = @pPrjId AND pp.FPId = p.FPId)  " + Environment.NewLine +
                        "ELSE " + Environment.NewLine +
                        "CASE WHEN COALESCE((SELECT pre.Amount FROM __PayImprestRemaining__ pre WHERE pre.ImprestId = p.Id AND pre.FPId = p.FPId), 0) >= 0 THEN 0 ELSE --3" + Environment.NewLine +
                        "-COALESCE((SELECT pre.Amount FROM __PayImprestRemaining__ pre WHERE pre.ImprestId = p.Id AND pre.FPId = p.FPId), 0) " + Environment.NewLine +
                        "END --3" + Environment.NewLine +
                        " END --2" + Environment.NewLine +
                        " END --1" + Environment.NewLine +
                        " AS [PreRemaining], " + Environment.NewLine +
                        "0 AS [TotalRemaining], " + Environment.NewLine +
                        "p.PDesc AS [Description], " + Environment.NewLine +
                        "CASE WHEN p.CancelUserId <> 0 THEN 1 ELSE 0 END AS [Canceled], " + Environment.NewLine +
                        "CASE WHEN p.CancelUserId <> 0 OR p.ClosedUserId <> 0 OR p.CloseDateLimit = 0 OR NOT EXISTS(SELECT rel.* FROM __PayImprestRelPay__ rel WHERE rel.ImprestId = p.Id AND rel.FPId = p.FPId AND rel.RelType = 0) THEN 0 ELSE  " + Environment.NewLine +
                        "CASE WHEN (SELECT TOP 1 DATEADD(\"DAY\", p.CloseDateLimit, pay.PDate) FROM __PayImprestRelPay__ rel INNER JOIN __PayRcv__ pay ON rel.PayId = pay.Id AND rel.FPId = pay.FPId AND rel.RelType = 0 WHERE rel.ImprestId = p.Id AND rel.FPId = p.FPId AND rel.RelType = 0) < DATEADD(dd, DATEDIFF(dd, 0, GETDATE()), 0) THEN 1 ELSE 0 END END AS [DueDatePassed], " + Environment.NewLine +
                        "(SELECT i.ArticleAmountLimit FROM __PayImprestType__ i WHERE i.Id = p.IType) AS [ArticleAmountLimit], " + Environment.NewLine +
                        "p.FPId AS [FPId], " + Environment.NewLine +
                        "CASE WHEN EXISTS(SELECT * FROM __Transaction__ t WHERE t.[Type] = 2 AND t.[Committed] > 0 AND t.FPId = p.FPId) THEN 1 ELSE 0 END AS [FPClosed], " + Environment.NewLine +
                        "CASE WHEN p.CancelUserId = 0 AND (p.VerifierId = 0  OR (p.ClosedUserId = 0 AND p.VerifierId <> 0 AND p.PayType = 0 AND NOT EXISTS(SELECT rel.* FROM __PayImprestRelPay__ rel WHERE rel.ImprestId = p.Id AND rel.FPId = p.FPId AND rel.RelType = 0))) THEN 1 ELSE 0 END  AS [InVerificationOrPaymentProgress], " + Environment.NewLine +
                        "CASE WHEN p.ApproverId <> 0 THEN 1 ELSE 0 END AS [Finalized], " + Environment.NewLine +
                        "CASE WHEN p.VerifierId <> 0 THEN 1 ELSE 0 END AS [Verified] " + Environment.NewLine +
                        "FROM __PayImprest__ p " + Environment.NewLine +
                        "WHERE " + filter + " p.AccId = @pAccId AND p.FAccId = @pFAccId AND p.CCId = @pCCId AND p.PrjId = @pPrjId " + Environment.NewLine +
                        "AND (@pStatus = -1 OR " + Environment.NewLine +
                            "(@pStatus = 0 AND p.CancelUserId = 0 AND p.ClosedUserId = 0 AND NOT EXISTS(SELECT * FROM __Transaction__ t WHERE t.[Type] = 2 AND t.[Committed] > 0 AND t.FPId = p.FPId)) OR " + Environment.NewLine +
                            "(@pStatus = 1 AND p.ClosedUserId <> 0 AND p.ApproverId = 0 AND NOT EXISTS(SELECT * FROM __Transaction__ t WHERE t.[Type] = 2 AND t.[Committed] > 0 AND t.FPId = p.FPId)) OR  " + Environment.NewLine +
                            "(@pStatus = 2 AND (p.ApproverId <> 0 OR EXISTS(SELECT * FROM __Transaction__ t WHERE t.[Type] = 2 AND t.[Committed] > 0 AND t.FPId = p.FPId))))  " + Environment.NewLine +
                        "ORDER BY p.PDate DESC, p.Id DESC " + Environment.NewLine;

                    // The SQL compares the enum's numeric value: -1 returns everything, and 0
                    // returns uncanceled, unclosed records whose period has no committed Type 2
                    // transaction. 1 returns closed but unapproved records in such a period, and 2
                    // returns approved records or those in a period with a committed Type 2
                    // transaction.
                    var pettyCashes = await connection.QueryAsync<PayImprestsQueryResponseModel>(sqlPettyCash, new
                    {
                        pAccId = acc.AccId,
                        pFAccId = acc.FAccId,
                        pCCId = acc.CCId,
                        pPrjId = acc.PrjId,
                        pStatus = (int)status,
                        pFilterId = nFilterId
                    });

                    // The rows are copied into a list so each one can be updated in place and then
                    // returned as an array.
                    var pettyCashList = new List<PayImprestsQueryResponseModel>(pettyCashes);

                    foreach (var pettyCash in pettyCashList)
                    {
                        // Text columns go through _codepageService.fromTadbir before they are
                        // returned; the article text fields below are handled the same way.
                        pettyCash.Description =
                            _codepageService.fromTadbir(pettyCash.Description);

                        // Consumable also depends on the requested status: a request for Closed
                        // makes no row consumable, even when all of the row's flags are clear.
                        pettyCash.Consumable =
                            status != PayImprestStatus.Closed
                            && !pettyCash.InVerificationOrPaymentProgress
                            && !pettyCash.Canceled
                            && !pettyCash.Finalized
                            && !pettyCash.FPClosed;

                        // The SQL leaves TotalRemaining at 0 and it is filled here, e.g. Remaining
                        // 500 + PreRemaining 150 = 650.
                        pettyCash.TotalRemaining =
                            pettyCash.Remaining + pettyCash.PreRemaining;

                        // This runs one extra query for each imprest row. When includeArticles is
                        // false, Articles is left as the model's default.
                        if (includeArticles)
                        {
                            var sqlPayImprestArticles =
                                "SELECT * FROM __PayImprestArticle__ WHERE ImprestId = @pImprestId AND FPId = @pFPId ORDER BY Id DESC";

                            var articles = await connection.QueryAsync<PayImprestArticleModel>(sqlPayImprestArticles, new { pImprestId = pettyCash.Id, pFPId = pettyCash.FPId });

                            var articleList = new List<PayImprestArticleModel>(articles);

                            // Articles are read newest Id first, so numbering counts down from the
                            // total. With three articles the newest gets 3 and the oldest gets 1,
                            // and an empty list just produces an empty array.
                            var nRow = articleList.Count;

                            foreach (var article in articleList)
                            {
                                article.RowNumber = nRow;

                                article.ADesc =
                                    _codepageService.fromTadbir(article.ADesc);

                                article.SDesc =
                                    _codepageService.fromTadbir(article.SDesc);

                                // Each article's appendices are fetched with the still-open
                                // connection, keyed by the article id, the imprest id and its
                                // FPId.
                                article.Appendices =
                                    _GetBinAppendicesStructured(connection, (int)AppendixCode.ImprestColl, 18, article.Id, pettyCash.Id, pettyCash.FPId, -1);

                                nRow--;
                            }

                            pettyCash.Articles =
                                articleList.ToArray();
                        }
                    }

                    // An empty message marks success for callers.
                    return new TadbirServiceResult<PayImprestsQueryResponseModel[]>(pettyCashList.ToArray(), "");
                }
            }
            catch (Exception ex)
            {
                // The full exception text, including its stack trace, becomes the message, and the
                // data is null.
                return new TadbirServiceResult<PayImprestsQueryResponseModel[]>(null, ex.ToString());
            }
        }
    }
}
