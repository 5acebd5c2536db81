/*
 * Lists the logins connected to a given database, other than 'sa' and a configured current login,
 * by querying sys.sysprocesses through an SQLExt helper. The constructor creates that helper and
 * hooks OnSqlExtEvent to it, so any event the helper raises is passed on to handlers that callers
 * add through SqlExt_RegisterEvent. WhoNow points the helper at the supplied connection string and
 * opens the command's connection. It then reads one login name per matching process row into
 * DB_loginnames and closes the connection before returning. Callers set CurrentUserLogin before
 * WhoNow so that their own login is left out of the result.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;

namespace UpdatePackage
{
    class Database_WhoConnect
    {
        /// <summary>
        /// Shared helper whose Current_SqlConnectionStringBuilder is overwritten by each WhoNow
        /// call, so every call on one instance targets whichever data source was passed last.
        /// </summary>
        SQLExt sqlExt;

        private bool reportOnlyError;

        #region Database_WhoConnect.DatabaseWhoConnect_Handler
        public delegate void DatabaseWhoConnect_Handler(string operationName, string operationMessage, bool? isSuccess, TimeSpan? timeElapsed);
        event DatabaseWhoConnect_Handler DatabaseWhoConnect_ListOfHandlers;
        #endregion

        #region Database_WhoConnect.SqlExt_Handler
        public delegate void SqlExt_Handler(string operationName, string operationMessage, bool? isSuccess, TimeSpan? timeElapsed);
        event SqlExt_Handler SqlExt_ListOfHandlers;
        #endregion

        #region Database_WhoConnect()
        public Database_WhoConnect()
            : base()
        {
            reportOnlyError = true;

            sqlExt = new SQLExt();
            // The handler is registered once here, so helper events are forwarded for the whole
            // life of the instance; if no handlers were added through SqlExt_RegisterEvent,
            // OnSqlExtEvent simply drops them.
            sqlExt.SQLExt_RegisterEvent(new SQLExt.SQLExt_Handler(OnSqlExtEvent));
        }
        #endregion
        #region ReportOnlyError
        public bool ReportOnlyError
        {
            get { return reportOnlyError; }
            set { reportOnlyError = value; }
        }
        #endregion
        #region DatabaseWhoConnect_RegisterEvent
        public void DatabaseWhoConnect_RegisterEvent(DatabaseWhoConnect_Handler methodToCall)
        {
            DatabaseWhoConnect_ListOfHandlers += new DatabaseWhoConnect_Handler(methodToCall);
        }
        #endregion
        #region OnDatabaseWhoConnectEvent
        private void OnDatabaseWhoConnectEvent(string operationName, string operationMessage, bool? isSuccess, TimeSpan? timeElapsed)
        {
            // Raising the event only when the list is non-null keeps an event with no subscribers
            // from throwing a NullReferenceException.
            if (DatabaseWhoConnect_ListOfHandlers != null)
                DatabaseWhoConnect_ListOfHandlers(operationName, operationMessage, isSuccess, timeElapsed);
        }
        #endregion
        #region SqlExt_RegisterEvent
        public void SqlExt_RegisterEvent(SqlExt_Handler methodToCall)
        {
            SqlExt_ListOfHandlers += new SqlExt_Handler(methodToCall);
        }
        #endregion
        #region OnSqlExtEvent
        private void OnSqlExtEvent(string operationName, string operationMessage, bool? isSuccess, TimeSpan? timeElapsed)
        {
            if (SqlExt_ListOfHandlers != null)
                SqlExt_ListOfHandlers(operationName, operationMessage, isSuccess, timeElapsed);
        }
        #endregion

        #region CurrentUserLogin
        private string currentUserLogin;
        public string CurrentUserLogin { get { return currentUserLogin; } set { currentUserLogin = value; } }
        #endregion
        #region DB_loginnames
        public List<string> DB_loginnames { get; private set; }
        #endregion
        #region WhoNow
        /// <summary>
        /// Returns true when the query ran and its reader was read to the end, and false when the
        /// connection would not open or no reader came back; in both false cases DB_loginnames
        /// stays as the empty list created below.
        /// </summary>
        public bool WhoNow(SqlConnectionStringBuilder DataSource_SqlConnectionStringBuilder)
        {
            // Reset Current_SqlConnectionStringBuilder
            sqlExt.Current_SqlConnectionStringBuilder = DataSource_SqlConnectionStringBuilder;

            // Reset : loginnames
            DB_loginnames = new List<string>();

            // sysprocesses has one row per server process, so a login with three open sessions on
            // the database is added three times; the server filters out rows for sa and for
            // @currentLogin.
            SqlCommand DBGetUsersAccessesCmd = sqlExt.CreateSqlCommand(CommandType.Text, "select * from sys.sysprocesses where DB_NAME(dbid)=@dbName and loginame <> 'sa' and loginame <> @currentLogin");
            DBGetUsersAccessesCmd.Parameters.AddWithValue("@dbName", DataSource_SqlConnectionStringBuilder.InitialCatalog ?? string.Empty);
            // A null CurrentUserLogin is sent as an empty string, so then only 'sa' is excluded
            // unless some login name is literally empty.
            DBGetUsersAccessesCmd.Parameters.AddWithValue("@currentLogin", currentUserLogin ?? string.Empty);
            if (!sqlExt.SqlConnection_Open(DBGetUsersAccessesCmd.Connection))
            {
                return false;
            }

            SqlDataReader DBUsersAccessesReader = sqlExt.ExecureReader(DBGetUsersAccessesCmd);

            if (DBUsersAccessesReader != null)
            {
                try
                {
                    while (DBUsersAccessesReader.Read())
                    {
                        DB_loginnames.Add(DBUsersAccessesReader["loginame"].ToString());
                    }
                }
                finally
                {
                    // The reader is closed before its connection, after every row has been read
                    // or when reading throws.
                    DBUsersAccessesReader.Close();
                    sqlExt.SqlConnection_Close(DBGetUsersAccessesCmd.Connection);
                }

                return true;
            }
            else
            {
                // The connection opened above is closed on this path too, so it is not left open
                // when no reader is returned.
                sqlExt.SqlConnection_Close(DBGetUsersAccessesCmd.Connection);
                return false;
            }
        }
        #endregion
    }
}
