/*
 * Calls the installer's database jobs directly, without the window: SqlCmdAndCommonFunck,
 * CreateDataBase, CreateUserSQL, ClassScripts, ClassWork and ParserXml run against a shared
 * SqlServerFixture, and results are read back with the fixture's Scalar queries. Each test object
 * gets a new temp folder, created in the constructor and deleted in Dispose, for its settings and
 * script files. Settings writes a one-node settings XML there and loads it. Conn hands out a new
 * SqlConnection on every call. Where a job opens message boxes, a Dialogs object answers them with
 * queued button texts and records what they showed.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using InstallMSSQLandDB;
using Xunit;

namespace Tests
{
    /// <summary>The installer's database jobs, against a SQL Server stand-in of their own.</summary>
    public class InstallerDbTests : IClassFixture<SqlServerFixture>, IDisposable
    {
        readonly SqlServerFixture fx;
        /// <summary>
        /// xUnit builds this class anew for each test, so each test gets its own instance and its
        /// own temp folder.
        /// </summary>
        readonly SqlCmdAndCommonFunck oSqlComm = new SqlCmdAndCommonFunck();
        readonly string dir = Path.Combine(Path.GetTempPath(), "instdb_" + Guid.NewGuid().ToString("N"));

        public InstallerDbTests(SqlServerFixture fx)
        {
            this.fx = fx;
            Directory.CreateDirectory(dir);
        }

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

        /// <summary>
        /// A new connection on each call keeps a job that closes or disposes its connection from
        /// affecting the next call. Closed connections go back to the pool, which the drop case in
        /// CreateDb depends on.
        /// </summary>
        SqlConnection Conn()
        {
            return new SqlConnection(fx.ConnectionString());
        }

        /// <summary>
        /// Writes DataBases with a single child node and loads it, asserting with the load message
        /// as failure text, then selects that node with GetAtrDB. usersList fills the root's
        /// UsersList attribute and is empty by default.
        /// </summary>
        ParserXml Settings(string node, string attributes, string usersList = "")
        {
            string file = Path.Combine(dir, "settings.xml");
            File.WriteAllText(file, "<DataBases UsersList=\"" + usersList + "\"><" + node + " " + attributes + "/></DataBases>");
            ParserXml parser = new ParserXml();
            string sMess = "";
            Assert.True(parser.LoadXml(file, ref sMess), sMess);
            Assert.True(parser.GetAtrDB(node));
            return parser;
        }

        /// <summary>
        /// The users come back as a semicolon-terminated list, for example "t_user1;t_user2;",
        /// which is the form the assertions compare against.
        /// </summary>
        string UsersOf(string sNameDB)
        {
            string sList = "", sMess = "";
            Assert.True(oSqlComm.GetListUsersDB(sNameDB, Conn(), ref sList, ref sMess), sMess);
            return sList;
        }

        /// <summary>
        /// The statement runs in master with the name in brackets, and a failure fails the test
        /// with the returned message.
        /// </summary>
        void CreateDatabase(string sNameDB)
        {
            string sMess = "";
            Assert.True(oSqlComm.ExecuteSql("master", "CREATE DATABASE [" + sNameDB + "]", Conn(), ref sMess), sMess);
        }

        [Fact]
        public void Connect_ChecksPasswordAndSysadminRole()
        {
            SqlConnection conn = null;
            string sConn = "", sMess = "";
            // A successful check fills conn, which is then handed to CheckRoleUser.
            Assert.True(oSqlComm.CheckMSSqlServer(fx.Server, "sa", SqlServerFixture.SaPassword, 1, ref conn, ref sConn));
            Assert.True(oSqlComm.CheckRoleUser(conn, ref sMess));

            fx.Scalar("CREATE LOGIN [plain_user] WITH PASSWORD = N'Plain_2026'");
            Assert.True(oSqlComm.CheckMSSqlServer(fx.Server, "plain_user", "Plain_2026", 1, ref conn, ref sConn));
            Assert.False(oSqlComm.CheckRoleUser(conn, ref sMess));
            Assert.Equal("Пользователь не имеет роли sysadmin!", sMess);

            // Only the wrong password is run inside Dialogs; the successful checks above are
            // expected to open no box, and Single confirms the failure shows exactly one.
            using (Dialogs dialogs = new Dialogs())
            {
                Assert.False(oSqlComm.CheckMSSqlServer(fx.Server, "sa", "wrong", 1, ref conn, ref sConn));
                Assert.Contains("ошибка соединения Login failed for user 'sa'.", dialogs.Seen.Single());
            }
        }

        [Fact]
        public void CreateDb_NewExistingAndRecreatedOnAnswer()
        {
            ParserXml parser = Settings("T1", "NameDB=\"TEST_CREATE\" Users=\"t_user1,t_user2\" psw=\"P1_x,P2_x\" shablonScr=\"T1\" PathScr=\"\"");
            CreateDataBase cdb = new CreateDataBase(Conn(), "TEST_CREATE", "T1", parser);

            // The expected return codes are 1 when the database is created, 2 when it already
            // exists and the argument is false, and 0 when the answers stop the job.
            Assert.Equal(1, cdb.CreateDb(false));
            // The new database already has an empty DB_UpdateHistory table, so the count is 0
            // rather than an error.
            Assert.Equal(0, Convert.ToInt32(fx.Scalar("SELECT COUNT(*) FROM DB_UpdateHistory", "TEST_CREATE")));
            Assert.Equal("t_user1;t_user2;", UsersOf("TEST_CREATE"));
            // The settings' users are also created as server logins.
            Assert.Equal("t_user1", Convert.ToString(fx.Scalar("SELECT name FROM sys.server_principals WHERE name = 't_user1'")));

            // An existing database is left as it is, or dropped and created again when both
            // questions are answered Yes.
            fx.Scalar("CREATE TABLE marker (id int)", "TEST_CREATE");
            Assert.Equal(2, cdb.CreateDb(false));
            // Yes to the first question and No to the second keep the database. A count of 0 from
            // marker proves the table is still there, since a missing table would throw.
            using (Dialogs dialogs = new Dialogs("Yes", "No"))
            {
                Assert.Equal(0, cdb.CreateDb(true));
                Assert.Equal(2, dialogs.Seen.Count);
            }
            Assert.Equal(0, Convert.ToInt32(fx.Scalar("SELECT COUNT(*) FROM marker", "TEST_CREATE")));
            // The pooled connections of the checks above are still in the database: the drop is refused and logged.
            using (Dialogs dialogs = new Dialogs("Yes", "Yes"))
                Assert.Equal(0, cdb.CreateDb(true));
            // FileShare.ReadWrite lets the log be read even while another handle holds it open for
            // writing. The relative name means the file is in the current directory.
            using (StreamReader log = new StreamReader(new FileStream("InstallDB.log", FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                Assert.Contains("ошибка удаления базы данных TEST_CREATE. Cannot drop database \"TEST_CREATE\" because it is currently in use.", log.ReadToEnd());
            // Clearing the pools closes the connections left by the earlier checks, so the next
            // drop goes through and CreateDb returns 1.
            SqlConnection.ClearAllPools();
            using (Dialogs dialogs = new Dialogs("Yes", "Yes"))
                Assert.Equal(1, cdb.CreateDb(true));
            // The marker query now throws because the database was created anew without that
            // table, and the settings users are linked to it again.
            Assert.Throws<SqlException>(() => fx.Scalar("SELECT COUNT(*) FROM marker", "TEST_CREATE"));
            Assert.Equal("t_user1;t_user2;", UsersOf("TEST_CREATE"));
        }

        [Fact]
        public void CreateAndLinkPrincipal_LinksSettingsUsersToTheirDatabase()
        {
            CreateDatabase("TEST_LINK");
            ParserXml parser = Settings("L1", "NameDB=\"TEST_LINK\" Users=\"link_user\" psw=\"Link_2026\" shablonScr=\"L1\" PathScr=\"\"");
            Assert.True(new CreateUserSQL().CreateAndLinkPrincipal(parser, Conn()));
            Assert.Equal("link_user;", UsersOf("TEST_LINK"));
            // The check query runs in the database it is given.
            string sMess = "";
            Assert.True(oSqlComm.ExecuteSqlQuery("TEST_LINK", "SELECT name FROM sys.database_principals WHERE name = 'link_user'", Conn(), ref sMess), sMess);
            // The login works with the settings' password.
            SqlConnection conn = null;
            string sConn = "";
            Assert.True(oSqlComm.CheckMSSqlServer(fx.Server, "link_user", "Link_2026", 1, ref conn, ref sConn));
            // Linking again fails: the user is already in the database.
            Assert.False(new CreateUserSQL().CreateAndLinkPrincipal(parser, Conn()));
        }

        [Fact]
        public void ClassWork_RunsGoBatchesRegistersAndStopsOnFailingScript()
        {
            // Users and psw are empty, so there are no users to create for this node.
            ParserXml parser = Settings("TW", "NameDB=\"TEST_WORK\" Users=\"\" psw=\"\" shablonScr=\"TW\" PathScr=\"\"");
            CreateDatabase("TEST_WORK");
            string sMsg = "";
            // DB_UpdateHistory is created first so the run has a table to register scripts in,
            // which CheckScriptUpdateHistory reads below.
            Assert.True(oSqlComm.CreateTableHistory("TEST_WORK", Conn(), ref sMsg), sMsg);

            // The separators are written as GO, go and Go, some with spaces around them, so the
            // batch split must ignore case and padding. Script 0001 has two batches, 0002 fails in
            // its second batch, and 0003 must never run.
            File.WriteAllText(Path.Combine(dir, "0001-TABLE-TW.sql"), "CREATE TABLE t1 (id int)\r\nGO\r\nINSERT INTO t1 (id) VALUES (1)\r\n go \r\n");
            File.WriteAllText(Path.Combine(dir, "0002-PROC-TW.sql"), "INSERT INTO t1 (id) VALUES (2)\r\nGo\r\nINSERT INTO missing_table (id) VALUES (3)\r\nGO\r\n");
            File.WriteAllText(Path.Combine(dir, "0003-TABLE-TW.sql"), "INSERT INTO t1 (id) VALUES (4)\r\n");
            string sList = "";
            // GetListScrits fills sList from the scripts in dir for template TW, and ClassWork
            // gets that list.
            new ClassScripts("TEST_WORK", dir, parser).GetListScrits(ref sList);

            // error.txt in the current directory is removed first, so what is read from it below
            // comes only from this run.
            File.Delete("error.txt");
            List<string> progress = new List<string>();
            ClassWork work = new ClassWork("", sList, Conn(), fx.ConnectionString(), "sa", false);
            // Each progress call is recorded as text|position, the form the assertions below
            // match.
            work.Progress += (sText, pos) => progress.Add(sText + "|" + pos);
            using (Dialogs dialogs = new Dialogs("Сохранить"))
            {
                work.DoWork();
                Assert.StartsWith("Ошибка. Скрипт - 0002-PROC-TW.sql", dialogs.Seen.Single());
            }

            Assert.Equal("Остановлено из-за ошибки в скрипте!|0", progress.Last());
            Assert.Contains("БД - TEST_WORK:  Скрипт :0001-TABLE-TW.sql -3-|2", progress);
            // Batches before the failing one stay; the scripts after it do not run.
            Assert.Equal(2, Convert.ToInt32(fx.Scalar("SELECT COUNT(*) FROM t1", "TEST_WORK")));
            Assert.Contains("missing_table", File.ReadAllText("error.txt"));
            Assert.True(oSqlComm.CheckScriptUpdateHistory("TEST_WORK", "0001-TABLE-TW.sql", Conn()));
            Assert.False(oSqlComm.CheckScriptUpdateHistory("TEST_WORK", "0002-PROC-TW.sql", Conn()));
            // The row for 0001 is expected to carry TW, the last part of the script's file name
            // 0001-TABLE-TW.sql.
            Assert.Equal("TW", Convert.ToString(fx.Scalar("SELECT ScriptForDatabase FROM DB_UpdateHistory WHERE ScriptNumber = '0001'", "TEST_WORK")));
        }

        [Fact]
        public void ListAndFindProductDatabases()
        {
            CreateDatabase("FOIS_LIST1");
            CreateDatabase("OTHER_LIST2");
            List<string> list = new List<string>();
            string sMess = "";
            // Only product databases are expected in the list: the FOIS_ one is included and the
            // OTHER_ one is left out.
            Assert.True(oSqlComm.GetListBD(ref list, Conn(), ref sMess), sMess);
            Assert.Contains("FOIS_LIST1", list);
            Assert.DoesNotContain("OTHER_LIST2", list);
            // FindDB is expected to match on a leading part of a name: FOIS_LI finds FOIS_LIST1,
            // and NOPE_ finds nothing.
            Assert.True(oSqlComm.FindDB("FOIS_LI", Conn()));
            Assert.False(oSqlComm.FindDB("NOPE_", Conn()));
        }

        [Fact]
        public void RenameDB_AndCreateTableHistory()
        {
            CreateDatabase("REN_OLD");
            string sMsg = "";
            Assert.True(oSqlComm.RenameDB("REN_OLD", "REN_NEW", Conn(), ref sMsg), sMsg);
            Assert.Equal("База данных REN_OLD переименована в БД REN_NEW!", sMsg);
            // A script ending with a GO line: nothing is sent after it.
            Assert.True(oSqlComm.ExecuteListSql("REN_NEW", "CREATE TABLE go_t (id int)\r\nGO\r\n", Conn(), ref sMsg), sMsg);
            Assert.True(oSqlComm.CheckDB("REN_NEW", Conn()));
            Assert.False(oSqlComm.CheckDB("REN_OLD", Conn()));
            // Renaming a database that no longer exists is expected to fail at the step that takes
            // the database offline, and that step's message is returned.
            Assert.False(oSqlComm.RenameDB("REN_OLD", "REN_X", Conn(), ref sMsg));
            Assert.StartsWith("Ошибка отключения Базы данных REN_OLD!", sMsg);

            // In a fresh database the table starts empty. Creating it a second time is expected to
            // fail because it already exists.
            Assert.True(oSqlComm.CreateTableHistory("REN_NEW", Conn(), ref sMsg), sMsg);
            Assert.Equal(0, Convert.ToInt32(fx.Scalar("SELECT COUNT(*) FROM DB_UpdateHistory WHERE IS_DELETED = 0", "REN_NEW")));
            Assert.False(oSqlComm.CreateTableHistory("REN_NEW", Conn(), ref sMsg));
            Assert.StartsWith("Ошибка создания таблицы DB_UpdateHistory!", sMsg);
        }

        [Fact]
        public void StandardLogins_CreatedThenDeletedWithDatabases()
        {
            CreateDatabase("BP_UPDATE");
            CreateDatabase("DEL_A");
            CreateDatabase("DEL_B");
            // This login does not belong to the product and must survive the deletion below.
            fx.Scalar("CREATE LOGIN [keep_user] WITH PASSWORD = N'Keep_2026'");
            fx.Scalar("CREATE LOGIN [TOP] WITH PASSWORD = N'Top_2026'");   // a part of a product login's name
            CreateUserSQL crtUsr = new CreateUserSQL();
            string sErr = "", sList = "", sMess = "";
            // CreateUsers is expected to add BP_ADMIN and BP_TOP to the given database and
            // BP_UPDATER to BP_UPDATE, which is why BP_UPDATE is created above.
            Assert.True(crtUsr.CreateUsers("DEL_A", Conn(), ref sErr), sErr);
            Assert.Equal("BP_ADMIN;BP_TOP;", UsersOf("DEL_A"));
            Assert.Equal("BP_UPDATER;", UsersOf("BP_UPDATE"));
            Assert.True(oSqlComm.GetListUsers(Conn(), ref sList, ref sMess), sMess);
            Assert.Contains("BP_TOP;", sList);
            // Server logins such as sa are left out of the list.
            Assert.DoesNotContain("sa;", sList);

            // Lines with '*' are not deleted; a No keeps the database.
            string sFile = Path.Combine(dir, "delete.txt");
            // DEL_B is starred and so kept; DEL_NOPE does not exist and produces the error in the
            // report.
            File.WriteAllLines(sFile, new[] { "DEL_A", "*DEL_B", "DEL_NOPE" });
            using (Dialogs dialogs = new Dialogs("No"))
                oSqlComm.DeleteDataBase(sFile, Conn(), true, false);
            Assert.True(oSqlComm.CheckDB("DEL_A", Conn()));

            using (Dialogs dialogs = new Dialogs())
            {
                // With the flags reversed, no answers are queued, yet two report boxes appear, one
                // for databases and one for logins. Each is closed through the Dialogs fallback to
                // Cancel, No or the last button.
                oSqlComm.DeleteDataBase(sFile, Conn(), false, true);
                Assert.Equal(2, dialogs.Seen.Count);
                // A failure adds its error to the report and keeps the lines before it.
                Assert.Contains("база данных :DEL_A удалена.\r\nCannot drop the database 'DEL_NOPE'", dialogs.Seen[0]);
                Assert.Contains("ошибка удаления базы данных :DEL_NOPE.", dialogs.Seen[0]);
                Assert.Contains("Имя входа BP_TOP удалено.", dialogs.Seen[1]);
            }
            Assert.False(oSqlComm.CheckDB("DEL_A", Conn()));
            Assert.True(oSqlComm.CheckDB("DEL_B", Conn()));
            Assert.True(oSqlComm.GetListUsers(Conn(), ref sList, ref sMess), sMess);
            // Every BP_ login is gone, while keep_user and TOP remain. Splitting on ';' compares
            // whole names, so TOP is not confused with the deleted BP_TOP.
            Assert.DoesNotContain("BP_", sList);
            Assert.Contains("keep_user;", sList);
            Assert.Contains("TOP", sList.Split(';'));
        }

        [Fact]
        public void UsersOfDatabase_AssignAddRoleAndFromList()
        {
            CreateDatabase("USR_A");
            CreateDatabase("USR_B");
            fx.Scalar("CREATE LOGIN [assign_user] WITH PASSWORD = N'Assign_2026'");
            fx.Scalar("CREATE LOGIN [role_user] WITH PASSWORD = N'Role_2026'");
            CreateUserSQL crtUsr = new CreateUserSQL();
            string sMess = "";

            // The users are passed as a semicolon-terminated list, one name per entry.
            Assert.True(oSqlComm.AssignPermissionsDB("assign_user;", "USR_A", Conn(), ref sMess), sMess);
            Assert.True(crtUsr.AddRoleDb("role_user", "USR_A", Conn(), ref sMess), sMess);
            Assert.Equal("assign_user;role_user;", UsersOf("USR_A"));
            Assert.False(oSqlComm.AssignPermissionsDB("", "USR_A", Conn(), ref sMess));
            Assert.Equal("Список пользователей отсутствует.", sMess);

            // Each UsersList entry here is written as login, password and colon-separated
            // databases, ended by a semicolon.
            ParserXml parser = Settings("U", "NameDB=\"USR_A\"", "list_user,List_2026,USR_A:USR_B;");
            Assert.True(crtUsr.CreateUsersDbfromList("USR_A", Conn(), parser, ref sMess), sMess);
            // The names are sorted before comparing because the order of the listed users is not
            // fixed.
            Assert.Equal("assign_user;list_user;role_user;", string.Join(";", UsersOf("USR_A").TrimEnd(';').Split(';').OrderBy(u => u)) + ";");
            Assert.Equal("list_user;", UsersOf("USR_B"));
            // The login exists now, so the list stops at its first entry.
            Assert.False(crtUsr.CreateUsersDbfromList("USR_A", Conn(), parser, ref sMess));

            // A database of the list that doesn't exist: false with its name, and the connection closed again.
            SqlConnection conn = Conn();
            // The same entry form is used, but it names a database that does not exist.
            parser = Settings("U", "NameDB=\"USR_A\"", "miss_user,Miss_2026,USR_MISSING;");
            Assert.False(crtUsr.CreateUsersDbfromList("USR_A", conn, parser, ref sMess));
            Assert.Contains("USR_MISSING", sMess);
            // After the failure, the connection handed in is expected to be closed again.
            Assert.Equal(System.Data.ConnectionState.Closed, conn.State);
        }

        [Fact]
        public void GetListServer_FromTheSqlBrowser()
        {
            List<string> list = new List<string>();
            oSqlComm.GetListServer(ref list, true);
            // Exactly one server is expected: the fixture's server followed by (16.0) and local,
            // separated by tabs, which is the text Form32Tests types into the server combo.
            Assert.Equal(new[] { fx.Server + "\t(16.0)\tlocal" }, list);
        }
    }
}
