/*
 * Holds connection settings that callers fill in through SqlConnectionStringBuilder, and opens a
 * new SqlConnection from them on each call, wrapped for the caller to dispose.
 */
using System.Data.SqlClient;

namespace Lorritor.DBInstall
{
    public class InstallSqlConnection
    {
        public SqlConnectionStringBuilder SqlConnectionStringBuilder { get; } = new();

        public InstallSqlConnectionWrapper BuildAndOpenSqlConnection()
        {
            var connection = new SqlConnection(SqlConnectionStringBuilder.ConnectionString);
            connection.Open();
            return new InstallSqlConnectionWrapper(connection);
        }
    }
}
