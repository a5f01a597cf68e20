/*
 * Runs a per-user imprest workflow against a workspace database, plus a production-info listing.
 * Each imprest method resolves the caller's workspace, opens its own connection, loads the user's
 * account vector from __PayImprestUserAcc__, and rejects the request unless the target imprest
 * matches that vector on all four account fields. The ClosedUserId column is the shared state.
 * Closing sets it, reopening clears it and requires ApproverId still zero, and article deletion
 * requires it to be zero. Every method returns a LanlafenServiceResult: an empty message on
 * success, a fixed message on rejection, or the exception text from the catch.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Dapper;
using MinoTo;
using BaseServices.Enums;

namespace BaseServices
{
    public partial class WSDataAccessLayer
    {
        /// <summary>
        /// Deletes one unapproved article row of an imprest and its attachment rows, after checks
        /// in a fixed order. The checks are: account vector, no committed Type 2 transaction in the
        /// period, imprest ownership, verified but not closed, and for PayType 0 a RelType 0
        /// payment link.
        /// </summary>
        public async Task<LanlafenServiceResult<bool>> DeletePayImprestArticleAsync(int nUserId, int nPayImprestId, int nArticleId, int nFPId)
        {
            try
            {
                // A null workspace ends the call before any connection is created.
                WorkSpace ws = await GetPayImprestWorkspaceAsync(nUserId);
                if (ws == null)
                    return new LanlafenServiceResult<bool>(false, "شرکت کاربر مشخص نیست.");
                using (var dbConnection = GetConnection(ws))
                {
                    await dbConnection.OpenAsync();
                    // Without an account row there is nothing to compare ownership against, so the
                    // method stops here.
                    var acc = await dbConnection.QueryFirstOrDefaultAsync<AccVectorModel>(
                        $@"SELECT [AccId], [FAccId], [CCId], [PrjId] FROM __PayImprestUserAcc__ WHERE UserId = {nUserId}");
                    if (acc == null)
                        return new LanlafenServiceResult<bool>(false, "حساب تنخواه کاربر مشخص نیست.");

                    // Any row with Type 2 and Committed above zero in this financial period blocks
                    // the delete. The row's content is never read; only its existence matters.
                    dynamic str = await dbConnection.QueryFirstOrDefaultAsync(
                        $@"SELECT * FROM __Transaction__ t WHERE t.[Type] =  2 AND t.[Committed] > 0 AND t.FPId = {nFPId}");
                    if (str != null)
                        return new LanlafenServiceResult<bool>(false, "به لحاظ ثبت سند اختتامیه در دورهٔ مالی جاری امکان حذف مصرف تنخواه وجود ندارد.");

                    var pi = await dbConnection.QueryFirstOrDefaultAsync<PayImprest>(
$@"SELECT * FROM __PayImprest__ WHERE  Id = {nPayImprestId} AND FPId = {nFPId}");
                    if (pi == null)
                        return new LanlafenServiceResult<bool>(false, "تنخواه وجود ندارد یا متعلق به این حساب نیست.");
                    // A mismatch returns the same message as a missing imprest, so the caller
                    // cannot tell the two cases apart.
                    if (pi.AccId != acc.AccId || pi.FAccId != acc.FAccId || pi.CCId != acc.CCId || pi.PrjId != acc.PrjId)
                        return new LanlafenServiceResult<bool>(false, "تنخواه وجود ندارد یا متعلق به این حساب نیست.");
                    // VerifierId 0 rejects the delete, while ClosedUserId nonzero (set by
                    // ClosePayImprestAsync) rejects it on the next check.
                    if (pi.VerifierId == 0)
                        return new LanlafenServiceResult<bool>(false, "امکان حذف ردیف تنخواه تایید پرداخت نشده وجود ندارد.");
                    if (pi.ClosedUserId != 0)
                        return new LanlafenServiceResult<bool>(false, "امکان حذف ردیف تنخواه با وضعیت درخواست بررسی و پس از آن وجود ندارد.");
                    // Only PayType 0 imprests need an existing __PayImprestRelPay__ row with
                    // RelType 0. Other pay types skip this lookup.
                    if (pi.PayType == 0)
                    {
                        var rel = await dbConnection.QueryFirstOrDefaultAsync<PayImprestRelPay>(
                            $@"SELECT * FROM __PayImprestRelPay__ WHERE ImprestId = {nPayImprestId} AND FPId = {nFPId} AND RelType = 0");
                        if (rel == null)
                            return new LanlafenServiceResult<bool>(false, "امکان حذف ردیف تنخواه از نوع پرداخت پیش از مصرف بدون پرداخت اصلی وجود ندارد.");
                    }

                    // QuerySingleOrDefaultAsync throws if more than one Status 1 row matches. The
                    // catch then turns that into a failure result. A match means the article is in
                    // Status 1 and must not be deleted.
                    var article = await dbConnection.QuerySingleOrDefaultAsync<PayImprestArticle>(
$@"SELECT * FROM __PayImprestArticle__ WHERE ImprestId = {nPayImprestId} AND Id = {nArticleId} AND FPId = {nFPId} AND [Status] = 1");
                    if (article != null)
                        return new LanlafenServiceResult<bool>(false, "امکان حذف ردیف تایید شده وجود ندارد.");

                    // If no article with this Id exists, the DELETE affects nothing and the method
                    // still reports success.
                    await dbConnection.ExecuteAsync(
$@"DELETE FROM __PayImprestArticle__ WHERE ImprestId = {nPayImprestId} AND Id = {nArticleId} AND FPId = {nFPId}");
                // Attachment rows are keyed by the imprest id as ObjectId and the article id as
                // SubFormId. They are removed after the article row, with fixed SysId 3 and FormId
                // 18.
                await dbConnection.ExecuteAsync(
$@"DELETE FROM __BinAppendix__ WHERE SysId = 3 AND FormId = 18 AND ObjectId = {nPayImprestId} AND SubFormId = {nArticleId} AND ObjectFPId = {nFPId}");
                    return new LanlafenServiceResult<bool>(true, "");
                }
            }
            catch (Exception ex)
            {
                // Any exception, including a failed connection or SQL error, becomes a false
                // result carrying ex.ToString() as the message.
                return new LanlafenServiceResult<bool>(false, ex.ToString());
            }
        }

        /// <summary>
        /// Moves an imprest into the closed state by recording the closing user, then appends a log
        /// row. It first checks that the imprest is owned, not already closed, and not blocked by a
        /// committed Type 2 transaction. The imprest must also have at least one article, have no
        /// article with a blank description or zero amount, and have a non-negative remaining
        /// total.
        /// </summary>
        public async Task<LanlafenServiceResult<bool>> ClosePayImprestAsync(int nUserId, int nId, int nFPId)
        {
            try
            {
                WorkSpace ws = await GetPayImprestWorkspaceAsync(nUserId);
                if (ws == null)
                    return new LanlafenServiceResult<bool>(false, "شرکت کاربر مشخص نیست.");
                using (var dbConnection = GetConnection(ws))
                {
                    await dbConnection.OpenAsync();
                    var acc = await dbConnection.QueryFirstOrDefaultAsync<AccVectorModel>(
                        $@"SELECT [AccId], [FAccId], [CCId], [PrjId] FROM __PayImprestUserAcc__ WHERE UserId = {nUserId}");
                    if (acc == null)
                        return new LanlafenServiceResult<bool>(false, "حساب تنخواه کاربر مشخص نیست.");
                    PayImprest im = await dbConnection.QueryFirstOrDefaultAsync<PayImprest>(
$@"SELECT * FROM __PayImprest__ WHERE  Id = {nId} AND FPId = {nFPId}");
                    if (im == null)
                        return new LanlafenServiceResult<bool>(false, "تنخواه وجود ندارد یا متعلق به این حساب نیست.");
                    if (im.AccId != acc.AccId || im.FAccId != acc.FAccId || im.CCId != acc.CCId || im.PrjId != acc.PrjId)
                        return new LanlafenServiceResult<bool>(false, "تنخواه وجود ندارد یا متعلق به این حساب نیست.");
                    if (im.ClosedUserId != 0)
                        return new LanlafenServiceResult<bool>(false, "وضعیت درخواست بررسی این تنخواه پیشتر فعال شده است.");
                    dynamic str = await dbConnection.QueryFirstOrDefaultAsync(
                        $@"SELECT * FROM __Transaction__ t WHERE t.[Type] =  2 AND t.[Committed] > 0 AND t.FPId = {nFPId}");
                    if (str != null)
                        return new LanlafenServiceResult<bool>(false, "به لحاظ ثبت سند اختتامیه در دورهٔ مالی جاری امکان تغییر وضعیت درخواست تنخواه وجود ندارد.");
                    // The first query only proves at least one article exists. The second query
                    // looks for any invalid article.
                    PayImprestArticle article = await dbConnection.QueryFirstOrDefaultAsync<PayImprestArticle>(
    $@"SELECT * FROM __PayImprestArticle__ WHERE ImprestId = {nId} AND FPId = {nFPId}");
                    if (article == null)
                        return new LanlafenServiceResult<bool>(false, "امکان ثبت درخواست بررسی بدون ورود ردیف مصرف وجود ندارد.");

                    // RTRIM(LTRIM(ADesc)) = '' treats a description made only of spaces as empty.
                    // For example, '   ' fails this check just like ''.
                    article = await dbConnection.QueryFirstOrDefaultAsync<PayImprestArticle>(
    $@"SELECT * FROM __PayImprestArticle__ WHERE ImprestId = {nId} AND FPId = {nFPId}" +
    $" AND (RTRIM(LTRIM(ADesc)) = '' OR Amount = 0)");
                    if (article != null)
                        return new LanlafenServiceResult<bool>(false, "شرح مصرف بعضی ردیفها نامعتبر یا مبلغ آنها صفر است.");

                    // The remaining balance comes from GetPayImprestsAsync filtered to this
                    // imprest id with PayImprestStatus.NotSet and false. Only the first element is
                    // read; an empty result makes the indexing throw, which the catch reports as
                    // failure.
                    LanlafenServiceResult<PayImprestsQueryResponseModel[]> res = await GetPayImprestsAsync(nUserId, PayImprestStatus.NotSet, false, nId);
                    PayImprestsQueryResponseModel pim = res.Result[0];
                    // A negative TotalRemaining rejects the close. Zero is allowed.
                    if (pim.TotalRemaining < 0.0)
                        return new LanlafenServiceResult<bool>(false, "مانده تنخواه با توجه به مبلغ درخواستی منفی است.");

                    // The closing user's name is copied from __Enroll__.ugName at update time. If
                    // no enroll row matches, the subquery yields NULL.
                    await dbConnection.ExecuteAsync(
$@"UPDATE __PayImprest__ SET ClosedUserId = {nUserId}, ClosedUserName = (SELECT u.ugName FROM __Enroll__ u WHERE {nUserId} = u.ugId) WHERE FPId = {nFPId} AND Id = {nId}");

                    // The log Id is one more than the highest existing Id for this imprest and
                    // period. With ids 1..3 present the new row gets 4, and with none it gets 1.
                    // OpDate is today's date truncated to midnight and OpTime is the current time
                    // of day.
                    await dbConnection.ExecuteAsync(
@"INSERT INTO __PayImprestLog__ ( ImprestId, Id, PDesc, UserId, UserName, OpDate, OpTime, FPId) VALUES (" + Environment.NewLine +
$"{nId},  -- ImprestId{Environment.NewLine}" +
$"1 + COALESCE((SELECT MAX(Id) FROM __PayImprestLog__ WHERE ImprestId = {nId} AND FPId = {nFPId}), 0),  -- Id{Environment.NewLine}" +
"'درخواست بررسی',  -- PDesc" + Environment.NewLine +
$"{nUserId},  -- UserId{Environment.NewLine}" + 
$"(SELECT u.ugName FROM __Enroll__ u WHERE {nUserId} = u.ugId),  -- UserName{Environment.NewLine}" +
"DATEADD(dd, DATEDIFF(dd, 0, GETDATE()), 0),  -- OpDate" + Environment.NewLine +
"CAST(GETDATE() AS TIME),  -- OpTime" + Environment.NewLine +
$"{nFPId} -- FPId{Environment.NewLine})");
                }
                // Reached only after both statements ran; the using block has already disposed the
                // connection.
                return new LanlafenServiceResult<bool>(true, "");
            }
            catch (Exception ex)
            {
                return new LanlafenServiceResult<bool>(false, ex.ToString());
            }
        }

        /// <summary>
        /// Reverses ClosePayImprestAsync. It requires the imprest to be owned, currently closed
        /// (ClosedUserId nonzero), not yet approved (ApproverId 0), and free of a committed Type 2
        /// transaction in the period. On success it removes negative remaining rows, clears the
        /// closed fields, and logs the step.
        /// </summary>
        public async Task<LanlafenServiceResult<bool>> ReOpenPayImprestAsync(int nUserId, int nId, int nFPId)
        {
            try
            {
                WorkSpace ws = await GetPayImprestWorkspaceAsync(nUserId);
                if (ws == null)
                    return new LanlafenServiceResult<bool>(false, "شرکت کاربر مشخص نیست.");
                using (var dbConnection = GetConnection(ws))
                {
                    await dbConnection.OpenAsync();
                    var acc = await dbConnection.QueryFirstOrDefaultAsync<AccVectorModel>(
                        $@"SELECT [AccId], [FAccId], [CCId], [PrjId] FROM __PayImprestUserAcc__ WHERE UserId = {nUserId}");
                    if (acc == null)
                        return new LanlafenServiceResult<bool>(false, "حساب تنخواه کاربر مشخص نیست.");
                    PayImprest im = await dbConnection.QueryFirstOrDefaultAsync<PayImprest>(
$@"SELECT * FROM __PayImprest__ WHERE  Id = {nId} AND FPId = {nFPId}");
                    if (im == null)
                        return new LanlafenServiceResult<bool>(false, "تنخواه وجود ندارد یا متعلق به این حساب نیست.");
                    if (im.AccId != acc.AccId || im.FAccId != acc.FAccId || im.CCId != acc.CCId || im.PrjId != acc.PrjId)
                        return new LanlafenServiceResult<bool>(false, "تنخواه وجود ندارد یا متعلق به این حساب نیست.");
                    // Both state checks run before the transaction check, so a state mismatch is
                    // reported even when the period is also blocked.
                    if (im.ClosedUserId == 0)
                        return new LanlafenServiceResult<bool>(false, "این تنخواه هنوز در وضعیت درخواست بررسی نیست.");
                    if (im.ApproverId != 0)
                        return new LanlafenServiceResult<bool>(false, "این تنخواه بررسی شده است.");
                    dynamic str = await dbConnection.QueryFirstOrDefaultAsync(
                        $@"SELECT * FROM __Transaction__ t WHERE t.[Type] =  2 AND t.[Committed] > 0 AND t.FPId = {nFPId}");
                    if (str != null)
                        return new LanlafenServiceResult<bool>(false, "به لحاظ ثبت سند اختتامیه در دورهٔ مالی جاری امکان تغییر وضعیت درخواست تنخواه وجود ندارد.");
                    
                    // Only __PayImprestRemaining__ rows with a negative Amount are removed. Rows
                    // with zero or positive amounts for the same imprest stay.
                    await dbConnection.ExecuteAsync(
    $@"DELETE FROM __PayImprestRemaining__ WHERE ImprestId = {nId} AND FPId = {nFPId} AND Amount < 0");

                    // ClosedUserId is reset to 0 and ClosedUserName to an empty string. This
                    // matches the zero test that DeletePayImprestArticleAsync and
                    // ClosePayImprestAsync use to mean not closed.
                    await dbConnection.ExecuteAsync(
$@"UPDATE __PayImprest__ SET ClosedUserId = 0, ClosedUserName = '' WHERE FPId = {nFPId} AND Id = {nId}");

                    // Uses the same next-Id and date/time scheme as the close log entry, differing
                    // only in PDesc.
                    await dbConnection.ExecuteAsync(
@"INSERT INTO __PayImprestLog__ ( ImprestId, Id, PDesc, UserId, UserName, OpDate, OpTime, FPId) VALUES (" + Environment.NewLine +
$"{nId},  -- ImprestId{Environment.NewLine}" +
$"1 + COALESCE((SELECT MAX(Id) FROM __PayImprestLog__ WHERE ImprestId = {nId} AND FPId = {nFPId}), 0),  -- Id{Environment.NewLine}" +
"'برگشت از درخواست بررسی',  -- PDesc" + Environment.NewLine +
$"{nUserId},  -- UserId{Environment.NewLine}" +
$"(SELECT u.ugName FROM __Enroll__ u WHERE {nUserId} = u.ugId),  -- UserName{Environment.NewLine}" +
"DATEADD(dd, DATEDIFF(dd, 0, GETDATE()), 0),  -- OpDate" + Environment.NewLine +
"CAST(GETDATE() AS TIME),  -- OpTime" + Environment.NewLine +
$"{nFPId} -- FPId{Environment.NewLine})");
                }
                return new LanlafenServiceResult<bool>(true, "");
            }
            catch (Exception ex)
            {
                return new LanlafenServiceResult<bool>(false, ex.ToString());
            }
        }

        /// <summary>
        /// Lists production-info records for a workspace and financial period, newest date first
        /// and then highest Id first. Text columns are converted through
        /// _codepageService.fromLanlafen before the rows are returned as an array.
        /// </summary>
        public async Task<LanlafenServiceResult<POMProductInfoModel[]>> GetPOMProductInfoAsync(int workspaceId, int nUserId, POMProductInfoStatus status, int nfpid)
        {
            try
            {
                // Unlike the imprest methods, the workspace comes from the given workspaceId
                // rather than from the user.
                WorkSpace ws = await GetWorkspaceAsync(workspaceId, false);
                if (ws == null)
                    return new LanlafenServiceResult<POMProductInfoModel[]>(null, "شرکت کاربر مشخص نیست.");
                using (var dbConnection = GetConnection(ws))
                {
                    await dbConnection.OpenAsync();

                    // The option defaults to "0" and is parsed with Int32.Parse, so a non-numeric
                    // stored value throws and ends up in the catch. The parsed number is written
                    // into the SQL as a constant column, so every row carries the same
                    // DisableInputMaterial value.
                    int disableInputMaterial = Int32.Parse(await GetOptionAsync(dbConnection, 1, LanlafenOption.POMProductInfoDisableInputMaterial2, "0"));


                    // The inner joins return one row per end-product linked to a record. A record
                    // with two end-product rows appears twice, each with its own EndProductMainId
                    // and POName. Records without an end product, order, shift or station are left
                    // out.
                    var q = "SELECT p.Id AS [Id], " + Environment.NewLine +
                            "p.PInfoNo AS [PInfoNo], " + Environment.NewLine +
                            "p.ShiftId AS [ShiftId], " + Environment.NewLine +
                            "S.Name AS [ShiftName], " + Environment.NewLine +
                            "p.StationId AS [StationId], " + Environment.NewLine +
                            "st.Name AS [StationName], " + Environment.NewLine +
                            "p.LayoutId AS [LayoutId], " + Environment.NewLine +
                            "p.DDate AS [DDate], " + Environment.NewLine +
                            "p.SRDesc AS [SRDesc], " + Environment.NewLine +
                            "p.UserId AS [UserId], " + Environment.NewLine +
                            "p.UserName AS [UserName], " + Environment.NewLine +
                            "p.Status AS [Status], " + Environment.NewLine +
                            "p.FPId AS [FPId], " + Environment.NewLine +
                            "EndProduct.Id AS [EndProductMainId], " + Environment.NewLine +
                            "O.POName AS [POName], " + Environment.NewLine +
                             $"{disableInputMaterial} AS DisableInputMaterial " + Environment.NewLine +                            
                            "FROM __POMProductInfo__ p " + Environment.NewLine +
                            "INNER JOIN __POMProductInfoEndProduct__ EndProduct ON EndProduct.ProductInfoId=p.Id AND EndProduct.FPId=p.FPId " + Environment.NewLine +
                            " INNER JOIN __POMProductionOrder__ O ON O.Id=EndProduct.OrderId AND O.FPId=p.FPId  " + Environment.NewLine +
                            " INNER JOIN __POMShift__ S ON P.ShiftId=S.Id " + Environment.NewLine +
                            "INNER JOIN __POMStation__ St ON P.StationId=St.Id " + Environment.NewLine +
                            "AND (@pStatus = -1 OR " + Environment.NewLine +
                            "p.Status=@pStatus) AND " + Environment.NewLine +
                            "(p.FPId=@pFpid) " + Environment.NewLine +
                            "ORDER BY p.DDate DESC, p.Id DESC " + Environment.NewLine;

            

                // Dapper sends the status enum as its numeric value. A status of -1 makes @pStatus
                // = -1 true and disables the status filter.
                IEnumerable<POMProductInfoModel> rows = await dbConnection.QueryAsync<POMProductInfoModel>(q,
                        new
                        {
                            pUserId = nUserId,
                            pStatus = status,
                            pFpid = nfpid
                        });

                    
                    // Conversion happens in place on the materialized list, so the array returned
                    // below holds the converted strings.
                    List<POMProductInfoModel> temp = new List<POMProductInfoModel>(rows);
                    foreach (POMProductInfoModel t in temp)
                    {
                        t.StationName = _codepageService.fromLanlafen(t.StationName);
                        t.ShiftName = _codepageService.fromLanlafen(t.ShiftName);
                        t.SRDesc = _codepageService.fromLanlafen(t.SRDesc);
                        t.UserName = _codepageService.fromLanlafen(t.UserName);
                        t.POName = _codepageService.fromLanlafen(t.POName);
                    }
                    POMProductInfoModel[] result = temp.ToArray();

                    return new LanlafenServiceResult<POMProductInfoModel[]>(result, "");
                }
            }
            catch (Exception ex)
            {
                // On failure the result array is null rather than empty, with the exception text
                // as the message.
                return new LanlafenServiceResult<POMProductInfoModel[]>(null, ex.ToString());
            }
        }
    }
}
