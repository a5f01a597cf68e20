using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BaseServices.Services.Implementation;
using Dapper;

namespace BaseServices
{
    public partial class WSDataAccessLayer
    {
        private class RelatedItemRow
        {
            public string Code { get; set; }
            public string Name { get; set; }
            public double Debit { get; set; }
            public double Credit { get; set; }
        }

        /// <summary>
        /// The items related to a central item, with their balances, for the web ("accrels"): one
        /// PaginatedStringArrayData for each part of the vector, in AccVectorPart order, each row
        /// [code, name, debit, credit, balance] summed over the period's document lines (__Article__)
        /// that name both the central item and the row's item.
        /// The central item is the account fullId by default; activePart makes it the detail
        /// account, cost center or project whose id fullId gives. For an account centre the account
        /// part lists the account and the accounts under it (only those with none under them when
        /// usableAccs), and the other parts the items put with it by __AccVsDetail__, __AccVsCC__
        /// and __AccVsPrj__; for another centre, the account part lists the accounts it is put with,
        /// its own part the item itself, and the two others nothing.
        /// Null with a message when the workspace or the central item is not found or the user may
        /// not use the account.
        /// </summary>
        public PaginatedStringArrayData[] GetAccountRelatedItems(int workspaceId, int fpId, int userId, string fullId,
            bool usableAccs, AccVectorPart activePart, out string exceptionStr)
        {
            exceptionStr = "";
            string sql = "";
            try
            {
                var ws = GetWorkspaceInfo(workspaceId, out exceptionStr);
                if (ws == null)
                    return null;
                using var cn = GetConnection(ws);
                cn.Open();
                bool admin = IsAdmin(userId);
                var param = new DynamicParameters(new
                {
                    fpId, fullId = fullId ?? "", ugUserId = admin ? -1 : userId,
                    ugGroupId = admin ? -1 : GetGroupIdHavingUser(userId),
                    id = int.TryParse(fullId, NumberStyles.Integer, CultureInfo.InvariantCulture, out int id) ? id : -1,
                });
                var parts = new (string table, string relation, string relationId, string articleColumn)[]
                {
                    ("__Account__", null, null, "AccountId"),
                    ("__DetailAcc__", "__AccVsDetail__", "FAccId", "FAccId"),
                    ("__CostCenter__", "__AccVsCC__", "CCId", "CostCenter"),
                    ("__Project__", "__AccVsPrj__", "PrjId", "Project"),
                };
                var center = parts[(int)activePart];
                string centerKey = activePart == AccVectorPart.Account ? "FullId = @fullId" : "Id = @id";
                sql = $"SELECT COUNT(*) FROM {center.table} WHERE {centerKey} AND FPId = @fpId";
                if (cn.QueryFirst<int>(sql, param) == 0)
                {
                    exceptionStr = "قلم مرکزی یافت نشد.";
                    return null;
                }
                if (activePart == AccVectorPart.Account &&
                    cn.QueryFirst<int>(sql = "SELECT COUNT(*) FROM __Account__ a WHERE a.FullId = @fullId AND a.FPId = @fpId" +
                                             AccountingRepository.AccessFilter("a"), param) == 0)
                {
                    exceptionStr = "دسترسی به حساب وجود ندارد.";
                    return null;
                }

                // The lines of the central item: an account and the accounts under it, or the item.
                string centerLines = activePart == AccVectorPart.Account
                    ? "art.AccountId LIKE @fullId + '%'"
                    : $"art.{center.articleColumn} = @id";
                var result = new PaginatedStringArrayData[parts.Length];
                for (int p = 0; p < parts.Length; p++)
                {
                    var part = parts[p];
                    bool isAccount = p == (int)AccVectorPart.Account;
                    string code = isAccount ? "i.FullId" : "CAST(i.Id AS varchar(20))";
                    string where;
                    if (p == (int)activePart)
                        where = isAccount ? "i.FullId LIKE @fullId + '%'" + (usableAccs ? AccountingRepository.UsableFilter("i") : "") : "i.Id = @id";
                    else if (activePart == AccVectorPart.Account)
                        where = $"EXISTS (SELECT 1 FROM {part.relation} r WHERE r.{part.relationId} = i.Id AND r.FullId = @fullId AND r.FPId = i.FPId)";
                    else if (isAccount)
                        where = $"EXISTS (SELECT 1 FROM {center.relation} r WHERE r.FullId = i.FullId AND r.{center.relationId} = @id AND r.FPId = i.FPId)" +
                                (usableAccs ? AccountingRepository.UsableFilter("i") : "") + AccountingRepository.AccessFilter("i");
                    else
                        where = "1 = 0";
                    string itemLines = isAccount ? "art.AccountId LIKE i.FullId + '%'" : $"art.{part.articleColumn} = i.Id";
                    sql = $"SELECT {code} AS Code, i.Name, " +
                          $"(SELECT COALESCE(SUM(art.Debit), 0) FROM __Article__ art WHERE art.FPId = i.FPId AND {itemLines} AND {centerLines}) AS Debit, " +
                          $"(SELECT COALESCE(SUM(art.Credit), 0) FROM __Article__ art WHERE art.FPId = i.FPId AND {itemLines} AND {centerLines}) AS Credit " +
                          $"FROM {part.table} i WHERE i.FPId = @fpId AND {where} ORDER BY {(isAccount ? "i.FullId" : "i.Id")}";
                    var rows = cn.Query<RelatedItemRow>(sql, param)
                        .Select(r => new[]
                        {
                            r.Code, _codepageService.fromLanlafen(r.Name),
                            r.Debit.ToString(CultureInfo.InvariantCulture), r.Credit.ToString(CultureInfo.InvariantCulture),
                            (r.Debit - r.Credit).ToString(CultureInfo.InvariantCulture),
                        }).ToArray();
                    result[p] = new PaginatedStringArrayData { TotalDataSize = rows.Length, CurrentPageIndex = 0, Data = rows };
                }
                return result;
            }
            catch (Exception e)
            {
                exceptionStr = "sql= " + sql + " " + Environment.NewLine + "exception: " + e;
                return null;
            }
        }
    }
}
