/*
 * Returns a workspace's customers as rows of display strings for a lookup. The workspace overload
 * resolves the workspace, opens a connection and hands it to the connection overload. That
 * overload narrows the user filter and normalizes the search term through the codepage service. It
 * then builds one SQL query filtered by fpId, type, active flag and assigned user, and converts
 * each row's text fields back with fromLanlafen. All matches come back as a single page, and
 * exceptionStr carries the error text when the query fails.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using BaseServices.Repository.Contract;
using Dapper;

namespace BaseServices
{
	public partial class WSDataAccessLayer
	{
		/// <summary>
		/// LookupCustomers on the company database of the workspace (the form
		/// LanlafenSalesPurchaseController calls): null with a message when the workspace is not
		/// found.
		/// </summary>
		public PaginatedStringArrayData LookupCustomers(int workspaceId, string searchTerm, int notType, int fpId, int active, int userId, out string exceptionStr)
		{
			var ws = GetWorkspaceInfo(workspaceId, out exceptionStr);
			if (ws == null)
				return null;
			// The connection stays open only while the inner overload runs and is disposed when
			// the using block ends.
			using (var connection = GetConnection(ws))
			{
				connection.Open();
				return LookupCustomers(connection, searchTerm, notType, fpId, active, userId, out exceptionStr);
			}
		}

		public PaginatedStringArrayData LookupCustomers(SqlConnection connection, string searchTerm, int notType, int fpId, int active, int userId, out string exceptionStr)
		{
			// An empty string means success; setting it first leaves it assigned on every return
			// path.
			exceptionStr = "";

			// userId -1 turns off the per-user filter in the WHERE clause. Admins see every
			// customer, and so does a non-admin when no customer under this fpId has any user
			// assignment.
			if (IsAdmin(userId))
				userId = -1;
			else
			{
				int? assignedCustomerId = connection.QueryFirstOrDefault<int?>($"SELECT TOP 1 CustomerId FROM __CustomerAndUser__ WHERE FPId = {fpId}");
				if (assignedCustomerId == null)
					userId = -1;
			}

			// A null term becomes empty, and after trimming and conversion a lone "*" also means
			// no text filter.
			if (searchTerm == null)
				searchTerm = "";
			searchTerm = searchTerm.Trim();
			searchTerm = _codepageService.toLanlafen(searchTerm);
			if (searchTerm == "*")
				searchTerm = "";

			// This second form of the term is matched too, so a column passes if it contains
			// either form.
			string arabicSearchTerm = _codepageService.numsToLanlafen(searchTerm);

			// The column order here fixes the indexes read below. The -1 values turn filters off:
			// with active = -1, (Active = -1 OR -1 = -1) is true for every row, and the same holds
			// for notType. Id 0 is always excluded.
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
				$"AND ( Type <> {notType} OR  {notType} = -1 ) " +
				$"AND ( Active = {active}  OR  {active} = -1 ) " +
				$"AND ( {userId} = -1 OR ({userId} <> -1 AND (Id IN (SELECT CustomerId FROM __CustomerAndUser__ WHERE UserId = {userId} AND FPId = {fpId}) ) ) ) ";
			// The term is bound as a parameter, so it reaches LIKE as data. With an empty term the
			// whole OR block is left out, and every row passing the other filters is returned.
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
					da.SelectCommand.Parameters.Add("@searchTerm", SqlDbType.VarChar).Value = searchTerm;
					// A null converted term is bound as an empty string rather than DBNull.
					da.SelectCommand.Parameters.Add("@arabicSearchTerm", SqlDbType.VarChar).Value = arabicSearchTerm ?? "";
					using (var dt = new DataTable())
					{
						da.Fill(dt);

						List<string[]> sra = new List<string[]>();
						// These positions mirror the SELECT list. Adding or moving a column there
						// must be matched here and in the array built below.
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
                        // n0 groups thousands with no decimals and n2 keeps two, both under the
                        // current culture. For example, under en-US a credit of 1234567 shows as
                        // 1,234,567 and a discount of 12.5 shows as 12.50.
                        string sFormat = "{0:n0}";
                        string dFormat = "{0:n2}";
						foreach(DataRow row in dt.Rows)
						{
							// Text columns are converted back with fromLanlafen, while Id,
							// SubscriptionNo and Email are passed through as stored. DBNull values
							// become empty strings through both ToString and string.Format.
							sra.Add(
								new string[]{
									row[0].ToString(),//کد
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

						// No paging is done here: TotalDataSize is the full row count, and every
						// row sits on page 0.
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
				// The message holds the full SQL text followed by the exception, and the caller
				// gets null.
				exceptionStr = "sql= " + sql + " " + Environment.NewLine + "exception: " + e.ToString();
				return null;
			}
		}
	}
}
