/*
 * Declares workspace-database lookups: per-user fiscal period access and selection, plus
 * GetConnection, which returns a SqlConnection for a WorkSpace. The Android variant returns a
 * FiscalPeriod rather than an id.
 */
using System.Data.SqlClient;
using System.Threading.Tasks;
using BaseServices.Models;
using MinoTo;

namespace BaseServices.Repository.Contract {
    public interface IWSDataAccessLayer {
        bool IsFiscalPeriodAccessibleForUser(int workspaceId, int fpId, int userId);
        int GetLastAccessibleFPIdForUser(int workspaceId, int userId);
        int GetCurrentAccessibleFPIdForUser(int workspaceId, int userId);
        FiscalPeriod GetCurrentAccessibleFPIdForAndroidUser(int workspaceId, int userId);
        FiscalPeriod GetFiscalPeriod(int workspaceId, int fpId);
        System.Collections.Generic.IEnumerable<FiscalPeriod> GetUserAccessibleFiscalPeriods(int workspaceId, int userId);
		SqlConnection GetConnection(WorkSpace ws);
    }
}
