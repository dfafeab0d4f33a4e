/*
 * Owns an open SqlConnection, closing it on Dispose, and creates commands with timeout 0 so long
 * scripts never time out.
 */
using System;
using System.Data.SqlClient;

namespace Lorritor.DBInstall
{
    public class InstallSqlConnectionWrapper(SqlConnection connection) : IDisposable
    {
        public SqlConnection Connection { get; } = connection;

        public SqlCommand CreateCommandNoTimeout() => new SqlCommand { Connection = Connection, CommandTimeout = 0 };

        public void Dispose() => Connection.Dispose();
    }
}
