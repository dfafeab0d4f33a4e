/*
 * Upgrades a SQL Server database to a target version by running versioned .sql scripts in
 * ascending order on one connection. It ensures a single-value DBVersion table exists, reads the
 * current version, and rewrites that value after each script succeeds. The first SqlException
 * stops the run, and the returned log names the last version reached.
 */
using System;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Text;

namespace Lorritor.DBInstall
{
    public class InstallHandler
    {
        public InstallResult InstallDb(string scriptsPath, Version targetVersion, InstallSqlConnection connection)
        {
            var log = new StringBuilder();
            using (var sqlConnection = connection.BuildAndOpenSqlConnection())
            using (var command = sqlConnection.CreateCommandNoTimeout())
            {
                command.CommandText = "IF NOT EXISTS (SELECT 1 FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_TYPE='BASE TABLE' AND TABLE_NAME='DBVersion') CREATE TABLE DBVersion (Version nvarchar(50) NOT NULL)";
                command.ExecuteNonQuery();
                command.CommandText = "SELECT Version FROM DBVersion";
                // An empty DBVersion table makes ExecuteScalar return null, so a fresh database
                // counts as 0.0 and every script up to the target runs.
                var version = Version.Parse(command.ExecuteScalar() as string ?? "0.0");
                log.AppendLine($"Database version found: {version}");

                // Every .sql file name must parse as a Version, such as 1.2.sql. A name like 1.sql
                // or setup.sql makes Version.Parse throw when the loop starts enumerating, because
                // OrderBy reads all files before the first script runs.
                var scripts = Directory.GetFiles(scriptsPath, "*.sql")
                    .Select(file => (File: file, Version: Version.Parse(Path.GetFileNameWithoutExtension(file))))
                    .Where(script => script.Version > version && script.Version <= targetVersion)
                    .OrderBy(script => script.Version);
                foreach (var script in scripts)
                {
                    log.AppendLine($"Running {script.File}");
                    try
                    {
                        command.CommandText = File.ReadAllText(script.File);
                        command.ExecuteNonQuery();
                        command.CommandText = "DELETE FROM DBVersion; INSERT INTO DBVersion (Version) VALUES (@version)";
                        command.Parameters.AddWithValue("@version", script.Version.ToString());
                        command.ExecuteNonQuery();
                        // Clearing the parameters keeps @version from being added twice when the
                        // next script's version is written.
                        command.Parameters.Clear();
                    }
                    catch (SqlException e)
                    {
                        log.AppendLine($"{script.File} failed: {e.Message}");
                        // The version variable is not advanced here, so the final log line names
                        // the last script that completed.
                        break;
                    }
                    version = script.Version;
                }
                log.AppendLine($"Database version reached: {version}");
            }
            return new InstallResult { ActivityLog = log.ToString() };
        }
    }

    public class InstallResult
    {
        public string ActivityLog { get; set; }
    }
}
