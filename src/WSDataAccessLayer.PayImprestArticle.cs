/*
 * Computes a user's carried-over imprest balance, and adds or edits expense rows of an imprest,
 * against the accounting database of the workspace that GetPayImprestWorkspaceAsync resolves for
 * the user. Every method first maps the user to an account vector (AccId, FAccId, CCId, PrjId) in
 * __PayImprestUserAcc__ and compares imprests against it. Both write methods run the same chain of
 * checks: amount and description, no committed type-2 transaction in the period, an imprest that
 * matches the vector and is uncancelled, verified and not closed, the type's per-row limit, and a
 * balance that must not go negative. Descriptions pass through the code page service on the way in
 * and out. A failure returns a null or false value with a message, and success returns an empty
 * message.
 */
using Dapper;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.Configuration;
using System;
using System.Data.SqlClient;
using System.Globalization;
using System.Security.Claims;
using System.Threading.Tasks;
using LanlafenCodePageServices;
using MinoTo;
using BaseServices.Models;
using BaseServices.Repository.Contract;
using LanlafenScheduling;

namespace BaseServices
{
	public partial class WSDataAccessLayer : SysDataAccessLayer, IWSDataAccessLayer
	{
		/// <summary>
		/// Returns three figures for the user's account vector: the summed remainders of imprests
		/// in the fiscal period that contains today, the UseRemAmount flag of the type row with Id
		/// 0, and the amount of the latest uncancelled imprest. Unlike the write methods, it has no
		/// try/catch, so database errors propagate to the caller.
		/// </summary>
		public async Task<LanlafenServiceResult<PayImprestApiResult>> GetPreRemainingAsync(int nUserId)
		{
			WorkSpace loWorkSpace = await GetPayImprestWorkspaceAsync(nUserId);			
			// Each early return pairs a null value with a message, while the success path at the
			// end passes an empty message.
			if (loWorkSpace == null) return new(null, "شرکت کاربر مشخص نیست.");
			
			using (var loConnection = GetConnection(loWorkSpace))
            {
                await loConnection.OpenAsync();
				
				var lcSql = string.Format(
						"SELECT [AccId], [FAccId], [CCId], [PrjId] " +
						"FROM __PayImprestUserAcc__ " +
						"WHERE UserId = {0}"
						, nUserId);
				// QueryFirstOrDefault tolerates several mapping rows for one user and takes
				// whichever row the server returns first, since the query has no ORDER BY.
				var oAcc = await loConnection.QueryFirstOrDefaultAsync<AccVectorModel>(lcSql);
				if (oAcc == null) return new(null, "حساب تنخواه کاربر مشخص نیست.");

				// دورهٔ مالی مربوط به امروز
				var lcToday = DateTime.Now.Date.ToString("yyyy-MM-dd", new CultureInfo("en-US"));				
				// The en-US culture keeps the date Gregorian with Latin digits whatever the thread
				// culture is, so the literal compares correctly with StartDate and EndDate.
				// QuerySingleOrDefault throws if more than one period covers today, and if none
				// does, the remainder below stays 0.
				var oFPFound = await loConnection.QuerySingleOrDefaultAsync<FiscalPeriod>(
					"SELECT * FROM __FiscalPeriod__ WHERE StartDate <= '" + lcToday + "' AND '" + lcToday + "' <= EndDate");
				

				// جمع خالص مانده تنخواه ها در تنخواه های مربوط به این دورهٔ مالی				
				var fPreUsableRemaining = oFPFound == null ? 0: await loConnection.QuerySingleAsync<double>(
					"SELECT COALESCE(SUM(pre.Amount), 0) FROM __PayImprestRemaining__ pre " + Environment.NewLine +
					"INNER JOIN __PayImprest__ p ON pre.ImprestId = p.Id AND pre.FPId = p.FPId " + Environment.NewLine +
					$"WHERE p.AccId = '{oAcc.AccId}' AND p.FAccId = {oAcc.FAccId} AND p.CCId = {oAcc.CCId} AND p.PrjId = {oAcc.PrjId} AND p.FPId = {oFPFound.Id}");
				
				// Stays false when no type row with Id 0 exists.
				bool useRemAmount = false;
				var loType = await loConnection.QueryFirstOrDefaultAsync<PayImprestType>("SELECT * FROM __PayImprestType__ WHERE Id = 0");
                if (loType != null) { useRemAmount = loType.UseRemAmount; }

				// There is no FPId filter here, so the latest imprest can come from any fiscal
				// period. Ties on PDate go to the higher Id, and 0 is returned when the vector has
				// no uncancelled imprest.
				var fPreAmount = await loConnection.QuerySingleAsync<double>(
					"SELECT COALESCE((SELECT TOP 1 p.Amount FROM __PayImprest__ p  " + 
					$"WHERE p.CancelUserId = 0 AND p.AccId = '{oAcc.AccId}' AND p.FAccId = {oAcc.FAccId} AND p.CCId = {oAcc.CCId} AND p.PrjId = {oAcc.PrjId} ORDER BY p.PDate DESC, p.Id DESC), 0)");

				return new(new PayImprestApiResult() { PreRemaining = fPreUsableRemaining, UseRemAmount = useRemAmount, LastPayImprestAmount = fPreAmount }, "");
            }
		}

		/// <summary>
		/// Validates and inserts a new expense row into imprest nPayImprestId of period nFPId, then
		/// reads it back with RowNumber set and its texts decoded. Any exception is caught, and its
		/// text is returned as the message with a null value.
		/// </summary>
		public async Task<LanlafenServiceResult<PayImprestArticleModel>> NewPayImprestArticleAsync(int nUserId, int nPayImprestId, int nFPId, PayImprestArticleEditorModel model)
		{
			try
			{
				// Zero and negative amounts are rejected before any database work.
				if (model.Amount <= 0) return new(null, "مبلغ وارد شده نامعتبر است.");

				// A null description becomes empty, and after trimming, whitespace-only input
				// fails the emptiness check.
				if (model.Description == null) model.Description = "";
				model.Description = model.Description.Trim();
				if (string.IsNullOrEmpty(model.Description)) return new(null, "شرح مصرف وارد نشده است.");

				// نام پایگاه داده مورد نظر به همراه نمونهٔ سرور و شمارهٔ نسخهٔ حسابداری ...				
				var loWorkSpace = await GetPayImprestWorkspaceAsync(nUserId);
				if (loWorkSpace == null) return new(null, "شرکت کاربر مشخص نیست.");

				using (var loConnection = GetConnection(loWorkSpace))
                {
                    await loConnection.OpenAsync();

					var lcSql = string.Format(
						"SELECT [AccId], [FAccId], [CCId], [PrjId] " +
						"FROM __PayImprestUserAcc__ " +
						"WHERE UserId = {0}"
						, nUserId);
					var oAcc = await loConnection.QueryFirstOrDefaultAsync<AccVectorModel>(lcSql);
					// The transaction check runs before the imprest is loaded, so a committed
					// type-2 transaction in nFPId blocks the insert for every imprest of that
					// period.
					if (oAcc == null) return new(null, "حساب تنخواه کاربر مشخص نیست.");

					// آیا سند اختتامیه قبلا در این دوره ثبت شده است
					if (await loConnection.QueryFirstOrDefaultAsync<dynamic>(
						$"SELECT * FROM __Transaction__ t WHERE t.[Type] =  2 AND t.[Committed] > 0 AND t.FPId = {nFPId}") != null)
						return new(null, "به لحاظ ثبت سند اختتامیه در دورهٔ مالی جاری امکان ثبت ردیف جدید مصرف تنخواه وجود ندارد.");


					// تنخواه انتخاب شده در این دوره مالی
					var loPayImprest = await loConnection.QueryFirstOrDefaultAsync<PayImprest>(
						$"SELECT * FROM __PayImprest__ WHERE  Id = {nPayImprestId} AND FPId = {nFPId}");
					// The imprest is looked up by Id and period only, and ownership is checked
					// afterwards against the user's vector. A missing imprest and one from another
					// vector both return the same message.
					if (loPayImprest == null) return new(null, "تنخواه وجود ندارد یا متعلق به این حساب نیست.");
					if (loPayImprest.AccId != oAcc.AccId || loPayImprest.FAccId != oAcc.FAccId || loPayImprest.CCId != oAcc.CCId || loPayImprest.PrjId != oAcc.PrjId)
						return new(null, "تنخواه وجود ندارد یا متعلق به این حساب نیست.");
					// The checks run in order (cancelled, then unverified with VerifierId 0, then
					// closed), and the first that applies decides the message.
					if (loPayImprest.CancelUserId != 0)
						return new(null, "امکان ثبت ردیف مصرف برای تنخواه باطل شده وجود ندارد.");
					if (loPayImprest.VerifierId == 0)
						return new(null, "تنخواه تأیید نشده است.");
					if (loPayImprest.ClosedUserId != 0)
						return new(null, "امکان ثبت ردیف مصرف برای تنخواه بسته شده وجود ندارد.");

					// نوع تنخواه انتخاب شده
					var loType = await loConnection.QueryFirstOrDefaultAsync<PayImprestType>($"SELECT * FROM __PayImprestType__ WHERE Id = {loPayImprest.IType}");
					if (loType == null) return new(null, "نوع تنخواه وجود ندارد.");
					// An ArticleAmountLimit of 0 means no per-row cap. With a limit of 5,000,000,
					// an amount of 6,000,000 is rejected, and the message shows the limit with
					// group separators via {0:n0}.
					if (loType.ArticleAmountLimit != 0 && model.Amount > loType.ArticleAmountLimit)
						return new(null, "مبلغ وارد شده از سقف مبلغ ردیف مصرف تعیین شده برابر " + string.Format("{0:n0}", loType.ArticleAmountLimit) + " بیشتر است.");

					// جمع خالص مانده تنخواه های قبلی					
					var fPreUsableRemaining = !loPayImprest.UseRemAmount ? 0: await loConnection.QuerySingleAsync<double>(						
							"SELECT COALESCE(SUM(pre.Amount), 0) FROM __PayImprestRemaining__ pre " + Environment.NewLine +
							"INNER JOIN __PayImprest__ p ON pre.ImprestId = p.Id AND pre.FPId = p.FPId " + Environment.NewLine +						
							$"WHERE p.AccId = '{oAcc.AccId}' AND p.FAccId = {oAcc.FAccId} AND p.CCId = {oAcc.CCId} AND p.PrjId = {oAcc.PrjId} AND p.FPId = {nFPId}");

					// مقدار واقعی مانده تنخواه در این تنخواه
					var fPreUsed = await loConnection.QuerySingleAsync<double>(
						$"SELECT COALESCE((SELECT pre.Amount FROM __PayImprestRemaining__ pre WHERE pre.ImprestId = {nPayImprestId} AND pre.FPId = {nFPId}), 0)");

					// جمع مبالغ مصرف ثبت شده برای این تنخواه
					var fSumArticles = await loConnection.QuerySingleAsync<double>(
						$"SELECT COALESCE(dbo.__PayImprestArticlesSum__({nPayImprestId}, {nFPId}, 0), 0)");

					// اگر بر مانده ای باقی خواهد ماند منفی بودن آن را بررسی می کنیم
					var fPreRemaining = loPayImprest.Amount + fPreUsableRemaining - fPreUsed - fSumArticles - model.Amount;
					// The balance is the imprest Amount, plus the period's shared remainders only
					// when this imprest's UseRemAmount is set, minus this imprest's own remainder
					// row, minus the rows already recorded, minus the new amount. For example,
					// 1000 + 200 - 50 - 700 - 400 = 50 is accepted, while a new amount of 500
					// gives -50 and is rejected. A result of exactly zero is allowed.
					if (fPreRemaining < 0) return new(null, "مانده با توجه به مبلغ درخواستی منفی می شود و امکان ثبت این مبلغ ردیف مصرف وجود ندارد.");	

					// The local date, formatted as Gregorian yyyy-MM-dd through the en-US culture,
					// becomes the row's ADate.
					var today = DateTime.Now.Date;
					string todayString = today.ToString("yyyy-MM-dd", new CultureInfo("en-US"));					

					// The new Id is one above the highest Id among this imprest's rows in the
					// period, so the first row gets 1, and gaps below the maximum are never
					// filled.
					var nId = await loConnection.QuerySingleAsync<int>(
						$"SELECT (1 + COALESCE((SELECT MAX(Id) FROM __PayImprestArticle__ WHERE ImprestId = {nPayImprestId} AND FPId = {nFPId}), 0))");

					// The description is converted into the accounting database's code page before
					// saving and sent as an ANSI DbString; when read back it must go through
					// fromLanlafen, as the lines after the insert do.
					model.Description = _codepageService.toLanlafen(model.Description);

					// Only the description goes in as a parameter. The amount is written with
					// InvariantCulture so that a decimal point, not a culture-specific comma,
					// reaches the SQL text. The row's own AccId, FAccId, CCId and PrjId are stored
					// as zeros, and Status starts at 0, which the update method requires before it
					// allows edits.
					string sql = "INSERT INTO __PayImprestArticle__ ( " +
						$"ImprestId, Id, Amount, ADate, ADesc, AType, SPNo, RODesc, FTax, UTax, AccId, FAccId, CCId, PrjId, Status, SDesc, FPId, SPId, SPTasvieId) VALUES ( " + Environment.NewLine +
						$"{nPayImprestId},  -- ImprestId {Environment.NewLine}" +
						$"{nId},  -- Id {Environment.NewLine}" +
						$"{model.Amount.ToString(CultureInfo.InvariantCulture)},  -- Amount {Environment.NewLine}" +
						$"'{todayString}',  -- ADate { Environment.NewLine}" +
						$"@ADesc,  -- ADesc { Environment.NewLine}" +
						$"0,  -- AType { Environment.NewLine}" +
						$"0,  -- SPNo { Environment.NewLine}" +
						$"'',  -- RODesc { Environment.NewLine}" +
						$"0,  -- FTax { Environment.NewLine}" +
						$"0,  -- UTax { Environment.NewLine}" +
						$"'0',  -- AccId { Environment.NewLine}" +
						$"0,  -- FAccId { Environment.NewLine}" +
						$"0,  -- CCId { Environment.NewLine}" +
						$"0,  -- PrjId { Environment.NewLine}" +
						$"0,  -- Status can not be 1 on insert { Environment.NewLine}" +
						$"'',  -- SDesc { Environment.NewLine}" +
						$"{nFPId},  -- FPId {Environment.NewLine}" +
						$"0,  -- SPId { Environment.NewLine}" +
						$"0 -- SPTasvieId { Environment.NewLine}" +
						")";
					// IsAnsi makes Dapper send the parameter as varchar rather than nvarchar.
					await loConnection.ExecuteAsync(sql, new { ADesc = new DbString { Value = model.Description, IsAnsi = true } });

					// Reads the row back by its full key (ImprestId, FPId, Id). QuerySingle throws
					// if the row is absent, and the catch turns that into a failure result.
					var article = await loConnection.QuerySingleAsync<PayImprestArticleModel>(
						$"SELECT * FROM __PayImprestArticle__ WHERE ImprestId = {nPayImprestId} AND FPId = {nFPId} AND Id = {nId}");
					// RowNumber is the count of this imprest's rows in the period after the
					// insert, so it includes the new row, and it equals the row's Id only when no
					// gaps exist.
					article.RowNumber = await loConnection.QuerySingleAsync<int>(
						$"SELECT COUNT(*) FROM __PayImprestArticle__ WHERE ImprestId = {nPayImprestId} AND FPId = {nFPId}");										
					// Both text columns are decoded, including SDesc, which the insert left as an
					// empty string.
					article.ADesc = _codepageService.fromLanlafen(article.ADesc);
					article.SDesc = _codepageService.fromLanlafen(article.SDesc);					

					return new(article, "");
                }
			}
			catch (Exception loEx)
			{
				// The message is the exception's full ToString, including the stack trace.
				return new(null, loEx.ToString());
			}
		}
	/// <summary>
	/// Edits the Amount and ADesc of an existing row after repeating the insert's checks, and also
	/// requires the row to exist and have Status 0. Returns true with an empty message on success,
	/// and false with a message otherwise, including on any exception.
	/// </summary>
	public async Task<LanlafenServiceResult<bool>> UpdatePayImprestArticleAsync(int nUserId, int nPayImprestId, int nId, int nFPId, PayImprestArticleEditorModel model)
		{
			try
			{
				if (model.Amount <= 0) return new(false, "مبلغ وارد شده نامعتبر است.");

				if (model.Description == null) model.Description = "";
				model.Description = model.Description.Trim();
				if (string.IsNullOrEmpty(model.Description)) return new(false, "شرح مصرف وارد نشده است.");

				// نام پایگاه داده مورد نظر به همراه نمونهٔ سرور و شمارهٔ نسخهٔ حسابداری ...			
				var loWorkSpace = await GetPayImprestWorkspaceAsync(nUserId);
				if (loWorkSpace == null) return new(false, "شرکت کاربر مشخص نیست.");

				using (var loConnection = GetConnection(loWorkSpace))
                {
                    await loConnection.OpenAsync();

					var lcSql = string.Format(
						"SELECT [AccId], [FAccId], [CCId], [PrjId] " +
						"FROM __PayImprestUserAcc__ " +
						"WHERE UserId = {0}"
						, nUserId);
					var oAcc = await loConnection.QueryFirstOrDefaultAsync<AccVectorModel>(lcSql);
					if (oAcc == null) return new(false, "حساب تنخواه کاربر مشخص نیست.");

					// آیا سند اختتامیه قبلا در این دوره ثبت شده است
					if (await loConnection.QueryFirstOrDefaultAsync<dynamic>(
						$"SELECT * FROM __Transaction__ t WHERE t.[Type] =  2 AND t.[Committed] > 0 AND t.FPId = {nFPId}") != null)
						return new(false, "به لحاظ ثبت سند اختتامیه در دورهٔ مالی جاری امکان ثبت ردیف جدید مصرف تنخواه وجود ندارد.");

					// تنخواه انتخاب شده در این دوره مالی
					var loPayImprest = await loConnection.QueryFirstOrDefaultAsync<PayImprest>(
						$"SELECT * FROM __PayImprest__ WHERE  Id = {nPayImprestId} AND FPId = {nFPId}");
					if (loPayImprest == null) return new(false, "تنخواه وجود ندارد یا متعلق به این حساب نیست.");
					if (loPayImprest.AccId != oAcc.AccId || loPayImprest.FAccId != oAcc.FAccId || loPayImprest.CCId != oAcc.CCId || loPayImprest.PrjId != oAcc.PrjId)
						return new(false, "تنخواه وجود ندارد یا متعلق به این حساب نیست.");
					if (loPayImprest.CancelUserId != 0)
						return new(false, "امکان ثبت ردیف مصرف برای تنخواه باطل شده وجود ندارد.");
					if (loPayImprest.VerifierId == 0)
						return new(false, "تنخواه تأیید نشده است.");
					if (loPayImprest.ClosedUserId != 0)
						return new(false, "امکان اصلاح ردیف مصرف برای تنخواه بسته شده وجود ندارد.");

					// نوع تنخواه انتخاب شده
					var loType = await loConnection.QueryFirstOrDefaultAsync<PayImprestType>($"SELECT * FROM __PayImprestType__ WHERE Id = {loPayImprest.IType}");
					if (loType == null) return new(false, "نوع تنخواه وجود ندارد.");
					if (loType.ArticleAmountLimit != 0 && model.Amount > loType.ArticleAmountLimit)
						return new(false, "مبلغ وارد شده از سقف مبلغ ردیف مصرف تعیین شده جهت نوع تنخواه بیشتر است.");

					// مشخص کردن ردیف مورد نیاز
					var loArticle = await loConnection.QuerySingleOrDefaultAsync<PayImprestArticle>(
						$"SELECT * FROM __PayImprestArticle__ WHERE ImprestId = {nPayImprestId} AND FPId = {nFPId} AND Id = {nId}");
					// The row is found by its full key, and QuerySingleOrDefault throws if more
					// than one row matches, which the catch below handles.
					if (loArticle == null) return new(false, "ردیف متناظر یافت نشد.");
					// Any non-zero Status blocks editing, so only rows still in their inserted
					// state can change.
					if (loArticle.Status != 0) return new(false, "امکان اصلاح ردیف تأیید شده وجود ندارد.");								

					// جمع خالص مانده تنخواه های قبلی				
					var fPreUsableRemaining = !loPayImprest.UseRemAmount ? 0: await loConnection.QuerySingleAsync<double>(						
							"SELECT COALESCE(SUM(pre.Amount), 0) FROM __PayImprestRemaining__ pre " + Environment.NewLine +
							"INNER JOIN __PayImprest__ p ON pre.ImprestId = p.Id AND pre.FPId = p.FPId " + Environment.NewLine +						
							$"WHERE p.AccId = '{oAcc.AccId}' AND p.FAccId = {oAcc.FAccId} AND p.CCId = {oAcc.CCId} AND p.PrjId = {oAcc.PrjId} AND p.FPId = {nFPId}");

					// مقدار واقعی مانده تنخواه در این تنخواه
					var fPreUsed = await loConnection.QuerySingleAsync<double>(
						$"SELECT COALESCE((SELECT pre.Amount FROM __PayImprestRemaining__ pre WHERE pre.ImprestId = {nPayImprestId} AND pre.FPId = {nFPId}), 0)");

					// جمع مبالغ مصرف ثبت شده برای این تنخواه
					var fSumArticles = await loConnection.QuerySingleAsync<double>(
						$"SELECT COALESCE(dbo.__PayImprestArticlesSum__({nPayImprestId}, {nFPId}, {nId}), 0)");

					// اگر بر مانده ای باقی خواهد ماند منفی بودن آن را بررسی می کنیم
					var fPreRemaining = loPayImprest.Amount + fPreUsableRemaining - fPreUsed - fSumArticles - model.Amount;
					// Uses the same formula as the insert, but the articles sum is requested with
					// nId as the third argument where the insert passes 0, and the amount checked
					// is the new one. For example, with an imprest of 1000, no shared or own
					// remainder and a returned sum of 600, a new amount of 450 gives -50 and is
					// rejected.
					if (fPreRemaining < 0) return new(false, "مانده با توجه به مبلغ درخواستی منفی می شود و امکان ثبت این مبلغ ردیف مصرف وجود ندارد.");	

					model.Description = _codepageService.toLanlafen(model.Description);

					// The WHERE clause uses the same three-part key, and only Amount and ADesc
					// change, so ADate, Status and the other columns keep their inserted values.
					string sql = $"UPDATE __PayImprestArticle__ SET Amount = {model.Amount.ToString(CultureInfo.InvariantCulture)}, ADesc = @ADesc WHERE ImprestId = {nPayImprestId} AND Id = {nId} AND FPId = {nFPId}";	
					await loConnection.ExecuteAsync(sql, new { ADesc = new DbString { Value = model.Description, IsAnsi = true } });

					return new(true, "");
                }
			}
			catch (Exception loEx)
			{
				// Returns false with the exception's full ToString, as the insert path does with
				// null.
				return new(false, loEx.ToString());
			}
		}
	}
}
