using System.Collections.Generic;
using System.Data;
using System.Linq;
using Dapper;

namespace BaseServices
{
    /// <summary>
    /// The Dapper wrappers that the repositories (Services/Implementation) call on their base.
    /// Each opens the connection if it is closed and runs the statement with its parameters and
    /// transaction. errIndex is the caller's current error code: the wrappers leave it as it is,
    /// and a failing statement throws to the caller, which reports that code.
    /// </summary>
    public partial class SysDataAccessLayer
    {
        private static IDbConnection Opened(ref IDbConnection connection)
        {
            if (connection.State != ConnectionState.Open) connection.Open();
            return connection;
        }

        public List<T> ExecuteQuery<T>(ref IDbConnection connection, string sql, ref int errIndex,
            object param = null, IDbTransaction transaction = null) =>
            Opened(ref connection).Query<T>(sql, param, transaction).ToList();

        public T ExecuteQueryFirst<T>(ref IDbConnection connection, string sql, ref int errIndex,
            object param = null, IDbTransaction transaction = null) =>
            Opened(ref connection).QueryFirst<T>(sql, param, transaction);

        public T ExecuteQueryFirstOrDefault<T>(ref IDbConnection connection, string sql, ref int errIndex,
            object param = null, IDbTransaction transaction = null) =>
            Opened(ref connection).QueryFirstOrDefault<T>(sql, param, transaction);

        /// <summary>The first row as a dynamic object (its columns by name), or null.</summary>
        public dynamic ExecuteQueryFirstOrDefault(ref IDbConnection connection, string sql, ref int errIndex,
            object param = null, IDbTransaction transaction = null) =>
            Opened(ref connection).QueryFirstOrDefault(sql, param, transaction);

        /// <summary>Runs a statement; returns the number of rows it affected.</summary>
        public int Execute(ref IDbConnection connection, string sql, ref int errIndex,
            object param = null, IDbTransaction transaction = null) =>
            Opened(ref connection).Execute(sql, param, transaction);

        /// <summary>One more than the largest <paramref name="column"/> of the table (under the WHERE condition, if given), 1 for none.</summary>
        public int GetNextId(ref IDbConnection connection, string table, string column, string where,
            ref int errIndex, object param = null, IDbTransaction transaction = null)
        {
            var sql = $"SELECT COALESCE(MAX({column}), 0) + 1 FROM {table}" +
                      (string.IsNullOrWhiteSpace(where) ? "" : $" WHERE {where}");
            return ExecuteQueryFirst<int>(ref connection, sql, ref errIndex, param, transaction);
        }
    }
}

namespace BaseServices
{
    /// <summary>Reports an exception that a repository caught, with the SQL it was running.</summary>
    public static class ExceptionHandlerService
    {
        public static void PublishError(System.Exception exception, string query)
        {
            System.Console.Error.WriteLine($"{System.DateTime.Now:yyyy-MM-dd HH:mm:ss} {exception.GetType().Name}: {exception.Message}" +
                (string.IsNullOrEmpty(query) ? "" : System.Environment.NewLine + "sql= " + query));
        }
    }
}
