/*
 * Deploys a database from command-line arguments, then writes message-broker settings into it.
 * Main must call InitParametersForInstallation first, because the later steps read the static
 * fields it fills. Arguments are: 0 connection string, 1 target version, 2 scripts path, and 3 to
 * 6 host, user name, password and virtual host. InstallHandler runs the scripts up to the target
 * version, and a follow-up batch updates ConfigurationGroupParameters only if that table exists.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Text;
using Lorritor.DBInstall;

namespace DBDeployAndUpdate
{
    class Program
    {
        private static System.Version _targetVersion;
        private static InstallSqlConnection _connectionString;
        private static string _scriptsPath;
        private static InstallHandler _installHandler;

        static void Main(string[] args)
        {
            Console.Out.WriteLine("Starting to deploy DB");

            // With fewer than seven arguments the process exits with code 1 before touching the
            // database.
            InitParametersForInstallation(args);
            DeployAndUpdateDB();
            UpdateServiceBrokerConfigurationsOnDB(args);
        }

        private static void UpdateServiceBrokerConfigurationsOnDB(string[] args)
        {
            using (InstallSqlConnectionWrapper sqlConnection = _connectionString.BuildAndOpenSqlConnection())
            {
                var data = new DataSet();
                // Always returns one row whose res is 1 or 0, so databases without the table are
                // left untouched.
                using (var command = new SqlCommand("IF EXISTS (SELECT 1 FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_TYPE='BASE TABLE' AND TABLE_NAME='ConfigurationGroupParameters') SELECT 1 AS res ELSE SELECT 0 AS res", sqlConnection.Connection))
                {
                    var adapter = new SqlDataAdapter
                    {
                        SelectCommand = command
                    };
                    adapter.Fill(data);

                    // The literals 1 and 0 come back as int, so the direct cast holds.
                    var res = (int)data.Tables[0].Rows[0]["res"];
                    if (res == 0)
                    {
                        return;
                    }
                }
                
                Console.Out.WriteLine("Updating ConfigurationGroupParameters table with service broker configurations parameters");
                
                using (var command = sqlConnection.CreateCommandNoTimeout())
                {
                    // All four updates go in one batch, separated by semicolons.
                    command.CommandText = BuildUpdateConfigurationGroupParametersQuery(args);
                    command.ExecuteNonQuery();
                }

                Console.Out.WriteLine("finished to update ConfigurationGroupParameters table with service broker configurations parameters");
            }
        }

        private static string BuildUpdateConfigurationGroupParametersQuery(string[] args)
        {
            var query = new StringBuilder();

            query.Append(BuildUpdateRow("Host", args[3]));
            query.Append(BuildUpdateRow("UserName", args[4]));
            query.Append(BuildUpdateRow("Password", args[5]));
            query.Append(BuildUpdateRow("VirtualHost", args[6]));


            return query.ToString();
        }

        private static string BuildUpdateRow(string parameterTitle, string valueToUpdate)
        {
            // Doubling single quotes keeps the text inside the SQL literal, so O'Brien becomes
            // O''Brien. A null value interpolates as empty, giving Value=''.
            var safeValue = valueToUpdate?.Replace("'", "''");
            var safeTitle = parameterTitle?.Replace("'", "''");
            return $"update ConfigurationGroupParameters set Value='{safeValue}' where ParameterId=(select Id from ConfigurationParameterTypes where Title='{safeTitle}'); ";
        }

        private static void InitParametersForInstallation(string[] args)
        {
            Console.Out.WriteLine($"Init Parameters For Installation - number of parameters in args: {args.Length}");
            if (args.Length < 7) Environment.Exit(1);

            PrintParametersToConsole(args);
            _connectionString = ParseToSqlConnection(args[0]);
            _targetVersion = ParseToDbVersion(args[1]);
            _scriptsPath = args[2];
            _installHandler = new InstallHandler();
        }

        private static void PrintParametersToConsole(string[] args)
        {
            Console.Out.WriteLine("Parameters values: ");
            for (var i = 0; i < args.Length; i++)
            {
                // Index 5 holds the password and is masked in the log.
                Console.Out.WriteLine(i == 5 ? "****" : args[i]);
            }
        }

        private static void DeployAndUpdateDB()
        {
            var sw = Stopwatch.StartNew();

            // The returned result's ActivityLog is printed after the timing line.
            var result = _installHandler.InstallDb(_scriptsPath, _targetVersion, _connectionString);

            sw.Stop();
            Console.Out.WriteLine("Install took {0} seconds{1}", sw.Elapsed.TotalSeconds, Environment.NewLine);

            Console.Out.WriteLine(result.ActivityLog);
        }

        private static void WriteToConsole(string message)
        {
            Console.Out.WriteLine(message);
        }
        
        private static InstallSqlConnection ParseToSqlConnection(string connection)
        {
            // The nested initializer sets ConnectionString on the builder the new object already
            // holds, rather than assigning a new builder.
            return new InstallSqlConnection { SqlConnectionStringBuilder = { ConnectionString = connection } };
        }

        private static System.Version ParseToDbVersion(string targetVersion)
        {
            var version = System.Version.Parse(targetVersion);
            return new System.Version(version.Major, version.Minor, Math.Max(version.Build, 0), 0);
        }
    }
}
