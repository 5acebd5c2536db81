// Stand-in for the SMO members this project calls (Microsoft.SqlServer.Management.Common):
// the served SMO packages take Microsoft.Data.SqlClient connections and do not run under Mono.
// Only the members the code calls, doing the work over the System.Data.SqlClient connection.
using System;
using System.Data.SqlClient;
using System.Text.RegularExpressions;

namespace Microsoft.SqlServer.Management.Common
{
    public class ServerConnection
    {
        static readonly Regex GoRegex = new Regex(@"^\s*go\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase);
        SqlTransaction transaction;

        public ServerConnection(SqlConnection sqlConnection)
        {
            SqlConnectionObject = sqlConnection;
        }

        public SqlConnection SqlConnectionObject { get; private set; }

        public void BeginTransaction()
        {
            transaction = Open().BeginTransaction();
        }

        public void CommitTransaction()
        {
            transaction.Commit();
            transaction = null;
        }

        public void RollBackTransaction()
        {
            transaction.Rollback();
            transaction = null;
        }

        /// <summary>Runs the text batch by batch (GO lines split it) in the open transaction.</summary>
        public int ExecuteNonQuery(string sqlCommand)
        {
            int rows = 0;
            foreach (string batch in GoRegex.Split(sqlCommand))
            {
                if (batch.Trim().Length == 0)
                    continue;
                rows += (int)Run(batch, c => c.ExecuteNonQuery());
            }
            return rows;
        }

        public object ExecuteScalar(string sqlCommand)
        {
            return Run(sqlCommand, c => c.ExecuteScalar());
        }

        internal SqlConnection Open()
        {
            if (SqlConnectionObject.State != System.Data.ConnectionState.Open)
                SqlConnectionObject.Open();
            return SqlConnectionObject;
        }

        object Run(string text, Func<SqlCommand, object> action)
        {
            using (SqlCommand command = new SqlCommand(text, Open(), transaction))
            {
                // A timeout of 0 lets a command run without limit, whereas SMO's ServerConnection
                // applies its StatementTimeout, 600 seconds unless set.
                command.CommandTimeout = 0;
                try
                {
                    return action(command);
                }
                catch (SqlException ex)
                {
                    throw new ExecutionFailureException("An exception occurred while executing a Transact-SQL statement or batch.", ex);
                }
            }
        }
    }

    public class ExecutionFailureException : Exception
    {
        public ExecutionFailureException(string message, Exception innerException) : base(message, innerException) { }
    }

    public delegate void ServerMessageEventHandler(object sender, ServerMessageEventArgs e);

    public class ServerMessageEventArgs : EventArgs
    {
        public ServerMessageEventArgs(SqlError error)
        {
            Error = error;
        }

        public SqlError Error { get; private set; }

        public override string ToString()
        {
            return Error == null ? "" : Error.Message;
        }
    }
}
