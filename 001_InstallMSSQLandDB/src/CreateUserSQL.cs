/*
 * Creates SQL Server logins and maps them into databases by running CREATEUSER1.sql,
 * CREATEUSER2.sql and CHECK.sql from the SCRIPT folder under the start-up path. Names and
 * passwords are put into the scripts by plain text replacement of @NAME, @PSW and @param. Users
 * come from parsed settings, from a passed list or from a fixed set of names. Every script runs
 * through ExecScript, which opens the shared connection, switches database, runs each GO-separated
 * batch and closes the connection again, so the SqlConnection must be closed before each
 * ExecScript or GetList call. DeleteUchet reads the enabled SQL logins with GetList and drops
 * those in its fixed list.
 */
using System;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Data.SqlClient;
using System.IO;

namespace InstallMSSQLandDB
{
    class CreateUserSQL
    {
        private static readonly log4net.ILog logger = log4net.LogManager.GetLogger(typeof(CreateUserSQL));
        /// <summary>
        /// Matches any run of non-whitespace; ExecScript skips any batch this does not match, such
        /// as the blank piece after a final GO.
        /// </summary>
        public static Regex _NonWhiteRegex = new Regex(@"\S+", RegexOptions.Multiline | RegexOptions.Compiled | RegexOptions.ExplicitCapture);
        /// <summary>
        /// Matches a line holding only GO in any letter case, with optional spaces around it;
        /// Multiline binds ^ and $ to each line, so a GO inside other text does not split the
        /// script.
        /// </summary>
        public static Regex _GoRegex = new Regex(@"^\s*(g|G)(o|O)\s*$", RegexOptions.Multiline | RegexOptions.Compiled | RegexOptions.ExplicitCapture);
        private SqlCmdAndCommonFunck oSqlComm;

        public CreateUserSQL()
        {
            // Loads log4net settings from the application configuration whenever an instance is
            // made.
            log4net.Config.XmlConfigurator.Configure();
        }

        /// <summary>
        /// Filled from the settings by CreateUsersDbfromList; the methods that have a local or
        /// parameter named sList do not touch this field.
        /// </summary>
        private string sList;

        /// <summary>
        /// Pairs names and passwords by position after splitting both on ','; e.g. Users "A,B" and
        /// psw "p1,p2" give A/p1 and B/p2, and a missing password throws IndexOutOfRangeException
        /// only when that login must be created. A failed login creation logs and returns false at
        /// once; a failed mapping into snameDb is only logged and the loop goes on, so true means
        /// at least one mapping succeeded.
        /// </summary>
        public bool CreateAndLinkPrincipal(ParserXml parser, string snameDb, SqlConnection sqlConn)
        {
            bool rs = false;
            oSqlComm = new SqlCmdAndCommonFunck();
            string script = File.ReadAllText(Application.StartupPath + "\\SCRIPT\\CREATEUSER1.sql", Encoding.Default);
            string script1 = File.ReadAllText(Application.StartupPath + "\\SCRIPT\\CREATEUSER2.sql", Encoding.Default);
            string script2 = File.ReadAllText(Application.StartupPath + "\\SCRIPT\\CHECK.sql", Encoding.Default);
            string ss = parser.atrDB.Users;
            string[] users = ss.Split(',');
            string pswSt = parser.atrDB.psw;
            string[] psw = pswSt.Split(',');
            for (int i = 0; i < users.Length; i++)
            {
                // The login script runs only when this CHECK.sql call, with the name in place of
                // @param, returns false.
                string sql = script2.Replace("@param", users[i]);
                string sMess = "";
                if (!oSqlComm.ExecuteSqlQuery("Master", sql, sqlConn, ref sMess))
                {
                    sql = script.Replace("@NAME", users[i]);
                    sql = sql.Replace("@PSW", psw[i]);
                    sMess = "";
                    if (!ExecScript("master", sql, sqlConn, ref sMess))
                    {
                        logger.InfoFormat("Ошибка создания входа :{0}. {1}.", users[i], sMess);
                        return false;
                    }
                }
                // Mapping runs both for a login that passed the check and for one just created.
                sql = script1.Replace("@NAME", users[i]);
                sMess = "";
                if (!ExecScript(snameDb, sql, sqlConn, ref sMess))
                {
                    logger.InfoFormat("Ошибка привязки к БД :{0} пользователя {1}. {2}.", parser.atrDB.NameDB, users[i], sMess);
                }
                else
                    rs = true;
            }


            return rs;
        }

        /// <summary>
        /// Same steps as the overload above, but each user is mapped into parser.atrDB.NameDB.
        /// </summary>
        public bool CreateAndLinkPrincipal(ParserXml parser , SqlConnection sqlConn)
        {
            bool rs = false;
            oSqlComm = new SqlCmdAndCommonFunck();
            string script = File.ReadAllText(Application.StartupPath + "\\SCRIPT\\CREATEUSER1.sql", Encoding.Default);
            string script1 = File.ReadAllText(Application.StartupPath + "\\SCRIPT\\CREATEUSER2.sql", Encoding.Default);
            string script2 = File.ReadAllText(Application.StartupPath + "\\SCRIPT\\CHECK.sql", Encoding.Default);
            string ss = parser.atrDB.Users;
            string[] users = ss.Split(',');
            string pswSt = parser.atrDB.psw;
            string[] psw = pswSt.Split(',');
            for (int i = 0; i < users.Length; i++)
            {
                string sql = script2.Replace("@param", users[i]);
                string sMess = "";
                if (!oSqlComm.ExecuteSqlQuery("Master", sql, sqlConn, ref sMess))
                {
                    sql = script.Replace("@NAME", users[i]);
                    sql = sql.Replace("@PSW", psw[i]);
                    sMess = "";
                    if (!ExecScript("master", sql, sqlConn, ref sMess))
                    {
                        logger.InfoFormat("Ошибка создания входа :{0}. {1}.", users[i], sMess);
                       return false;
                    }
                }
                sql = script1.Replace("@NAME", users[i]);
                sMess = "";
                if (!ExecScript(parser.atrDB.NameDB, sql, sqlConn, ref sMess))
                {
                    logger.InfoFormat("Ошибка привязки к БД :{0} пользователя {1}. {2}.", parser.atrDB.NameDB, users[i], sMess);
                }
                else
                    rs = true;
            }


            return rs;
        }

        /// <summary>
        /// Entries are name,password,databases, with the databases split on ':'; e.g.
        /// "U1,p1,DB1:DB2;U2,p2,DB3;" creates U1, maps it into DB1 and DB2, then does U2 with DB3.
        /// The list must not be empty and each entry needs three parts, or Substring or indexing
        /// throws. The first failed login or mapping ends all work with its text in ErrMess; true
        /// means some mapping succeeded before that.
        /// </summary>
        public bool CreateUsersDbfromList(string sNameDB, SqlConnection sqlConn, ParserXml parser, ref string ErrMess)
        {
            bool rs = false;
            sList = parser.UsersList;
            string sPath = Application.StartupPath + "\\\\SCRIPT\\\\CREATEUSER1.sql";
            string script = File.ReadAllText(sPath, Encoding.Default);
            sPath = Application.StartupPath + "\\\\SCRIPT\\\\CREATEUSER2.sql";
            string script1 = File.ReadAllText(sPath, Encoding.Default);
            ErrMess = "";
            // The list from the settings ends with ';', which is dropped here.
            string sVr = sList.Substring(0, (sList.Length - 1));
            string[] sUsers = sVr.Split(';');
            foreach (var str in sUsers)
            {
                string lg = str;
                string[] sp = lg.Split(',');
                string sql = script.Replace("@NAME", sp[0]);
                sql = sql.Replace("@PSW", sp[1]);
                if (ExecScript("master", sql, sqlConn, ref ErrMess))
                {
                    string ss = sp[2];
                    var sDb = ss.Split(':');
                    sql = script1.Replace("@NAME", sp[0]);
                    ErrMess = "";
                    bool bEr = false;
                    foreach (var sel in sDb)
                    {
                        if (ExecScript(sel, sql, sqlConn, ref ErrMess))
                            rs = true;
                        else
                        { bEr = true; break; }

                    }
                    // A failed mapping also ends the outer loop, so later users are not created.
                    if (bEr)
                    {
                        break;
                    }
                }
                else
                {
                    break;
                }
            }
            return rs;

        }


        /// <summary>
        /// Creates the logins BP_ADMIN, BP_TOP and BP_UPDATER in master, mapping the first two into
        /// sNameDB and BP_UPDATER into BP_UPDATE. Each step runs only if the one before succeeded,
        /// so the first failure stops the chain with its text in ErrMess, and true needs all six
        /// scripts to succeed.
        /// </summary>
        public bool CreateUsers(string sNameDB, SqlConnection sqlConn, ref string ErrMess)
        {
            bool rs = false;
            // The scripts are read from the SCRIPT folder beside the program.
            string sPath = Application.StartupPath + "\\SCRIPT\\CREATEUSER1.sql";
            string script = File.ReadAllText(sPath, Encoding.Default);
            sPath = Application.StartupPath + "\\SCRIPT\\CREATEUSER2.sql";
            string script1 = File.ReadAllText(sPath, Encoding.Default);
            ErrMess = "";
            string sql = script.Replace("@NAME", "BP_ADMIN");
            sql = sql.Replace("@PSW", "<BP_ADMIN_PASSWORD>");
            if (ExecScript("master", sql, sqlConn, ref ErrMess))
            {
                sql = script1.Replace("@NAME", "BP_ADMIN");
                ErrMess = "";
                if (ExecScript(sNameDB, sql, sqlConn, ref ErrMess))
                {
                    sql = script.Replace("@NAME", "BP_TOP");
                    sql = sql.Replace("@PSW", "<BP_TOP_PASSWORD>");
                    ErrMess = "";
                    if (ExecScript("master", sql, sqlConn, ref ErrMess))
                    {
                        sql = script1.Replace("@NAME", "BP_TOP");
                        ErrMess = "";
                        if (ExecScript(sNameDB, sql, sqlConn, ref ErrMess))
                        {
                            sql = script.Replace("@NAME", "BP_UPDATER");
                            sql = sql.Replace("@PSW", "<BP_UPDATER_PASSWORD>");
                            ErrMess = "";
                            if (ExecScript("master", sql, sqlConn, ref ErrMess))
                            {
                                sql = script1.Replace("@NAME", "BP_UPDATER");
                                ErrMess = "";
                                if (ExecScript("BP_UPDATE", sql, sqlConn, ref ErrMess))
                                    rs = true;
                            }
                        }
                    }
                }
            }
            return rs;
        }
        // Добавление к уже существующим юзерам роли
        public bool AddRoleDb(string sList, string sNameDB, SqlConnection sqlConn, ref string ErrMess)
        {
            bool rs = false;
            string sPath = Application.StartupPath + "\\SCRIPT\\CREATEUSER2.sql";
            string script1 = File.ReadAllText(sPath, Encoding.Default);
            ErrMess = "";
            // Only the CREATEUSER2.sql script runs, once per comma-separated name, in sNameDB;
            // e.g. "A,B" tries B only if A succeeded, and true means at least one name was done.
            string[] sUsers = sList.Split(',');
            foreach (var su in sUsers)
            {
                string sql = script1.Replace("@NAME", su);
                ErrMess = "";
                if (ExecScript(sNameDB, sql, sqlConn, ref ErrMess))
                    rs = true;
                else
                    break;
            }
            return rs;
        }

        //Удаление предыдущий входов из-за новой БД
        public void DeleteUchet(SqlConnection sqlConn, ref string sMess)
        {
            // If GetList fails, its error stays in sMess and nothing is dropped; otherwise one
            // line per DROP LOGIN attempt is appended to sMess.
            string sList = "";
            if (!GetList(sqlConn, ref sList, ref sMess))
            {
                sList = "";
            }

            if (sList.Length > 0)
            {

                oSqlComm = new SqlCmdAndCommonFunck();
                string sBaseList = "BP_UPDATER;BP_ADMIN;BP_TOP;";
                // GetList ends every name with ';', so the last one is cut before splitting; e.g.
                // "BP_TOP;OTHER;" gives BP_TOP and OTHER.
                string sVr = sList.Substring(0, (sList.Length - 1));
                string[] sUsers = sVr.Split(';');
                foreach (var su in sUsers)
                {
                    // Only a whole name of the list matches, so a login such as "TOP" is kept.
                    if ((";" + sBaseList).IndexOf(";" + su + ";") > -1)
                    {
                        // Closing brackets in the name are doubled so it stays a single bracketed
                        // identifier.
                        if (oSqlComm.ExecuteSql("master", "DROP LOGIN [" + su.Replace("]", "]]") + "]", sqlConn, ref sMess))
                            sMess += string.Format("Имя входа {0} удалено.\r\n", su);
                        else
                            sMess += string.Format("Ошибка удаления имени входа {0}.\r\n", su);
                    }
                }
            }

        }


        //Получение списка всех входов
        public bool GetList(SqlConnection sqlConn, ref string sList, ref string sMess)
        {
            // Lists every enabled SQL login except the one with sid 0x01, each name followed by
            // ';'. The connection is opened here and closed on success and on error, so it must be
            // closed on entry; any exception gives false, with its source, message and help link
            // in sMess.
            bool rs = false;
            string sSqlCmd = "SELECT name FROM sys.server_principals WHERE type_desc = 'SQL_LOGIN' AND is_disabled = 0 and sid <> 0x01";
            SqlDataReader theReader;
            // Create the command object
            SqlCommand theCommand = new SqlCommand();
            theCommand.Connection = sqlConn;
            theCommand.CommandType = System.Data.CommandType.Text;
            theCommand.CommandText = sSqlCmd;
            sList = "";
            try
            {
                theCommand.Connection.Open();
                // The query runs in master whatever database the connection string names.
                theCommand.Connection.ChangeDatabase("master");
                theReader = theCommand.ExecuteReader();
                while (theReader.Read())
                    sList = sList + Convert.ToString(theReader[0]) + ";";
                rs = true;
                theCommand.Connection.Close();
            }

            catch (Exception err)
            {
                sMess = err.Source + err.Message + err.HelpLink;
                theCommand.Connection.Close();

            }

            return rs;
        }

        private bool ExecScript(string sNameDB, string script, SqlConnection sqlConn, ref string ErrorMess)
        {
            // Splits at GO lines and runs each non-blank batch in order in sNameDB; e.g.
            // "A\nGO\nB\nGO\n" runs A, then B, and skips the empty last piece. The first exception
            // stops the rest, stores its message in ErrorMess and returns false, while batches
            // already run stay applied because no transaction is used. Finally closes the
            // connection so the next script can open it again; an error from Open itself is not
            // caught here.
            bool rs = false;
            string[] commandStrings = _GoRegex.Split(script);
            sqlConn.Open();
            SqlCommand command = sqlConn.CreateCommand();
            command.Connection = sqlConn;
            // CommandTimeout is in seconds, so each batch may run up to 10000 seconds.
            command.CommandTimeout = 10000;
            try
            {
                command.Connection.ChangeDatabase( sNameDB);

                foreach (string commandString in commandStrings)
                {
                    if (!_NonWhiteRegex.IsMatch(commandString))
                        continue;
                    command.CommandText = commandString;
                    command.ExecuteNonQuery();
                }
                rs = true;
            }
            catch (Exception err)
            {
                ErrorMess = err.Message;
                rs = false;
            }
            finally
            {
                command.Connection.Close();
                sqlConn.Close();
            }
            return rs;
        }
    }
}
