/*
 * Starts a separate SQL Server-compatible process from the stubs/SqlServer build, shared by each
 * test class that takes this fixture, and gives tests connection strings and a single-value query
 * helper. The constructor walks up from the test binaries to the folder holding stubs/SqlServer.
 * It launches the server with port 0 and a fresh data folder, then reads the first output line to
 * learn the port that was actually bound. Dispose clears pooled connections, kills the process,
 * waits for it to exit and then deletes the data folder.
 */
using System;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;

namespace Tests
{
    /// <summary>
    /// Starts the SQL Server stand-in (stubs/SqlServer, built by tests/run.sh) on a free port of
    /// 127.0.0.1 with a temporary data folder, once for each test class that takes it.
    /// Its SQL Browser answers on the port that App.config gives the SMO stand-in.
    /// </summary>
    public sealed class SqlServerFixture : IDisposable
    {
        public const string SaPassword = "Sa_Test_2026";
        public const int BrowserPort = 14341;
        readonly Process process;
        public readonly string DataDir = Path.Combine(Path.GetTempPath(), "sqlstandin_" + Guid.NewGuid().ToString("N"));
        public readonly string Server;

        public SqlServerFixture()
        {
            string root = AppDomain.CurrentDomain.BaseDirectory;
            // TrimEnd drops the trailing slash of BaseDirectory, without which GetDirectoryName
            // would return the same folder again. If no such folder exists, root eventually
            // becomes null and Path.Combine throws.
            while (!Directory.Exists(Path.Combine(root, "stubs", "SqlServer")))
                root = Path.GetDirectoryName(root.TrimEnd('/'));
            string dll = Path.Combine(root, "stubs", "SqlServer", "bin", "Debug", "net10.0", "SqlServer.dll");
            process = Process.Start(new ProcessStartInfo("dotnet", string.Format("\"{0}\" --port 0 --data \"{1}\" --sa-password {2} --browser-port {3}", dll, DataDir, SaPassword, BrowserPort))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
            });
            // Blocks until the first output line arrives. A null, meaning the stream ended,
            // becomes empty and triggers the exception below.
            string line = process.StandardOutput.ReadLine() ?? "";
            if (!line.StartsWith("listening on 127.0.0.1:"))
                throw new InvalidOperationException("the SQL Server stand-in did not start: " + line);
            Server = "127.0.0.1," + line.Substring("listening on 127.0.0.1:".Length);
        }

        public string ConnectionString(string database = "master", string user = "sa", string password = SaPassword)
        {
            return new SqlConnectionStringBuilder { DataSource = Server, InitialCatalog = database, UserID = user, Password = password }.ConnectionString;
        }

        public object Scalar(string sql, string database = "master")
        {
            using (SqlConnection conn = new SqlConnection(ConnectionString(database)))
            using (SqlCommand cmd = new SqlCommand(sql, conn))
            {
                conn.Open();
                return cmd.ExecuteScalar();
            }
        }

        public void Dispose()
        {
            SqlConnection.ClearAllPools();
            process.Kill();
            process.WaitForExit();
            Directory.Delete(DataDir, true);
        }
    }
}
