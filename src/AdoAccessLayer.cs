/*
 * Base for ADO.NET data access: it recognises the master administrator by a fixed user id and runs
 * a SQL query into a DataTable, returning the table's rows.
 */
using System.Data;
using System.Data.SqlClient;
using MinoTo;

namespace BaseServices
{
    public class AdoAccessLayer
    {
        public const int MASTER_DBA_ID = 1;

        public bool IsAdmin(int nUserId)
        {
            // Only user id 1 counts as admin; every other id, including 0, returns false.
            return nUserId == MASTER_DBA_ID;
        }

        protected DataRowCollection GetQueryResults(SqlConnection connection, string query)
        {
            using (SqlDataAdapter adapter = new SqlDataAdapter(query, connection))
            {
                using (DataTable dt = new DataTable())
                {
                    // Fill opens and closes the connection itself when it is passed in closed.
                    adapter.Fill(dt);
                    return dt.Rows;
                }
            }
        }
    }
}
