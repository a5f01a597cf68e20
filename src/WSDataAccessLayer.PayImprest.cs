/*
 * Creates and deletes imprest requests for the account assigned to a user, against the company
 * database that GetPayImprestWorkspaceAsync resolves for that user. NewPayImprestAsync checks the
 * request in order: amount, workspace, the user's account vector (AccId, FAccId, CCId, PrjId),
 * today's fiscal period, closing and block rules, the default type's limit, and then checks
 * against earlier requests that depend on user options. It then inserts an unverified row and
 * reads it back through GetPayImprestsAsync. DeletePayImprestAsync removes a request only if it
 * belongs to the caller's account vector and is still unverified and not cancelled. Both methods
 * report failure as a result with a message instead of throwing.
 */
using System;
using System.Data.SqlClient;
using System.Net.Http;
using System.Threading.Tasks;

using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity.UI.Services;

using Dapper;
using MinoTo;
using BaseServices.Models;
using BaseServices.Repository.Contract;
using System.Globalization;
using System.Data;

namespace BaseServices
{
    public partial class WSDataAccessLayer : SysDataAccessLayer, IWSDataAccessLayer

    {

        #region PayImprests

        //197-2016 : I. If not valid then null instead of exception
        public async Task<TadbirServiceResult<PayImprestsQueryResponseModel>> NewPayImprestAsync(int nUserId, PayImprestEditorModel model)
        {
            // Every exception below, including those from Dapper and the read-back, is turned into
            // a null result carrying the exception text.
            try
            {
                // 1. Validate inputs ...

                if (model.Amount <= 0.0)
                    return new TadbirServiceResult<PayImprestsQueryResponseModel>(null, "مبلغ وارد شده نامعتبر است.");

                // A user with no resolvable workspace is refused before any connection is opened.
                var workspace = await GetPayImprestWorkspaceAsync(nUserId);
                if (workspace == null)
                    return new TadbirServiceResult<PayImprestsQueryResponseModel>(null, "شرکت کاربر مشخص نیست.");

                using (var connection = GetConnection(workspace, false))
                {
                    await connection.OpenAsync();
                    // The cast exposes the Dapper extension methods defined on IDbConnection. All
                    // queries below run on this one open connection.
                    var dapper = connection as IDbConnection;

                    // The account vector found here keys every later check and is copied into the
                    // new row, so a user can only raise requests for their own assigned account.
                    AccVectorModel acc = await dapper.QueryFirstOrDefaultAsync<AccVectorModel>($"SELECT [AccId], [FAccId], [CCId], [PrjId] FROM __PayImprestUserAcc__ WHERE UserId = {nUserId}");
                    if (acc == null)
                        return new TadbirServiceResult<PayImprestsQueryResponseModel>(null, "حساب تنخواه کاربر مشخص نیست.");

                    // 2. Today's fiscal period ...

                    DateTime today = DateTime.Now.Date;
                    // A fixed culture keeps the Gregorian calendar and Latin digits whatever the
                    // thread culture is, so the literal compares correctly with the period dates.
                    string todayString = today.ToString("yyyy-MM-dd", new CultureInfo("en-US"));
                    // QuerySingleOrDefault returns null when no period covers today, but throws if
                    // several periods overlap today. That exception ends up in the catch block.
                    FiscalPeriod fp = await dapper.QuerySingleOrDefaultAsync<FiscalPeriod>("SELECT * FROM __FiscalPeriod__ WHERE StartDate <= '" + todayString + "' AND '" + todayString + "' <= EndDate");
                    if (fp == null)
                        return new TadbirServiceResult<PayImprestsQueryResponseModel>(null, "دورهٔ مالیی شامل روز جاری تعریف نشده است.");

                    // The existence of any committed type-2 transaction in today's period is
                    // enough to refuse new requests for that period.
                    if (await dapper.QueryFirstOrDefaultAsync($"SELECT * FROM __Transaction__ t WHERE t.[Type] =  2 AND t.[Committed] > 0 AND t.FPId = {fp.Id}") != null)
                        return new TadbirServiceResult<PayImprestsQueryResponseModel>(null, "به لحاظ ثبت سند اختتامیه در دورهٔ مالی جاری امکان ایجاد درخواست تنخواه جدید وجود ندارد.");

                    // An entry in the blocked table that matches all four parts of the vector
                    // stops the request. A partial match does not.
                    if (await dapper.QueryFirstOrDefaultAsync($"SELECT * FROM __PayImprestBlockedAcc__ WHERE AccId = '{acc.AccId}' AND FAccId = {acc.FAccId} AND CCId = {acc.CCId} AND PrjId ={acc.PrjId}") != null)
                        return new TadbirServiceResult<PayImprestsQueryResponseModel>(null, "ثبت یا تایید تنخواه جدید برای این حساب مسدود شده است.");

                    // 3. Get default type:

                    PayImprestType defImprestType = await dapper.QueryFirstOrDefaultAsync<PayImprestType>("SELECT * FROM __PayImprestType__ WHERE Id = 0");
                    if (defImprestType == null)
                        return new TadbirServiceResult<PayImprestsQueryResponseModel>(null, "نوع پیش‌فرض تنخواه وجود ندارد.");

                    // An AmountLimit of zero or less means no cap. For example, with a limit of
                    // 50,000,000 a request for 60,000,000 is refused, and the limit is shown with
                    // thousand separators.
                    if (defImprestType.AmountLimit > 0.0 && model.Amount > defImprestType.AmountLimit)
                        return new TadbirServiceResult<PayImprestsQueryResponseModel>(null, "حداکثر مبلغ قابل درخواست نوع تنخواه پیش فرض برابر " +
                            string.Format("{0:n0}", defImprestType.AmountLimit) + " ریال است.");

                    // 4. Some validations on the criteria that can be specified by the user ...

                    string param = await dapper.QueryFirstOrDefaultAsync<string>("SELECT dbo.__GetUserOption__( 650 + 188, 1) AS [OPT_PAYIMPREST_LIMITIMPRESTCOUNT]");
                    // Only the exact string "1" turns the option on. A null or any other value
                    // skips the check.
                    if (param == "1")
                    {
                        // This counts verified requests of the same vector in this period that are
                        // neither cancelled nor approved.
                        int nCount = await dapper.QuerySingleAsync<int>($"SELECT COUNT(*) AS [UnApprovedPayImprestsCount] " +
                                        $" FROM __PayImprest__ WHERE VerifierId <> 0 AND AccId = '{acc.AccId}' AND FAccId = {acc.FAccId} AND CCId = {acc.CCId} AND PrjId = {acc.PrjId} AND FPId = {fp.Id} AND CancelUserId = 0 AND ApproverId = 0");
                        // With the test > 1, one such open request is still allowed. Two or more
                        // block the new one.
                        if (nCount > 1)
                            return new TadbirServiceResult<PayImprestsQueryResponseModel>(null, "با توجه به تعداد تنخواه گردانهای بررسی نهایی نشده امکان ثبت یا تایید تنخواه جدید برای این حساب وجود ندارد.");
                    }

                    param = await dapper.QueryFirstOrDefaultAsync<string>("SELECT dbo.__GetUserOption__( 651 + 188, 1) AS [OPT_PAYIMPREST_TREATERRORSOFWARNINGS]");
                    if (param == "1")
                    {
                        // The most recent verified request of this vector in the period, dated
                        // today or earlier, is used as the reference. COALESCE turns "none" into
                        // 0.
                        int nPreId = await dapper.QuerySingleAsync<int>(
                            $"SELECT COALESCE(MAX(Id), 0) FROM __PayImprest__ WHERE VerifierId <> 0 AND AccId = '{acc.AccId}' AND FAccId = {acc.FAccId} AND CCId = {acc.CCId} AND PrjId = {acc.PrjId} AND FPId = {fp.Id} AND PDate <= '{todayString}'");
                        // With no earlier verified request there is nothing to measure against, so
                        // the recharge checks are skipped.
                        if (nPreId != 0)
                        {
                            PayImprest preInfo = await dapper.QuerySingleAsync<PayImprest>($"SELECT * FROM __PayImprest__ WHERE  Id = {nPreId} AND FPId = {fp.Id}");
                            // A zero amount is treated as 1 so the ratio below never divides by
                            // zero, which for doubles would give infinity or NaN.
                            if (preInfo.Amount == 0.0)
                                preInfo.Amount = 1.0;
                            // Whole days since the earlier request. For example, a request dated
                            // ten days ago gives 10.
                            int nDifDates = (today - preInfo.PDate).Days;
                            // Re-compute dApprovedArticlesSum, as a share of the earlier amount
                            double fRatio = await dapper.QueryFirstAsync<double>(
                                $"SELECT COALESCE((SELECT dbo.__PayImprestArticlesSum__({nPreId}, {fp.Id}, 0)), 0)");
                            // The articles sum becomes a share of the earlier amount. For example,
                            // 600,000 spent of 1,000,000 gives 0.6.
                            fRatio /= preInfo.Amount;

                            param = await dapper.QueryFirstOrDefaultAsync<string>("SELECT dbo.__GetUserOption__( 649 + 188, 1) AS [OPT_PAYIMPREST_ORLIMITS]");
                            // With the option on, failing either the date limit or the ratio limit
                            // refuses the request. For example, 10 days against a limit of 15
                            // fails even if the ratio is met.
                            if (param == "1")
                            {
                                if (nDifDates < preInfo.RechargeDateLimit)
                                    return new TadbirServiceResult<PayImprestsQueryResponseModel>(null, "حد تاریخ برای تنخواه قبلی تایید شده برای این حساب محقق نشده است.");
                                if (fRatio < preInfo.RechargeRatioLimit)
                                    return new TadbirServiceResult<PayImprestsQueryResponseModel>(null, "میزان مصرف ثبت شده برای تنخواه قبلی تایید شده برای این حساب به حد مبلغ آن نرسیده است.");
                            }
                            else
                            {
                                // With the option off, the request is refused only when both
                                // limits fail. Meeting either the day count or the spent ratio is
                                // enough.
                                if ((nDifDates < preInfo.RechargeDateLimit) && (fRatio < preInfo.RechargeRatioLimit))
                                    return new TadbirServiceResult<PayImprestsQueryResponseModel>(null, "حد تاریخ برای تنخواه قبلی تایید شده برای این حساب محقق نشده و میزان مصرف ثبت شده برای تنخواه قبلی تایید شده برای این حساب به حد مبلغ آن نرسیده است.");
                            }
                        }
                    }

                    // 5. Fill unspecified fields :

                    int nId = await dapper.QuerySingleAsync<int>($"SELECT (1 + COALESCE((SELECT MAX([Id]) FROM __PayImprest__ WHERE FPId = {fp.Id}), 0))");
                    // ImprestNo is computed separately from Id, so the two can differ if rows were
                    // numbered differently before.
                    int nImprestNo = await dapper.QuerySingleAsync<int>($"SELECT (1 + COALESCE((SELECT MAX([ImprestNo]) FROM __PayImprest__ WHERE FPId = {fp.Id}), 0))");

                    // The comment text is converted by the codepage service before it is stored,
                    // and it is then passed to the insert as the @PDesc parameter.
                    model.Comments = _codepageService.toTadbir(model.Comments);

                    // The row starts with every verifier, closer, approver, canceller and
                    // finaliser id set to 0 and every name empty. DeletePayImprestAsync relies on
                    // these zero values. Numbers use the invariant culture so the decimal
                    // separator is a dot. The user name comes from a subquery on __Enroll__.
                    string strInsertStatement =
                        "INSERT INTO __PayImprest__ ( Id, ImprestNo, PDate, IType, Amount, UseRemAmount, AccId, FAccId, CCId, PrjId, RechargeDateLimit, RechargeRatioLimit, PDesc," + System.Environment.NewLine +
                        $"        UserId, UseName, EDate, ETime, VerifierId, VerifierUserName, ClosedUserId, ClosedUserName, ApproverId, ApproverUserName, CancelUserId, CancelUseName, FinalizeUserId, FinalizeUserName," + System.Environment.NewLine +
                        $"        CloseDateLimit, PayType, CurrencyVal, CurrencyId, FPId)" + System.Environment.NewLine +
                        $" VALUES ( {System.Environment.NewLine}" +
                        $"{nId},  --Id {System.Environment.NewLine}" +
                        $"{nImprestNo},  --ImprestNo {System.Environment.NewLine}" +
                        $"'{todayString}',  --PDate {System.Environment.NewLine}" +
                        $"{defImprestType.Id},  --IType {System.Environment.NewLine}" +
                        $"{model.Amount.ToString(CultureInfo.InvariantCulture)},  --Amount {System.Environment.NewLine}" +
                        $"{(defImprestType.UseRemAmount == true ? "1" : "0")},  --UseRemAmount {System.Environment.NewLine}" +
                        $"'{acc.AccId}',  --AccId {System.Environment.NewLine}" +
                        $"{acc.FAccId},  --FAccId {System.Environment.NewLine}" +
                        $"{acc.CCId},  --CCId {System.Environment.NewLine}" +
                        $"{acc.PrjId},  --PrjId {System.Environment.NewLine}" +
                        $"{defImprestType.RechargeDateLimit},  --RechargeDateLimit {System.Environment.NewLine}" +
                        $"{defImprestType.RechargeRatioLimit.ToString(CultureInfo.InvariantCulture)},  --RechargeRatioLimit {System.Environment.NewLine}" +
                        $"@PDesc,  --PDesc {System.Environment.NewLine}" +
                        $"{nUserId},  --UserId {System.Environment.NewLine}" +
                        $"(SELECT u.ugName FROM __Enroll__ u WHERE {nUserId} = u.ugId),  --UseName {System.Environment.NewLine}" +
                        $"'{todayString}',  --EDate {System.Environment.NewLine}" +
                        $"'{DateTime.Now.ToString("HH:mm:ss", new CultureInfo("en-US"))}',  --ETime {System.Environment.NewLine}" +
                        $"0,  --VerifierId {System.Environment.NewLine}" +
                        $"'',  --VerifierUserName {System.Environment.NewLine}" +
                        $"0,  --ClosedUserId {System.Environment.NewLine}" +
                        $"'',  --ClosedUserName {System.Environment.NewLine}" +
                        $"0,  --ApproverId {System.Environment.NewLine}" +
                        $"'',  --ApproverUserName {System.Environment.NewLine}" +
                        $"0,  --CancelUserId {System.Environment.NewLine}" +
                        $"'',  --CancelUseName {System.Environment.NewLine}" +
                        $"0,  --FinalizeUserId {System.Environment.NewLine}" +
                        $"'',  --FinalizeUserName {System.Environment.NewLine}" +
                        $"{defImprestType.CloseDateLimit},  --CloseDateLimit {System.Environment.NewLine}" +
                        $"{defImprestType.PayType},  --PayType {System.Environment.NewLine}" +
                        $"0,  --CurrencyVal {System.Environment.NewLine}" +
                        $"0,  --CurrencyId {System.Environment.NewLine}" +
                        $"{fp.Id}-- FPId {System.Environment.NewLine}" +
                        ")";

                    // A null comment is stored as an empty string.
                    await dapper.ExecuteAsync(strInsertStatement, new { PDesc = model.Comments ?? "" });

                    // to be consistent with other public methods of other classes and because of 
                    // no need to take the retrieved information by user into consideration, we 
                    // fetch them too, but we endure little performance latency!

                    var result = await GetPayImprestsAsync(nUserId, (PayImprestStatus)(-1), true, nId);

                    // The read-back uses GetPayImprestsAsync with status -1 and the new Id, and
                    // returns its first entry with an empty message as success.
                    return new TadbirServiceResult<PayImprestsQueryResponseModel>(result.Result[0], "");
                }
            }
            catch (Exception ex)
            {
                // The caller gets the full exception text, stack trace included, as the message.
                return new TadbirServiceResult<PayImprestsQueryResponseModel>(null, ex.ToString());
            }
        }

        /// <summary>
        /// Deletes request nId in fiscal period nFPId, but only if it belongs to the caller's
        /// account vector, is unverified, is not cancelled, and that period has no committed type-2
        /// transaction. It returns true with an empty message on success.
        /// </summary>
        public async Task<TadbirServiceResult<bool>> DeletePayImprestAsync(int nUserId, int nId, int nFPId)
        {
            // Exceptions are reported as false with the exception text.
            try
            {
                // 1. Validate inputs ...

                var workspace = await GetPayImprestWorkspaceAsync(nUserId);
                // Without a workspace nothing is read or deleted.
                if (workspace == null)
                    return new TadbirServiceResult<bool>(false, "شرکت کاربر مشخص نیست.");

                using (var connection = GetConnection(workspace, false))
                {
                    await connection.OpenAsync();
                    var dapper = connection as IDbConnection;

                    // This is the same account lookup as in NewPayImprestAsync. Ownership below is
                    // judged against this vector, not against the row's UserId.
                    AccVectorModel acc = await dapper.QueryFirstOrDefaultAsync<AccVectorModel>($"SELECT [AccId], [FAccId], [CCId], [PrjId] FROM __PayImprestUserAcc__ WHERE UserId = {nUserId}");
                    if (acc == null)
                        return new TadbirServiceResult<bool>(false, "حساب تنخواه کاربر مشخص نیست.");

                    // The period comes from the caller here, not from today's date, so requests in
                    // older periods can also be deleted.
                    PayImprest preInfo = await dapper.QueryFirstOrDefaultAsync<PayImprest>($"SELECT * FROM __PayImprest__ WHERE  Id = {nId} AND FPId = {nFPId}");
                    if (preInfo == null)
                        return new TadbirServiceResult<bool>(false, "تنخواه وجود ندارد یا متعلق به این حساب نیست.");

                    // A row belonging to another vector gets the same message as a missing row, so
                    // the caller cannot tell the two cases apart.
                    if ((preInfo.AccId != acc.AccId) || (preInfo.FAccId != acc.FAccId) || (preInfo.CCId != acc.CCId) || (preInfo.PrjId != acc.PrjId))
                        return new TadbirServiceResult<bool>(false, "تنخواه وجود ندارد یا متعلق به این حساب نیست.");

                    // Any nonzero VerifierId blocks deletion, so only requests still in their
                    // inserted state can be removed.
                    if (preInfo.VerifierId != 0)
                        return new TadbirServiceResult<bool>(false, "تنخواه تأیید شده قابل حذف نیست.");

                    if (preInfo.CancelUserId != 0)
                        return new TadbirServiceResult<bool>(false, "تنخواه باطل شده قابل حذف نیست.");

                    // The closing check is made against the request's own period nFPId.
                    if (await dapper.QueryFirstOrDefaultAsync($"SELECT * FROM __Transaction__ t WHERE t.[Type] =  2 AND t.[Committed] > 0 AND t.FPId = {nFPId}") != null)
                        return new TadbirServiceResult<bool>(false, "به لحاظ ثبت سند اختتامیه در دورهٔ مالی جاری امکان حذف درخواست تنخواه وجود ندارد.");

                    // The delete uses the same Id and FPId pair that was checked above.
                    await dapper.ExecuteAsync($"DELETE FROM __PayImprest__ WHERE  Id = {nId} AND FPId = {nFPId}");
                }

                // Reaching this line means the delete statement ran without throwing. The affected
                // row count is not checked.
                return new TadbirServiceResult<bool>(true, "");
            }
            catch (Exception ex)
            {
                // Any failure after the checks, including a failed delete, yields false.
                return new TadbirServiceResult<bool>(false, ex.ToString());
            }
        }

        #endregion
    }
}
