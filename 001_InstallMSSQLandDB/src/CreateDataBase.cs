/*
 * Creates the SQL Server database named in sNameDB over a shared connection. If the database
 * already exists, the user is asked twice with Yes/No dialogs whether to continue and whether to
 * drop it. After CREATE DATABASE succeeds, a table script from disk is run inside the new
 * database. If the parsed settings list users, CreateUserSQL then links them as principals. Every
 * failure is logged and ends the call early with the method's failure value rather than throwing,
 * except for a missing script file.
 */
using System;
using System.IO;
using System.Windows.Forms;
using System.Data.SqlClient;
namespace InstallMSSQLandDB
{
    class CreateDataBase
    {
        private static readonly log4net.ILog logger = log4net.LogManager.GetLogger(typeof(CreateDataBase));
        SqlCmdAndCommonFunck oSqlComm;
        SqlConnection sqlConn;
        CreateUserSQL crtUsr;
        ParserXml parser;
        string sNameDB;
        string sNameNode;

        /// <summary>
        /// The connection and parser are stored as given, and every later statement and
        /// user-linking step runs through them.
        /// </summary>
        public CreateDataBase(SqlConnection sqlConn, string sNameDB, string sNameNode, ParserXml parser)
        {
            this.sqlConn = sqlConn;
            this.sNameDB = sNameDB;
            this.sNameNode = sNameNode;
            this.parser = parser;
            oSqlComm = new SqlCmdAndCommonFunck();
            crtUsr = new CreateUserSQL();
        }

        /// <summary>
        /// Wraps a name in square brackets and doubles any closing bracket so it stays a single
        /// identifier: "a]b" becomes "[a]]b]", and null becomes "[]".
        /// </summary>
        private static string QuoteName(string sName)
        {
            return "[" + (sName ?? "").Replace("]", "]]") + "]";
        }

        /// <summary>
        /// Returns true only when the database was created, the script ran and users were linked.
        /// Answering No to either prompt, or a failed DROP or CREATE, returns false with the
        /// database left as it was at that point.
        /// </summary>
        public bool CreateGeneralDb()
        {
            bool bRes = false;
            String sErrMsg = "";

            if (oSqlComm.CheckDB(sNameDB, sqlConn))
            {
                sErrMsg = "База данных " + sNameDB + " существует.\n\r Продолжить установку?";
                if (MessageBox.Show(sErrMsg, "Вопрос", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.No)
                    return bRes;

                sErrMsg = "База данных " + sNameDB + " существует.\n\r Удалить ее?";
                if (MessageBox.Show(sErrMsg, "Вопрос", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.No)
                    return bRes;

                sErrMsg = "";
                // DROP and CREATE are sent with master as the database argument, since both
                // statements act on the target database rather than run inside it.
                if (!oSqlComm.ExecuteSql("master", "DROP DATABASE " + QuoteName(sNameDB), sqlConn, ref sErrMsg))
                {
                    logger.InfoFormat("ошибка удаления базы данных {0}. {1}.", sNameDB, sErrMsg);
                    return bRes;
                }
            }

            sErrMsg = "";
            if (!oSqlComm.ExecuteSql("master", "CREATE DATABASE " + QuoteName(sNameDB), sqlConn, ref sErrMsg))
            {

                logger.InfoFormat("Ошибка создания базы данных {0}. {1}.", sNameDB, sErrMsg);
                return bRes;
            }

            logger.InfoFormat("База данных {0} успешно создана.", sNameDB);
            // The overall result comes only from the script-and-users step, so a created database
            // can still yield false.
            bRes = CreateHistoryTableAndUsers();
            return bRes;
        }

        /// <summary>
        /// Takes a users list argument but follows the same prompt, drop, create and script path as
        /// the parameterless overload.
        /// </summary>
        public bool CreateGeneralDb(String sUsersList)
        {
            bool bRes = false;
            String sErrMsg = "";

            if (oSqlComm.CheckDB(sNameDB, sqlConn))
            {
                sErrMsg = "База данных " + sNameDB + " существует.\n\r Продолжить установку?";
                if (MessageBox.Show(sErrMsg, "Вопрос", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.No)
                    return bRes;

                sErrMsg = "База данных " + sNameDB + " существует.\n\r Удалить ее?";
                if (MessageBox.Show(sErrMsg, "Вопрос", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.No)
                    return bRes;

                sErrMsg = "";
                if (!oSqlComm.ExecuteSql("master", "DROP DATABASE " + QuoteName(sNameDB), sqlConn, ref sErrMsg))
                {
                    logger.InfoFormat("ошибка удаления базы данных {0}. {1}.", sNameDB, sErrMsg);
                    return bRes;
                }
            }

            sErrMsg = "";
            if (!oSqlComm.ExecuteSql("master", "CREATE DATABASE " + QuoteName(sNameDB), sqlConn, ref sErrMsg))
            {
                logger.InfoFormat("Ошибка создания базы данных {0}. {1}.", sNameDB, sErrMsg);
                return bRes;
            }

            logger.InfoFormat("База данных {0} успешно создана.", sNameDB);
            bRes = CreateHistoryTableAndUsers();

            return bRes;
        }

        /// <summary>
        /// Returns 0 on failure or when the user declines, 1 on full success, and 2 when the
        /// database exists and bpr is false, in which case nothing is created or run.
        /// </summary>
        public int CreateDb(bool bpr)
        {
            int bRes = 0;
            String sErrMsg = "";

            if (oSqlComm.CheckDB(sNameDB, sqlConn))
            {
                // With bpr true an existing database goes through the same two confirmations and
                // DROP as CreateGeneralDb; with bpr false it is kept untouched.
                if (bpr)
                {
                    sErrMsg = "База данных " + sNameDB + " существует.\n\r Продолжить установку?";
                    if (MessageBox.Show(sErrMsg, "Вопрос", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.No)
                        return bRes;

                    sErrMsg = "База данных " + sNameDB + " существует.\n\r Удалить ее?";
                    if (MessageBox.Show(sErrMsg, "Вопрос", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.No)
                        return bRes;

                    sErrMsg = "";
                    if (!oSqlComm.ExecuteSql("master", "DROP DATABASE " + QuoteName(sNameDB), sqlConn, ref sErrMsg))
                    {
                        logger.InfoFormat("ошибка удаления базы данных {0}. {1}.", sNameDB, sErrMsg);
                        return bRes;
                    }
                }
                else
                {
                    logger.InfoFormat("База данных {0} существует. Пропускаем ее создание.", sNameDB);
                    return 2;
                }
            }

            sErrMsg = "";
            if (!oSqlComm.ExecuteSql("master", "CREATE DATABASE " + QuoteName(sNameDB), sqlConn, ref sErrMsg))
            {
                logger.InfoFormat("Ошибка создания базы данных {0}. {1}.", sNameDB, sErrMsg);
                return bRes;
            }

            logger.InfoFormat("База данных {0} успешно создана.", sNameDB);

            // A created database whose script or user step fails still returns 0.
            if (CreateHistoryTableAndUsers())
                bRes = 1;

            return bRes;
        }

        private bool CreateHistoryTableAndUsers()
        {
            bool bRes = false;

            // The script is read from SCRIPT beside the program, as its siblings read theirs. A
            // missing file makes ReadAllText throw rather than return false.
            String sSqlPath = Application.StartupPath + @"\SCRIPT\CreateTable.sql";

            String sSql = System.IO.File.ReadAllText(sSqlPath);
            // Every occurrence of the text @param in the script is replaced with the raw database
            // name, without brackets.
            sSql = sSql.Replace("@param", sNameDB);

            String sErrMsg = "";
            // The script runs with the new database as its target, so its tables are created
            // there.
            if (oSqlComm.ExecuteSql(sNameDB, sSql, sqlConn, ref sErrMsg))
            {
                logger.InfoFormat("Таблица DB_UpdateHistory создана для БД {0}.", sNameDB);

                // If the Users value is empty, no linking happens and bRes stays false even though
                // the script succeeded.
                if (parser.atrDB.Users.Length > 0)
                {
                    if (crtUsr.CreateAndLinkPrincipal(parser, sNameDB, sqlConn))
                    {
                        logger.InfoFormat("Пользователи {0} привязаны к БД {1}.", parser.atrDB.Users, sNameDB);
                        bRes = true;
                    }
                    else
                        logger.InfoFormat("Ошибка привязки пользователей к БД {0}.", sNameDB);
                }
            }
            else
                logger.InfoFormat("Ошибка создания таблицы DB_UpdateHistory к БД {0}. {1}.", sNameDB, sErrMsg);

            return bRes;
        }
    }
}
