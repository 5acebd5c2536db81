/*
 * Runs the update library's database jobs against a live SQL Server supplied through
 * SqlServerFixture. The constructor installs the update schema once per fixture, guarded by a
 * static lock. It creates four databases with their history tables, lists the UPDATE scripts
 * through ParserXml and ClassScripts, and runs them with ClassWork. Each test then builds a .bpu
 * package in its temp folder with PackageFile, opens and extracts it through UpdatePackage, and
 * hands the resulting Package to ScriptFiles, SoftwareFiles, UpdateHistory,
 * CreateUpdatePackageHistory or IgnoreList, set up as a program would. Every library event is
 * appended as text to events, which the assertions search and failing asserts print.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using InstallMSSQLandDB;
using UpdatePackage;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The library's jobs against the update database (PLAN jobs 14-20), on a SQL Server stand-in of
    /// their own, the schema installed as the installer installs it.
    /// </summary>
    public class LibraryDbTests : IClassFixture<SqlServerFixture>, IDisposable
    {
        /// <summary>
        /// InstallSchema creates all four databases. Only the UPDATE one receives the installer's
        /// scripts; the others have just the history table NewDb adds.
        /// </summary>
        const string UpdateDb = "BP_UPDATE", MainDb = "FOIS_BP", MainDb2 = "FOIS_BP2", NsiDb = "FOIS_NSI";
        /// <summary>
        /// xUnit makes a new instance per test but one fixture per class. The lock and installedOn
        /// make the schema install run once per fixture, even if constructors run concurrently.
        /// </summary>
        static readonly object setupLock = new object();
        static SqlServerFixture installedOn;

        readonly SqlServerFixture fx;
        readonly string dir = Path.Combine(Path.GetTempPath(), "libdb_" + Guid.NewGuid().ToString("N"));
        readonly List<string> events = new List<string>();
        /// <summary>
        /// Each test instance has its own GUID, set as Update_GUID on the library objects, so a
        /// test can pick out its own rows in shared tables.
        /// </summary>
        readonly Guid guid = Guid.NewGuid();

        public LibraryDbTests(SqlServerFixture fx)
        {
            this.fx = fx;
            Directory.CreateDirectory(dir);
            lock (setupLock)
                if (installedOn != fx)
                {
                    InstallSchema();
                    installedOn = fx;
                }
        }

        /// <summary>
        /// Only the temp folder is removed. Databases and rows stay on the fixture's server for the
        /// other tests in the class.
        /// </summary>
        public void Dispose() { Directory.Delete(dir, true); }

        // ---- set-up, as the installer does it ----

        SqlConnection Conn() { return new SqlConnection(fx.ConnectionString()); }

        /// <summary>
        /// Each call returns a new builder for the named database, so a change to one builder, such
        /// as ConnectRetryCount, does not reach other objects.
        /// </summary>
        SqlConnectionStringBuilder B(string db) { return new SqlConnectionStringBuilder(fx.ConnectionString(db)); }

        void NewDb(string db)
        {
            string sMsg = "";
            SqlCmdAndCommonFunck cmd = new SqlCmdAndCommonFunck();
            // CREATE DATABASE runs from master. The history table must follow, because Update
            // consults it to skip scripts that ran earlier, as the skip test relies on.
            Assert.True(cmd.ExecuteSql("master", "CREATE DATABASE [" + db + "]", Conn(), ref sMsg), sMsg);
            Assert.True(cmd.CreateTableHistory(db, Conn(), ref sMsg), sMsg);
        }

        void InstallSchema()
        {
            foreach (string db in new[] { UpdateDb, MainDb, MainDb2, NsiDb })
                NewDb(db);
            string settings = Path.Combine(dir, "settings.xml");
            // The FOIS_UPDATE pattern and the SCRIPT\UPDATE folder select the installer's own
            // update scripts under the test binaries' folder.
            File.WriteAllText(settings, "<DataBases UsersList=\"\"><UPDATE NameDB=\"" + UpdateDb + "\" Users=\"\" psw=\"\" shablonScr=\"FOIS_UPDATE\" PathScr=\"SCRIPT\\UPDATE\"/></DataBases>");
            ParserXml parser = new ParserXml();
            string sMess = "", sList = "";
            Assert.True(parser.LoadXml(settings, ref sMess), sMess);
            Assert.True(parser.GetAtrDB("UPDATE"));
            // The list is read from Application.StartupPath plus PathScr. Exactly three
            // comma-separated paths are expected, so a change in the script set fails here first.
            new ClassScripts(UpdateDb, Application.StartupPath + "\\" + parser.atrDB.PathScr, parser).GetListScrits(ref sList);
            Assert.Equal(3, sList.Split(',').Length);

            // ClassWork applies the listed scripts as sa. An empty Dialogs record afterwards shows
            // that no message box was raised during the install.
            ClassWork work = new ClassWork("", sList, Conn(), fx.ConnectionString(), "sa", false);
            List<string> progress = new List<string>();
            work.Progress += (t, p) => progress.Add(t);
            using (Dialogs dialogs = new Dialogs())
            {
                work.DoWork();
                Assert.Empty(dialogs.Seen);
            }
            // Only the last progress text is checked: the success message raised at the end of
            // DoWork.
            Assert.Equal("Установка БД успешно завершена!", progress.Last());
        }

        // ---- packages built here with DotNetZip (as in LibraryTests) ----

        static string Names(string outer, string inner, string[] names, string extra = "")
        {
            // Builds one list element with a Count attribute and one child per name, e.g. {"bin"}
            // gives <AddFolders Count="1"><AddFolder Name="bin"/></AddFolders>. A null array
            // yields an empty string, so that list is left out of the section.
            return names == null ? "" : "  <" + outer + " Count=\"" + names.Length + "\">" + string.Concat(names.Select(n => "<" + inner + " Name=\"" + n + "\"" + extra + "/>")) + "</" + outer + ">\n";
        }

        /// <summary>The Database section: each script's number, type and key come from its name NNNN-TYPE-KEY.sql.</summary>
        internal static string UpdateInfo(string sections)
        {
            // Wraps the section XML in the updateInfo root that PackageFile.Save stores as the
            // package description.
            return "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<updateInfo>\n" + sections + "</updateInfo>\n";
        }

        internal static string DbXml(bool uploadScripts, params string[] scripts)
        {
            // Booleans are written lower-case, true or false, as XML attribute values.
            StringBuilder sb = new StringBuilder(" <Database VersionNumber=\"2.1\" VersionDate=\"13.03.2024\" FolderName=\"Database\" uploadScriptFiles=\"" + uploadScripts.ToString().ToLower() + "\">\n  <ScriptsFiles Count=\"" + scripts.Length + "\">\n");
            foreach (string s in scripts)
            {
                // The name without its extension is split on hyphens into number, type and key.
                string[] p = Path.GetFileNameWithoutExtension(s).Split('-');
                // 0003-VIEW-FOIS.sql gives Number 3 (int.Parse drops the leading zeros), Type VIEW
                // and Database FOIS. Date, length and hash are the same for every script.
                sb.AppendFormat("   <ScriptFile Name=\"{0}\" Number=\"{1}\" Type=\"{2}\" Database=\"{3}\" LastWriteTime=\"13.03.2024 09:00:00\" Length=\"1\" Hash=\"H\"/>\n", s, int.Parse(p[0]), p[1], p[2]);
            }
            return sb.Append("  </ScriptsFiles>\n </Database>\n").ToString();
        }

        internal static string SoftXml(bool moduleBuild, bool clear, string[] addFolders, string[] addFiles, string[] removeFolders = null, string[] removeFiles = null)
        {
            // Only AddFiles entries carry write time, length and hash. Folder and removal entries
            // carry names alone, and any null list is left out.
            return " <Software VersionNumber=\"1.4.0\" VersionDateTime=\"12.03.2024 10:20:30\" FolderName=\"Software\" ClearBeforeUpdate=\"" + clear.ToString().ToLower() + "\" ModuleBuild=\"" + moduleBuild.ToString().ToLower() + "\">\n" +
                Names("AddFolders", "AddFolder", addFolders) +
                Names("AddFiles", "AddFile", addFiles, " LastWriteTime=\"01.02.2024 08:00:00\" Length=\"1\" Hash=\"H\"") +
                Names("RemoveFolders", "RemoveFolder", removeFolders) + Names("RemoveFiles", "RemoveFile", removeFiles) +
                " </Software>\n";
        }

        /// <summary>Builds a package with that description and entries, opens and extracts it as a program does.</summary>
        Package Open(string sections, Dictionary<string, byte[]> entries)
        {
            const string name = "Update-1.4.0-2.1.bpu";
            // Each package gets a folder of its own, so one test can open several packages under
            // the same fixed file name.
            string folder = Path.Combine(dir, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            PackageFile.Save(Path.Combine(folder, name), PackageFile.PasswordFor(name), UpdateInfo(sections), entries);
            UpdatePackage.UpdatePackage up = new UpdatePackage.UpdatePackage();
            // The handler is registered before the steps run, so a failure in any of them appears
            // in the assert message built from Events.
            up.UpdatePackage_RegisterEvent(On);
            up.FileFullName = Path.Combine(folder, name);
            // The steps run in the order a program uses: temp folder, then description load, then
            // extraction into that folder.
            Assert.True(up.PrepareTempFolder(Path.Combine(folder, "tmp")), Events());
            Assert.True(up.PackageInfo_Load(), Events());
            Assert.True(up.Extract(), Events());
            return up.PackageInfo;
        }

        static Dictionary<string, byte[]> Sql(params string[] nameAndText)
        {
            Dictionary<string, byte[]> d = new Dictionary<string, byte[]>();
            // Arguments alternate a name and its text. Sql("a.sql", "SELECT 1") gives one entry
            // "Database/a.sql" holding the UTF-8 bytes of "SELECT 1".
            for (int i = 0; i < nameAndText.Length; i += 2) d["Database/" + nameAndText[i]] = Encoding.UTF8.GetBytes(nameAndText[i + 1]);
            return d;
        }

        // ---- the library's classes as a program sets them up ----

        void On(string operationName, string operationMessage, bool? isSuccess, TimeSpan? timeElapsed)
        {
            // A true outcome is prefixed OK, a false one FAIL, and a null one gets no prefix. The
            // result is the text the tests match, e.g. "OK name: message".
            events.Add((isSuccess == true ? "OK " : isSuccess == false ? "FAIL " : "") + operationName + ": " + operationMessage);
        }

        string Events() { return string.Join("\n", events); }

        /// <summary>
        /// chosenKeysAndDbs alternates a key and a database name. Scripts(p, "BP", MainDb) maps BP
        /// to a builder for FOIS_BP; with no pairs the dictionary is empty.
        /// </summary>
        ScriptFiles Scripts(Package info, params string[] chosenKeysAndDbs)
        {
            ScriptFiles s = new ScriptFiles();
            s.Database_RegisterEvent(On);
            s.SqlExt_RegisterEvent(On);
            s.PackageInfo = info;
            s.Update_GUID = guid;
            s.UPDATE_SqlConnectionStringBuilder = B(UpdateDb);
            Dictionary<string, SqlConnectionStringBuilder> chosen = new Dictionary<string, SqlConnectionStringBuilder>();
            for (int i = 0; i < chosenKeysAndDbs.Length; i += 2) chosen[chosenKeysAndDbs[i]] = B(chosenKeysAndDbs[i + 1]);
            s.ChosenToUpdate_SqlConnectionStringBuilders_Dictionary = chosen;
            s.CurrentUserLogin = "sa";
            return s;
        }

        SoftwareFiles Software(Package info)
        {
            SoftwareFiles s = new SoftwareFiles();
            s.Software_RegisterEvent(On);
            s.SqlExt_RegisterEvent(On);
            s.PackageInfo = info;
            s.Update_GUID = guid;
            s.UPDATE_SqlConnectionStringBuilder = B(UpdateDb);
            // The value 7 is what the upload and history tests later read back from USER_MODIFY.
            s.CurrentUserID = 7;
            return s;
        }

        int Int(string sql, string db = UpdateDb) { return Convert.ToInt32(fx.Scalar(sql, db)); }

        bool TableExists(string table, string db)
        {
            // The table is probed with a SELECT. Any SqlException counts as absent, including one
            // raised for another reason.
            try { fx.Scalar("SELECT COUNT(*) FROM " + table, db); return true; }
            catch (SqlException) { return false; }
        }

        // ---- scripts: upload, delete missing, download ----

        [Fact]
        public void ScriptFiles_UploadDeletesMissingAndDownloads()
        {
            // This script is in code page 1251, not UTF-8. The download checks below compare
            // bytes, so any re-encoding on the way would fail them.
            byte[] cp1251 = Encoding.GetEncoding(1251).GetBytes("-- комментарий\r\nSELECT 1\r\n");
            Dictionary<string, byte[]> first = Sql("0001-TABLE-FOIS.sql", "CREATE TABLE a (id int)", "0002-PROC-FOIS_UPDATE.sql", "SELECT 2");
            first["Database/0003-VIEW-FOIS.sql"] = cp1251;
            // uploadScriptFiles true asks Upload to store all three scripts in the update
            // database, and the event reports three of three.
            Package p1 = Open(DbXml(true, "0001-TABLE-FOIS.sql", "0002-PROC-FOIS_UPDATE.sql", "0003-VIEW-FOIS.sql"), first);
            Assert.True(Scripts(p1).Upload(), Events());
            Assert.True(p1.DatabaseInfo.uploadScriptFilesSuccess);
            Assert.Contains("OK Загрузка файлов скриптов: загружено 3 из 3", events);

            // The second package changes 0001, keeps 0003 and no longer has 0002.
            Dictionary<string, byte[]> second = Sql("0001-TABLE-FOIS.sql", "CREATE TABLE a2 (id int)");
            second["Database/0003-VIEW-FOIS.sql"] = cp1251;
            Package p2 = Open(DbXml(true, "0001-TABLE-FOIS.sql", "0003-VIEW-FOIS.sql"), second);
            Assert.True(Scripts(p2).Upload(), Events());
            // Upload also deletes stored scripts absent from the new package. Here that is 0002,
            // one of one.
            Assert.Contains("OK Удаление файлов скриптов на сервере отсутствующих в списке для загрузки: Удалено 1 из 1", events);
            // Counting only rows with IS_DELETED = 0 for this GUID leaves the changed 0001 and the
            // kept 0003.
            Assert.Equal(2, Int("SELECT COUNT(*) FROM ScriptFiles WHERE IS_DELETED = 0 AND Update_GUID = '" + guid + "'"));
            // ScriptForDatabase holds the key part of the name: FOIS for 0003-VIEW-FOIS.sql.
            Assert.Equal("FOIS", Convert.ToString(fx.Scalar("SELECT ScriptForDatabase FROM ScriptFiles WHERE IS_DELETED = 0 AND FileName = '0003-VIEW-FOIS.sql'", UpdateDb)));

            string target = Path.Combine(dir, "download");
            Directory.CreateDirectory(target);
            File.WriteAllText(Path.Combine(target, "stale.sql"), "x");   // the folder is emptied first
            // download writes the live scripts under their file names. The listing below shows
            // that stale.sql was removed first.
            Assert.True(Scripts(p2).download(target), Events());
            Assert.Equal(new[] { "0001-TABLE-FOIS.sql", "0003-VIEW-FOIS.sql" }, Directory.GetFiles(target).Select(Path.GetFileName).OrderBy(n => n));
            // The bytes written match the second package's text for 0001, not the first one's, so
            // the stored copy was replaced.
            Assert.Equal(second["Database/0001-TABLE-FOIS.sql"], File.ReadAllBytes(Path.Combine(target, "0001-TABLE-FOIS.sql")));
            Assert.Equal(cp1251, File.ReadAllBytes(Path.Combine(target, "0003-VIEW-FOIS.sql")));

            // Nothing to do when the package does not ask for it; no folder is an error.
            Package p3 = Open(DbXml(false, "0001-TABLE-FOIS.sql"), Sql("0001-TABLE-FOIS.sql", "SELECT 1"));
            Assert.True(Scripts(p3).Upload());
            Assert.Contains("OK Загрузка файлов скриптов: Не требуется", events);
            // The count across all GUIDs is still two, so a package with uploadScriptFiles false
            // uploads and deletes nothing.
            Assert.Equal(2, Int("SELECT COUNT(*) FROM ScriptFiles WHERE IS_DELETED = 0"));
            Assert.False(Scripts(p3).download(""));

            // A server that refuses the login: reported, not thrown.
            ScriptFiles refused = Scripts(p1);
            // Connection retries are turned off on this builder, so the refused login comes back
            // at once.
            refused.UPDATE_SqlConnectionStringBuilder = new SqlConnectionStringBuilder(fx.ConnectionString(UpdateDb, "sa", "wrong")) { ConnectRetryCount = 0 };
            Assert.False(refused.Upload());
            // The failure arrives as a FAIL event that carries the server's login error text, and
            // Upload returns false.
            Assert.Contains(events, e => e.StartsWith("FAIL Подключение к источнику данных.") && e.Contains("Login failed"));
        }

        // ---- scripts applied to the chosen databases ----

        [Fact]
        public void ScriptFiles_Update_AppliesByKeyAndSkipsScriptRunBefore()
        {
            // 0002 is recorded as already run in FOIS_BP2 only, so Update must skip it there and
            // run it in FOIS_BP.
            fx.Scalar("INSERT INTO DB_UpdateHistory (ScriptFileName) VALUES ('0002-TABLE-FOIS.sql')", MainDb2);
            // 0001 contains a GO separator, which is not T-SQL, so the library has to run its
            // create and insert as separate batches.
            Package p = Open(DbXml(false, "0003-TABLE-FOIS_UPDATE.sql", "0001-TABLE-FOIS.sql", "0002-TABLE-FOIS.sql"), Sql(
                "0001-TABLE-FOIS.sql", "CREATE TABLE upd_t (id int)\r\nGO\r\nINSERT INTO upd_t (id) VALUES (1)\r\n",
                "0002-TABLE-FOIS.sql", "INSERT INTO upd_t (id) VALUES (10)",
                "0003-TABLE-FOIS_UPDATE.sql", "CREATE TABLE upd_u (id int)"));

            // FOIS scripts go to BP and BP2; the FOIS_UPDATE script goes to UPDATE. NSI is chosen
            // too but receives no script.
            Assert.True(Scripts(p, "BP", MainDb, "BP2", MainDb2, "UPDATE", UpdateDb, "NSI", NsiDb).Update(), Events());
            Assert.True(p.DatabaseInfo.updateSuccess);

            // FOIS: every chosen database but UPDATE/NSI; FOIS_UPDATE: the UPDATE one.
            Assert.Equal(2, Int("SELECT COUNT(*) FROM upd_t", MainDb));
            Assert.Equal(1, Int("SELECT COUNT(*) FROM upd_t", MainDb2));
            // The skip is reported as a successful event naming the script and the database.
            Assert.Contains("OK Обновление баз данных: Пропущен скрипт \"0002-TABLE-FOIS.sql\" для базы данных \"FOIS_BP2\". Был выполнен ранее", events);
            Assert.True(TableExists("upd_u", UpdateDb));
            Assert.False(TableExists("upd_t", UpdateDb));
            Assert.False(TableExists("upd_t", NsiDb));
            Assert.False(TableExists("upd_u", MainDb));

            // Each run is registered in its database with the package's date (SET DATEFORMAT DMY).
            Assert.Equal(new DateTime(2024, 3, 13, 9, 0, 0), Convert.ToDateTime(fx.Scalar("SELECT ScriptFileLastWriteTime FROM DB_UpdateHistory WHERE ScriptFileName = '0001-TABLE-FOIS.sql'", MainDb)));
            Assert.Equal("FOIS", Convert.ToString(fx.Scalar("SELECT ScriptForDatabase FROM DB_UpdateHistory WHERE ScriptFileName = '0002-TABLE-FOIS.sql'", MainDb)));
            Assert.Equal(1, Int("SELECT COUNT(*) FROM DB_UpdateHistory WHERE ScriptFileName = '0003-TABLE-FOIS_UPDATE.sql'"));
            // The manual row is still the only 0002 entry in FOIS_BP2, so a skipped script adds no
            // history row.
            Assert.Equal(1, Int("SELECT COUNT(*) FROM DB_UpdateHistory WHERE ScriptFileName = '0002-TABLE-FOIS.sql'", MainDb2));

            // Run again: everything is skipped, nothing runs twice.
            Package again = Open(DbXml(false, "0001-TABLE-FOIS.sql", "0002-TABLE-FOIS.sql"), Sql(
                "0001-TABLE-FOIS.sql", "CREATE TABLE upd_t (id int)", "0002-TABLE-FOIS.sql", "INSERT INTO upd_t (id) VALUES (10)"));
            Assert.True(Scripts(again, "BP", MainDb, "BP2", MainDb2).Update(), Events());
            // Still two rows: neither the create nor the insert ran a second time in FOIS_BP.
            Assert.Equal(2, Int("SELECT COUNT(*) FROM upd_t", MainDb));
        }

        [Fact]
        public void ScriptFiles_Update_FailingScriptRollsBackAllDatabases()
        {
            // 0013 inserts into a table that does not exist. The assertions below require that the
            // work of 0011 and 0012 is undone along with it.
            Package p = Open(DbXml(false, "0011-TABLE-FOIS.sql", "0012-TABLE-FOIS_UPDATE.sql", "0013-TABLE-FOIS.sql"), Sql(
                "0011-TABLE-FOIS.sql", "CREATE TABLE rb_t (id int)\r\nGO\r\nINSERT INTO rb_t (id) VALUES (1)",
                "0012-TABLE-FOIS_UPDATE.sql", "CREATE TABLE rb_u (id int)",
                "0013-TABLE-FOIS.sql", "INSERT INTO missing_rb (id) VALUES (1)"));

            // The FOIS_BP, FOIS_BP2 and update databases take part, and none may keep any change.
            Assert.False(Scripts(p, "BP", MainDb, "BP2", MainDb2, "UPDATE", UpdateDb).Update());
            Assert.False(p.DatabaseInfo.updateSuccess);
            Assert.Contains(events, e => e.StartsWith("FAIL Обновление баз данных: ") && e.Contains("missing_rb"));
            foreach (string db in new[] { MainDb, MainDb2 })
            {
                Assert.False(TableExists("rb_t", db));
                // LIKE '001_-%' matches 0011, 0012 and 0013, so no history row of this package may
                // survive in either FOIS database.
                Assert.Equal(0, Int("SELECT COUNT(*) FROM DB_UpdateHistory WHERE ScriptFileName LIKE '001_-%'", db));
            }
            Assert.False(TableExists("rb_u", UpdateDb));
            Assert.Equal(0, Int("SELECT COUNT(*) FROM DB_UpdateHistory WHERE ScriptFileName = '0012-TABLE-FOIS_UPDATE.sql'"));
        }

        [Fact]
        public void ScriptFiles_Update_BackupTakenThenRetriedWithoutInit()
        {
            NewDb("FOIS_BK");
            // Months 1-3 and 7-9 give 1and3, any other month 2and4. In May, for example, the
            // expected name contains 2and4.
            string quarters = new[] { 1, 2, 3, 7, 8, 9 }.Contains(DateTime.Now.Month) ? "1and3" : "2and4";
            string folder = Path.Combine(dir, "backup");
            const string ok = "OK Резервное копирование базы данных \"FOIS_BK\": ";
            Package p = Open(DbXml(false, "0021-TABLE-FOIS.sql"), Sql("0021-TABLE-FOIS.sql", "CREATE TABLE bk_t (id int)"));

            ScriptFiles s = Scripts(p, "BK", "FOIS_BK");
            s.BackupBeforeUpdate = true;
            s.Backup2FolderFullName = folder;
            Assert.True(s.Update(), Events());
            Assert.Contains(ok, events);
            // The expected backup file name is a fixed prefix, the quarter pair, then the database
            // name.
            Assert.True(File.Exists(Path.Combine(folder, "NVA_FOIS_" + quarters + "_Quarters_FOIS_BK.bak")));
            Assert.True(TableExists("bk_t", "FOIS_BK"));

            // Same quarter, same file: INIT is refused over the unexpired set, the retry without it succeeds.
            events.Clear();
            Assert.True(s.Update(), Events());
            Assert.Contains(ok, events);
            // The backup's server messages are kept in a private static list of backupDatabase and
            // read here through reflection.
            List<string> messages = (List<string>)typeof(ScriptFiles).Assembly.GetType("UpdatePackage.backupDatabase")
                .GetField("ServerMessagesEvent", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null);
            // The refusal to overwrite the unexpired set must come before the last successful
            // BACKUP message. The list is static and grows across runs, so the last success is the
            // retry.
            int refused = messages.FindIndex(m => m.Contains("expires on") && m.Contains("and cannot be overwritten"));
            Assert.InRange(refused, 0, messages.FindLastIndex(m => m.StartsWith("BACKUP DATABASE successfully")) - 1);

            // A backup that can't start is reported, not thrown.
            events.Clear();
            // FOIS_BK_MISSING is never created, so the backup of that database cannot start.
            ScriptFiles missing = Scripts(p, "BK", "FOIS_BK_MISSING");
            missing.ChosenToUpdate_SqlConnectionStringBuilders_Dictionary["BK"].ConnectRetryCount = 0;   // the client would retry the login after 10 s
            missing.BackupBeforeUpdate = true;
            missing.Backup2FolderFullName = folder;
            Assert.False(missing.Update());
            // The FAIL event is titled with the database name, and its text mentions that
            // database, so Update returns false rather than throwing.
            Assert.Contains(events, e => e.StartsWith("FAIL Резервное копирование базы данных \"FOIS_BK_MISSING\": ") && e.Contains("FOIS_BK_MISSING"));
        }

        [Fact]
        public void ScriptFiles_Update_ReportsAnotherLoginConnected()
        {
            NewDb("FOIS_WHO");
            // The who_user login is used only for the second connection, which the activity check
            // must report by name.
            fx.Scalar("CREATE LOGIN [who_user] WITH PASSWORD = N'Who_2026'");
            fx.Scalar("CREATE USER [who_user] FOR LOGIN [who_user]", "FOIS_WHO");
            Package p = Open(DbXml(false, "0031-TABLE-FOIS.sql"), Sql("0031-TABLE-FOIS.sql", "CREATE TABLE who_t (id int)"));
            const string check = "Проверка активных подключений к базе данных \"FOIS_WHO\": ";

            // Pooling=false makes leaving this block close the session itself instead of returning
            // it to the pool, so the retry below can find the database free.
            using (SqlConnection other = new SqlConnection(fx.ConnectionString("FOIS_WHO", "who_user", "Who_2026") + ";Pooling=false"))
            {
                other.Open();
                Assert.False(Scripts(p, "WHO", "FOIS_WHO").Update());
                Assert.Contains("FAIL " + check + "База данных в данный момент используется! Список активных подключений к базе данных (1): who_user", events);
                // With the database in use, Update stops before running 0031, and the check's FAIL
                // event lists the one other login.
                Assert.False(TableExists("who_t", "FOIS_WHO"));   // no script runs on a busy database
            }

            // The server ends the session once it sees the connection close.
            for (int i = 0; i < 50 && Int("SELECT COUNT(*) FROM sys.sysprocesses WHERE loginame = 'who_user'", "master") > 0; i++)
                System.Threading.Thread.Sleep(100);
            // The loop above waits at most 50 times 100 ms for sysprocesses to stop listing
            // who_user, then the same package is applied again.
            events.Clear();
            Assert.True(Scripts(p, "WHO", "FOIS_WHO").Update(), Events());
            Assert.True(events.Contains("OK " + check), Events());
            Assert.DoesNotContain(events, e => e.Contains("используется"));
        }

        // ---- program files ----

        [Fact]
        public void SoftwareFiles_UploadAddsRemovesClearsAndSingleFiles()
        {
            // Each file's content is "bytes of" plus its name, so every file has distinct bytes.
            Func<string, byte[]> bytes = s => Encoding.UTF8.GetBytes("bytes of " + s);
            // Names become Software/ entries of the package.
            Func<string[], Dictionary<string, byte[]>> files = names => names.ToDictionary(n => "Software/" + n, bytes);
            // live joins the folder names still marked IS_DELETED = 0, in name order, e.g.
            // "bin,bin/x64,docs".
            Func<string> live = () => string.Join(",", Rows("SELECT FolderName FROM SoftwareCurrentFolders WHERE IS_DELETED = 0 ORDER BY FolderName").Select(r => r[0]));

            // A module build into an empty store: three folders and three files, with no removals
            // listed.
            Package p1 = Open(SoftXml(true, false, new[] { "bin", "bin/x64", "docs" }, new[] { "bin/app.exe", "bin/x64/lib.dll", "docs/readme.txt" }),
                files(new[] { "bin/app.exe", "bin/x64/lib.dll", "docs/readme.txt" }));
            SoftwareFiles s1 = Software(p1);
            Assert.True(s1.Upload(), Events());
            Assert.True(p1.SoftwareInfo.uploadSuccess);
            Assert.Equal("bin,bin/x64,docs", live());
            Assert.True(s1.existsFile("docs/readme.txt"));

            // A module build: bin is there already, plugins is new; docs and its file go.
            byte[] newApp = Encoding.UTF8.GetBytes("new app");
            Dictionary<string, byte[]> f2 = files(new[] { "plugins/p.dll" });
            f2["Software/bin/app.exe"] = newApp;
            // ClearBeforeUpdate is true, but ModuleBuild is also true. The clear step reports it
            // is not needed, so only the listed docs folder and file are removed.
            Package p2 = Open(SoftXml(true, true, new[] { "bin", "plugins" }, new[] { "plugins/p.dll", "bin/app.exe" }, new[] { "docs" }, new[] { "docs/readme.txt" }), f2);
            SoftwareFiles s2 = Software(p2);
            Assert.True(s2.Upload(), Events());
            Assert.Contains("Очистка файлов: Не требуется", events);
            // bin/x64 stays although this package does not list it, because nothing clears it in a
            // module build.
            Assert.Equal("bin,bin/x64,plugins", live());
            Assert.False(s2.existsFile("docs/readme.txt"));
            Assert.True(s2.existsFile("bin/x64/lib.dll"));
            string got = Path.Combine(dir, "app.exe");
            Assert.True(s2.getFile("bin/app.exe", got), Events());
            Assert.Equal(newApp, File.ReadAllBytes(got));
            // The backup taken before it holds the first package's files, and only its set is kept.
            Assert.Equal(1, Int("SELECT COUNT(*) FROM SoftwareBackupSets"));
            Assert.Equal(3, Int("SELECT COUNT(*) FROM SoftwareBackupFiles"));
            // USER_MODIFY of a newly added file holds the CurrentUserID that Software sets.
            Assert.Equal(7, Int("SELECT USER_MODIFY FROM SoftwareCurrentFiles WHERE IS_DELETED = 0 AND FileName = 'plugins/p.dll'"));

            // A full build with ClearBeforeUpdate: only its own files and folders stay.
            Package p3 = Open(SoftXml(false, true, new[] { "new" }, new[] { "new/only.txt" }), files(new[] { "new/only.txt" }));
            SoftwareFiles s3 = Software(p3);
            Assert.True(s3.Upload(), Events());
            // ModuleBuild false with ClearBeforeUpdate true leaves only the new folder from this
            // package.
            Assert.Equal("new", live());
            Assert.False(s3.existsFile("bin/app.exe"));
            Assert.True(s3.existsFile("new/only.txt"));

            // One file uploaded under a name of its own, then fetched back.
            string source = Path.Combine(dir, "tool.bin");
            // 5000 bytes of a repeating pattern, far larger than the package files, check a binary
            // round trip through uploadFile and getFile.
            byte[] tool = Enumerable.Range(0, 5000).Select(i => (byte)(i * 13)).ToArray();
            File.WriteAllBytes(source, tool);
            Assert.True(s3.uploadFile(source, "extra/tool.exe"), Events());
            Assert.True(s3.existsFile("extra/tool.exe"));
            string back = Path.Combine(dir, "tool.back");
            Assert.True(s3.getFile("extra/tool.exe", back), Events());
            Assert.Equal(tool, File.ReadAllBytes(back));

            // Missing files.
            Assert.False(s3.existsFile("missing.bin"));
            Assert.False(s3.getFile("missing.bin", Path.Combine(dir, "missing.bin")));
            Assert.False(File.Exists(Path.Combine(dir, "missing.bin")));
            // A missing source file gives false, and getFile above created no local file for a
            // missing name.
            Assert.False(s3.uploadFile(Path.Combine(dir, "nothing.bin"), "x.bin"));
        }

        /// <summary>
        /// Reads every row of a query on the given database, by default the update one, into object
        /// arrays in column order.
        /// </summary>
        List<object[]> Rows(string sql, string db = UpdateDb)
        {
            using (SqlConnection conn = new SqlConnection(fx.ConnectionString(db)))
            using (SqlCommand cmd = new SqlCommand(sql, conn))
            {
                conn.Open();
                List<object[]> rows = new List<object[]>();
                using (SqlDataReader r = cmd.ExecuteReader())
                    while (r.Read())
                    {
                        // GetValues fills the array just added for the current row.
                        rows.Add(new object[r.FieldCount]);
                        r.GetValues(rows.Last());
                    }
                return rows;
            }
        }

        // ---- history ----

        [Fact]
        public void UpdateHistory_SavesRow()
        {
            Package p = new Package();
            // The chained assignment sets both update and updateSuccess to true.
            p.DatabaseInfo.update = p.DatabaseInfo.updateSuccess = true;
            p.DatabaseInfo.VersionNumber = "2.1";
            p.DatabaseInfo.VersionDateTime = new DateTime(2024, 3, 13);
            p.DatabaseInfo.uploadScriptFiles = true;   // asked for, but did not succeed
            p.SoftwareInfo.upload = p.SoftwareInfo.uploadSuccess = true;
            p.SoftwareInfo.VersionNumber = "1.4.0";
            p.SoftwareInfo.VersionDateTime = new DateTime(2024, 3, 12, 10, 20, 30);
            p.SoftwareInfo.ClearBeforeUpdate = true;
            UpdateHistory h = new UpdateHistory { UPDATE_SqlConnectionStringBuilder = B(UpdateDb), PackageInfo = p, Update_GUID = guid, CurrentUserID = 7, CurrentUserName = "tester" };
            h.SqlExt_RegisterEvent(On);
            Assert.True(h.Save(), Events());

            object[] row = Rows("SELECT updateDatabase, DatabaseVersion, DatabaseVersionDate, uploadScriptFiles, uploadSoftware, SoftwareVersion, SoftwareVersionDateTime," +
                " ClearBeforeUpdate, ModuleBuild, USER_MODIFY, SQL_UserName, PC_Name FROM UpdateHistory WHERE Update_GUID = '" + guid + "'").Single();
            // uploadScriptFiles is stored false because the upload was not marked successful.
            // ModuleBuild is false as never set, USER_MODIFY comes back as a long (7L), and
            // PC_Name is this machine's name.
            Assert.Equal(new object[] { true, "2.1", new DateTime(2024, 3, 13), false, true, "1.4.0", new DateTime(2024, 3, 12, 10, 20, 30), true, false, 7L, "tester", Environment.MachineName }, row);

            // A skipped database update is recorded as not done, without its date.
            Guid skipped = Guid.NewGuid();
            // skip is set while update and updateSuccess are still true, so Save must let the skip
            // win.
            p.DatabaseInfo.skip = true;
            h.Update_GUID = skipped;
            Assert.True(h.Save(), Events());
            // Neither an updateDatabase flag nor a database version date may be stored for the
            // skipped run, yet its row must exist.
            Assert.Equal(0, Int("SELECT COUNT(*) FROM UpdateHistory WHERE Update_GUID = '" + skipped + "' AND (updateDatabase = 1 OR DatabaseVersionDate IS NOT NULL)"));
            Assert.Equal(1, Int("SELECT COUNT(*) FROM UpdateHistory WHERE Update_GUID = '" + skipped + "'"));

            // A database without the procedure: reported, not thrown.
            h.UPDATE_SqlConnectionStringBuilder = B(MainDb);
            // FOIS_BP lacks SP_setUpdateHistory, so Save reports a FAIL event naming it and
            // returns false.
            Assert.False(h.Save());
            Assert.Contains(events, e => e.StartsWith("FAIL ") && e.Contains("SP_setUpdateHistory"));
        }

        [Fact]
        public void CreateUpdatePackageHistory_SaveThenGet()
        {
            // A second quality type of the same text in other letters: the largest ID is taken.
            fx.Scalar("INSERT INTO UpdatePackageQualityTypes (ID, Text) VALUES (3, N'ТЕСТИРУЕТСЯ')", UpdateDb);
            // Four real folders are created, because GET leaves a folder unset when it no longer
            // exists.
            string[] folders = new[] { "Db", "Soft", "Comp", "Lic" }.Select(n => Directory.CreateDirectory(Path.Combine(dir, n)).FullName).ToArray();
            CreateUpdatePackageHistory save = new CreateUpdatePackageHistory(fx.ConnectionString(UpdateDb));
            Package ps = save.PackageInfo;
            ps.DatabaseInfo.update = true;
            ps.DatabaseInfo.VersionNumber = "2.1";
            ps.DatabaseInfo.VersionDateTime = new DateTime(2024, 3, 13, 9, 0, 0);
            ps.DatabaseInfo.FullFolderName = folders[0];
            ps.SoftwareInfo.upload = true;
            ps.SoftwareInfo.VersionNumber = "1.4.0";
            ps.SoftwareInfo.VersionDateTime = new DateTime(2024, 3, 12, 10, 20, 30);
            ps.SoftwareInfo.FullFolderName = folders[1];
            ps.ComponentsInfo.FullFolderName = folders[2];
            ps.LicenseInfo.FullFolderName = folders[3];
            save.SavePackageFileFullName = Path.Combine(dir, "Update-1.4.0-2.1.bpu");
            DateTime before = DateTime.Now;
            save.SAVE();
            // The stored quality type is 3, the larger of the two IDs with that text.
            Assert.Equal(3, Int("SELECT UpdatePackageQualityTypes FROM UpdatePackage_History WHERE SoftwareVersion = '1.4.0'"));

            CreateUpdatePackageHistory get = new CreateUpdatePackageHistory(fx.ConnectionString(UpdateDb));
            Assert.True(get.GET());
            Package pg = get.PackageInfo;
            // Create_DATETIME must fall within five seconds either side of the SAVE call.
            Assert.InRange(get.Create_DATETIME.Value, before.AddSeconds(-5), DateTime.Now.AddSeconds(5));
            Assert.Equal("2.1", pg.DatabaseInfo.VersionNumber);
            Assert.Equal(new DateTime(2024, 3, 13, 9, 0, 0), pg.DatabaseInfo.VersionDateTime);
            Assert.Equal("1.4.0", pg.SoftwareInfo.VersionNumber);
            Assert.Equal(new DateTime(2024, 3, 12, 10, 20, 30), pg.SoftwareInfo.VersionDateTime);
            // Each FolderName comes back as the last segment of its FullFolderName, e.g. Db for
            // the Db folder.
            Assert.Equal(new[] { "Db", folders[0], "Soft", folders[1], "Comp", folders[2], "Lic", folders[3] }, new[] {
                pg.DatabaseInfo.FolderName, pg.DatabaseInfo.FullFolderName,
                pg.SoftwareInfo.FolderName, pg.SoftwareInfo.FullFolderName,
                pg.ComponentsInfo.FolderName, pg.ComponentsInfo.FullFolderName,
                pg.LicenseInfo.FolderName, pg.LicenseInfo.FullFolderName });
            Assert.Equal(save.SavePackageFileFullName, get.SavePackageFileFullName);

            // The newest row is read; a folder that no longer exists is left unset.
            ps.DatabaseInfo.VersionNumber = "2.2";
            ps.DatabaseInfo.FullFolderName = Path.Combine(dir, "gone");
            save.SAVE();
            get = new CreateUpdatePackageHistory(fx.ConnectionString(UpdateDb));
            Assert.True(get.GET());
            pg = get.PackageInfo;
            Assert.Equal("2.2", pg.DatabaseInfo.VersionNumber);
            // Only the Database folder, which no longer exists, is left unset; the Software folder
            // is still read.
            Assert.Null(pg.DatabaseInfo.FolderName);
            Assert.Equal("Soft", pg.SoftwareInfo.FolderName);

            // A failed connection is reported to the listeners.
            string message = null;
            CreateUpdatePackageHistory bad = new CreateUpdatePackageHistory(fx.ConnectionString(UpdateDb, "sa", "wrong"));
            // The handler receives a message and a flag; only the message is kept for the check.
            bad.RegisterEvent((m, ok) => message = m);
            Assert.False(bad.GET());
            Assert.StartsWith("Ошибка подключения к базе данных:", message);
        }

        // ---- ignore lists ----

        [Fact]
        public void IgnoreList_ReadsListsAndAppliesRules()
        {
            // A whitespace-only folder name is inserted so the read can show it is dropped: three
            // entries go in, two come back.
            foreach (string v in new[] { "obj", "bin", "   " }) fx.Scalar("INSERT INTO UpdatePackage_IgnoreFolders (FolderName) VALUES ('" + v + "')", UpdateDb);
            foreach (string v in new[] { "Thumbs.db", "app.config" }) fx.Scalar("INSERT INTO UpdatePackage_IgnoreFiles (FileName) VALUES ('" + v + "')", UpdateDb);
            foreach (string v in new[] { ".pdb", ".log" }) fx.Scalar("INSERT INTO UpdatePackage_IgnoreExtensions (Extension) VALUES ('" + v + "')", UpdateDb);
            IgnoreList ignore = new IgnoreList(fx.ConnectionString(UpdateDb));
            ignore.GET_IgnoreLists();
            ignore.GET_IgnoreLists();   // read again: replaced, not doubled

            // The lists come back sorted without regard to case: app.config comes before
            // Thumbs.db.
            Assert.Equal(new[] { "bin", "obj" }, ignore.IgnoreFolders);
            Assert.Equal(new[] { "app.config", "Thumbs.db" }, ignore.IgnoreFiles);
            Assert.Equal(new[] { ".log", ".pdb" }, ignore.IgnoreExtension);

            // Folders: by name (any case) or as a \segment\ of the path.
            Assert.True(ignore.isIgnoreFolder("/src/BIN"));
            Assert.True(ignore.isIgnoreFolder(@"C:\src\obj\Debug"));
            // A folder name must match a whole path segment, so binary and objects are not
            // ignored.
            Assert.False(ignore.isIgnoreFolder("/src/binary"));
            Assert.False(ignore.isIgnoreFolder(@"C:\src\objects\x"));
            Assert.False(ignore.isIgnoreFolder(" "));
            // Files: by name or by the end of the path.
            Assert.True(ignore.isIgnoreFile("/src/thumbs.db"));
            // web.app.config ends with app.config and is ignored; app.configx does not end with
            // it.
            Assert.True(ignore.isIgnoreFile("/src/web.app.config"));
            Assert.False(ignore.isIgnoreFile("/src/app.configx"));
            // A file counts as ignored when any folder in its path is on the ignore list.
            Assert.True(ignore.isIgnoreFileInIgnoreFolder(@"C:\src\bin\app.exe"));
            Assert.False(ignore.isIgnoreFileInIgnoreFolder(@"C:\src\lib\app.exe"));
            // Extensions are compared after trimming and without regard to case. An empty
            // extension is never ignored.
            Assert.True(ignore.isIgnoreExtension(" .PDB "));
            Assert.False(ignore.isIgnoreExtension(".cs"));
            Assert.False(ignore.isIgnoreExtension(""));
        }
    }
}
