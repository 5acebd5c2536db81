/*
 * Wraps ADO.NET connection and command calls so that each one is timed with a Stopwatch and
 * reported to registered handlers instead of throwing. Commands are built by CreateSqlCommand or
 * CreateSqlCommand_WithTransaction from the connection string in
 * Current_SqlConnectionStringBuilder. The caller then either opens the connection with
 * SqlConnection_Open and uses the plain Execute methods, or uses the _ControlConnection variants,
 * which open and close the connection themselves. Failures are always reported and turned into
 * false or null results, while successes are reported only when ReportOnlyError is false. Only
 * SqlException is caught; any other exception reaches the caller.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;


namespace UpdatePackage
{
    /// <summary>
    /// Holds no open connection itself; each command gets its own SqlConnection, so the state
    /// shared across calls is just the connection string, the timeout, the reporting flag and the
    /// handlers.
    /// </summary>
    public class SQLExt
    {
        /// <summary>
        /// When true, success events are suppressed and only failures reach the handlers.
        /// </summary>
        private bool reportOnlyError;

        private SqlConnectionStringBuilder current_SqlConnectionStringBuilder;
        /// <summary>
        /// Must be set before any command is created: CreateSqlConnection reads its
        /// ConnectionString, and the constructor leaves it null.
        /// </summary>
        public SqlConnectionStringBuilder Current_SqlConnectionStringBuilder
        {
            get { return current_SqlConnectionStringBuilder; }
            set { current_SqlConnectionStringBuilder = value; }
        }


        /// <summary>
        /// Генерация события для [SQLExt_Handler]
        /// </summary>
        /// <param name="operationName">Наименование операции</param>
        /// <param name="operationMessage">Сообщение об операции или об ошибке</param>
        /// <param name="isSuccess">Успешное выполнение операции</param>
        /// <param name="timeElapsed">Затраченное время</param>
        public delegate void SQLExt_Handler
            (
            string operationName,
            string operationMessage,
            bool? isSuccess,
            TimeSpan? timeElapsed
            );

        /// <summary>
        /// Null until the first registration; OnSQLExtEvent checks for that before invoking it.
        /// </summary>
        private SQLExt_Handler SQLExt_ListOfHandlers;

        public SQLExt()
        {
            // The default reporting mode is errors only.
            reportOnlyError = true;
        }


        public bool ReportOnlyError
        {
            get { return reportOnlyError; }
            set { reportOnlyError = value; }
        }


        /// <summary>
        /// [<param name="operationName">Наименование операции</param>,
        /// <param name="operationMessage">Сообщение об операции или об ошибке</param>, 
        /// <param name="isSuccess">Успешное выполнение операции</param>,
        /// <param name="timeElapsed">Затраченное время</param>]
        /// </summary>
        /// <param name="methodToCall"></param>
        public void SQLExt_RegisterEvent(SQLExt_Handler methodToCall)
        {
            // Appends to the multicast delegate, so every registered handler receives every event,
            // and a handler registered twice runs twice.
            SQLExt_ListOfHandlers += methodToCall;
        }

        /// <summary>
        /// The single raise point for all events; with no handlers registered, the event is dropped
        /// silently.
        /// </summary>
        private void OnSQLExtEvent(string operationName, string operationMessage, bool? isSuccess, TimeSpan? timeElapsed)
        {
            if (SQLExt_ListOfHandlers != null)
                SQLExt_ListOfHandlers(operationName, operationMessage, isSuccess, timeElapsed);
        }

        /// <summary>
        /// Null leaves each command with SqlCommand's own timeout. A value is copied onto commands
        /// created afterwards, not onto commands already made.
        /// </summary>
        private int? sqlCommandTimeout;
        /// <summary>
        /// Время ожидания команды выполнения. Значение по умолчанию 30 секунд
        /// </summary>
        public int? SqlCommandTimeout { get { return sqlCommandTimeout; } set { sqlCommandTimeout = value; } }


        /// <summary>
        /// Создать SQL-Соединение
        /// </summary>
        /// <returns></returns>
        private SqlConnection CreateSqlConnection()
        {
            return new SqlConnection(current_SqlConnectionStringBuilder.ConnectionString);
        }

        /// <summary>
        /// Создать SQL Команду
        /// </summary>
        /// <param name="cmdType">StoredProcedure или Text</param>
        /// <param name="cmdText">ИмяХранимойПроцедуры или SQL-Код</param>
        /// <returns></returns>
        public SqlCommand CreateSqlCommand(CommandType cmdType, string cmdText)
        {
            // The connection is created but not opened; opening and closing it is left to the
            // caller or to the _ControlConnection methods.
            SqlCommand sqlCommand = new SqlCommand(cmdText, CreateSqlConnection());
            sqlCommand.CommandType = cmdType;
            if (sqlCommandTimeout != null)
                sqlCommand.CommandTimeout = (int)sqlCommandTimeout;

            
            return sqlCommand;
        }

        /// <summary>
        /// Создать SQL Команду с включением механизма 'Transaction'
        /// </summary>
        /// <param name="cmdType">StoredProcedure или Text</param>
        /// <param name="cmdText">ИмяХранимойПроцедуры или SQL-Код</param>
        /// <returns></returns>
        public SqlCommand CreateSqlCommand_WithTransaction(CommandType cmdType, string cmdText)
        {
            SqlCommand sqlCommand = new SqlCommand(cmdText, CreateSqlConnection());
            sqlCommand.CommandType = cmdType;
            if (sqlCommandTimeout != null)
                sqlCommand.CommandTimeout = (int)sqlCommandTimeout;

            // This variant opens the connection itself because a transaction can only begin on an
            // open connection. If opening fails, the error has already been reported and null is
            // returned, so callers must check for null.
            if (!SqlConnection_Open(sqlCommand.Connection))
                return null; 
            
            // The transaction is attached to the command, but no method here commits or rolls it
            // back; the caller owns both the transaction and the open connection.
            sqlCommand.Transaction = sqlCommand.Connection.BeginTransaction();
            return sqlCommand;
        }


        /// <summary>
        /// Подключение к источнику данных
        /// </summary>
        /// <param name="sqlCon"></param>
        /// <returns></returns>
        public bool SqlConnection_Open(SqlConnection sqlCon)
        {
            // DataSource and Database come from the connection string, so the message can be built
            // before the connection is opened.
            string methodName = "Подключение к источнику данных. Сервер: " + sqlCon.DataSource + ". База данных: " + sqlCon.Database + ".";

            // An already open connection counts as success without being timed, which is why its
            // event carries a null elapsed time.
            if (sqlCon.State == System.Data.ConnectionState.Open)
            {
                if (!reportOnlyError)
                    OnSQLExtEvent(methodName, "Подключение уже открыто", true, null);

                return true;
            }

            Stopwatch sw = new Stopwatch();
            sw.Start();
            try
            {
                sqlCon.Open();
                sw.Stop();

                if (!reportOnlyError)
                    OnSQLExtEvent(methodName, "", true, sw.Elapsed);

                return true;
            }
            catch (SqlException e)
            {
                sw.Stop();
                // Failure events are raised whatever the value of ReportOnlyError.
                OnSQLExtEvent(methodName, e.Message, false, sw.Elapsed);

                return false;
            }
        }


        /// <summary>
        /// Отключение от источника данных
        /// </summary>
        /// <param name="sqlCon"></param>
        /// <returns></returns>
        public bool SqlConnection_Close(SqlConnection sqlCon)
        {
            string methodName = "Отключение от источника данных. Сервер: " + sqlCon.DataSource + ". База данных: " + sqlCon.Database + ".";

            // Mirrors SqlConnection_Open: a connection that is already closed returns true at
            // once.
            if (sqlCon.State == System.Data.ConnectionState.Closed)
            {
                if (!reportOnlyError)
                    OnSQLExtEvent(methodName, "Подключение уже закрыто", true, null);

                return true;
            }

            Stopwatch sw = new Stopwatch();
            sw.Start();
            try
            {
                sqlCon.Close();
                sw.Stop();

                if (!reportOnlyError)
                    OnSQLExtEvent(methodName, "", true, sw.Elapsed);

                return true;
            }
            catch (SqlException e)
            {
                sw.Stop();
                OnSQLExtEvent(methodName, e.Message, false, sw.Elapsed);

                return false;
            }
        }


        /// <summary>
        /// Выполнение операции с возвратом object
        /// </summary>
        /// <param name="sqlCmd"></param>
        /// <returns></returns>
        public object ExecuteScalar(SqlCommand sqlCmd)
        {
            string methodName = "Выполнение операции с возвратом object: " + sqlCmd.CommandText;

            // Stays null when the command fails, so a null return cannot tell a failure apart from
            // a query whose result is NULL or empty; only the handler event shows the difference.
            object result = null;

            Stopwatch sw = new Stopwatch();
            sw.Start();
            try
            {
                // Expects the command's connection to be open already.
                result = sqlCmd.ExecuteScalar();
                if (!reportOnlyError)
                    OnSQLExtEvent(methodName, "", true, sw.Elapsed);
            }
            catch (SqlException e)
            {
                OnSQLExtEvent(methodName, e.Message, false, sw.Elapsed);
            }

            sw.Stop();
            return result;
        }


        /// <summary>
        /// Выполнение операции с возвратом object
        /// Отключение SqlConnection автоматическое
        /// </summary>
        /// <param name="sqlCmd"></param>
        /// <returns></returns>
        public object ExecuteScalar_ControlConnection(SqlCommand sqlCmd)
        {
            string methodName = "Выполнение операции с возвратом object: " + sqlCmd.CommandText;
            // Opens the connection here; if that fails, null is returned and the command is not
            // run.
            if (!SqlConnection_Open(sqlCmd.Connection))
                return null;    
            
            object result = null;

            Stopwatch sw = new Stopwatch();
            sw.Start();
            try
            {
                result = sqlCmd.ExecuteScalar();
                if (!reportOnlyError)
                    OnSQLExtEvent(methodName, "", true, sw.Elapsed);
            }
            catch (SqlException e)
            {
                OnSQLExtEvent(methodName, e.Message, false, sw.Elapsed);
            }

            sw.Stop();
            // The connection is closed whether the command succeeded or failed with a
            // SqlException, and the close is reported through SqlConnection_Close's own event.
            SqlConnection_Close(sqlCmd.Connection);
            return result;
        }


        /// <summary>
        /// Выполнение операции
        /// </summary>
        /// <param name="sqlCmd"></param>
        /// <returns></returns>
        public bool ExecuteNonQuery(SqlCommand sqlCmd)
        {
            // Expects an open connection, and returns true or false instead of the number of
            // affected rows.
            string methodName = "Выполнение операции без возврата результата: " + sqlCmd.CommandText;

            Stopwatch sw = new Stopwatch();
            sw.Start();

            try
            {
                sqlCmd.ExecuteNonQuery();
                sw.Stop();

                if (!reportOnlyError)
                    OnSQLExtEvent(methodName, "", true, sw.Elapsed);

                return true;
            }
            catch (SqlException e)
            {
                sw.Stop();
                OnSQLExtEvent(methodName, e.Message, false, sw.Elapsed);

                return false;
            }
        }


        /// <summary>
        /// Выполнение операции
        /// Отключение SqlConnection автоматическое
        /// </summary>
        /// <param name="sqlCmd"></param>
        /// <returns></returns>
        public bool ExecuteNonQuery_ControlConnection(SqlCommand sqlCmd)
        {
            string methodName = "Выполнение операции без возврата результата: " + sqlCmd.CommandText;
            if (!SqlConnection_Open(sqlCmd.Connection))
                return false;

            Stopwatch sw = new Stopwatch();
            sw.Start();

            try
            {
                sqlCmd.ExecuteNonQuery();
                // The connection is closed before the watch stops, so the reported elapsed time
                // includes closing it.
                SqlConnection_Close(sqlCmd.Connection);
                sw.Stop();

                if (!reportOnlyError)
                    OnSQLExtEvent(methodName, "", true, sw.Elapsed);

                return true;
            }
            catch (SqlException e)
            {
                SqlConnection_Close(sqlCmd.Connection);
                sw.Stop();
                OnSQLExtEvent(methodName, e.Message, false, sw.Elapsed);

                return false;
            }
        }


        /// <summary>
        /// Выполнение операции c возвратом SqlDataReader 
        /// </summary>
        /// <param name="sqlCmd"></param>
        /// <returns></returns>
        public SqlDataReader ExecureReader(SqlCommand sqlCmd)
        {
            string methodName = "Выполнение операции с возвратом SqlDataReader: " + sqlCmd.CommandText;

            Stopwatch sw = new Stopwatch();
            sw.Start();

            try
            {
                // The reader is returned open and keeps its connection busy until the caller
                // closes it; on failure, null is returned after the error is reported.
                SqlDataReader result = sqlCmd.ExecuteReader();
                sw.Stop();

                if (!reportOnlyError)
                    OnSQLExtEvent(methodName, "", true, sw.Elapsed);

                return result;
            }
            catch (SqlException e)
            {
                sw.Stop();

                OnSQLExtEvent(methodName, e.Message, false, sw.Elapsed);
                return null;
            }
        }
    }
}
