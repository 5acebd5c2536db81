/*
 * Checks the installer's file-side helpers, each test in a fresh temporary folder that the
 * constructor creates and Dispose deletes with all its contents. Settings writes a one-element
 * settings XML into that folder and loads it through ParserXml, so the script tests can build a
 * ClassScripts for a chosen shablonScr pattern. The tests cover script listing and the
 * latest-script lookup in ClassScripts, connection-string round trips through an app.config with
 * useConfig, parsing of a product-version string into keyed properties, and the result-log check
 * in LogFile together with the dialogs it raises.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using InstallMSSQLandDB;
using Xunit;

namespace Tests
{
    public class InstallerFileTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets a folder with a unique name
        /// and never sees another test's files.
        /// </summary>
        readonly string dir = Path.Combine(Path.GetTempPath(), "inst_" + Guid.NewGuid().ToString("N"));

        public InstallerFileTests()
        {
            Directory.CreateDirectory(dir);
        }

        public void Dispose()
        {
            // The delete is recursive, so the Config subfolder and every file a test wrote go with
            // the folder.
            Directory.Delete(dir, true);
        }

        ParserXml Settings(string shablonScr)
        {
            string file = Path.Combine(dir, "settings.xml");
            // Only shablonScr varies between calls. The database name, user, password and script
            // folder are fixed, so every ClassScripts built from this parser looks for BP_UPDATE.
            File.WriteAllText(file, "<DataBases><UPDATE NameDB=\"BP_UPDATE\" Users=\"BP_UPDATER\" psw=\"p\" shablonScr=\"" + shablonScr + "\" PathScr=\"SCRIPT\\UPDATE\"/></DataBases>");
            ParserXml parser = new ParserXml();
            string sMess = "";
            Assert.True(parser.LoadXml(file, ref sMess), sMess);
            // Asserting here makes a missing UPDATE element fail during set-up instead of
            // surfacing later as a wrong list.
            Assert.True(parser.GetAtrDB("UPDATE"));
            return parser;
        }

        [Fact]
        public void GetListScrits_OrdersNumberedScriptsOfThePattern()
        {
            // Of these five files, only 0002 and 0010 should be picked. The key match ignores case
            // (update), OTHER is another key, 00x4 has no numeric prefix, and readme.txt is not a
            // script.
            foreach (string name in new[] { "0010-PROC-UPDATE.sql", "0002-TABLE-update.sql", "0003-TABLE-OTHER.sql", "00x4-TABLE-UPDATE.sql", "readme.txt" })
                File.WriteAllText(Path.Combine(dir, name), "select 1");

            string sList = "FOIS^a.sql";
            new ClassScripts("BP_UPDATE", dir, Settings("UPDATE")).GetListScrits(ref sList);

            // The new group is appended after a semicolon: the database name, a caret, then the
            // full paths joined by commas. The paths are ordered by number, so 0002 comes before
            // 0010.
            Assert.Equal("FOIS^a.sql;BP_UPDATE^" + Path.Combine(dir, "0002-TABLE-update.sql") + "," + Path.Combine(dir, "0010-PROC-UPDATE.sql"), sList);

            // Nothing of the pattern: the list stays as it was, without a dangling separator.
            string sOther = "FOIS^a.sql";
            new ClassScripts("BP_UPDATE", dir, Settings("NONE")).GetListScrits(ref sOther);
            Assert.Equal("FOIS^a.sql", sOther);
        }

        [Fact]
        public void GetDataLastFileScrip_GivesTheHighestNumberAndItsDate()
        {
            File.WriteAllText(Path.Combine(dir, "0009-TABLE-UPDATE.sql"), "");
            File.WriteAllText(Path.Combine(dir, "0011-PROC-UPDATE.sql"), "");
            // Only the higher-numbered file gets a known write time, so the returned date proves
            // it comes from the file chosen as the last one.
            DateTime date = new DateTime(2015, 1, 10, 12, 0, 0);
            File.SetLastWriteTime(Path.Combine(dir, "0011-PROC-UPDATE.sql"), date);

            ClassScripts scripts = new ClassScripts("BP_UPDATE", dir, Settings("UPDATE"));
            string sVer;
            DateTime dtDB;
            scripts.GetDataLastFileScrip(out sVer, out dtDB);
            // The number comes back as the four-character prefix text, not as a parsed integer.
            Assert.Equal("0011", sVer);
            Assert.Equal(date, dtDB);

            // A .sql file without a number prefix is not a numbered script and is skipped.
            File.WriteAllText(Path.Combine(dir, "notes.sql"), "");
            scripts.GetDataLastFileScrip(out sVer, out dtDB);
            Assert.Equal("0011", sVer);
        }

        [Fact]
        public void AppConfig_ConnectionStringsSetGetListRemove()
        {
            // CreateAppConfig is given the Config subfolder with a trailing backslash. useConfig
            // below finds the same file from App_Folder alone.
            string configDir = Path.Combine(dir, "Config") + "\\";
            Directory.CreateDirectory(configDir);
            Assert.True(new SqlCmdAndCommonFunck().CreateAppConfig(configDir));

            useConfig cfg = new useConfig { App_Folder = dir };
            Assert.True(cfg.Set_Config_ConnectionString("UPDATE", "Data Source=127.0.0.1,1;Initial Catalog=BP_UPDATE"));
            Assert.True(cfg.Set_Config_ConnectionString("BP", "Data Source=127.0.0.1,1;Initial Catalog=BP_X"));
            // Setting BP a second time replaces its value rather than adding a second key, as the
            // key list and the BP_MAIN check below show.
            Assert.True(cfg.Set_Config_ConnectionString("BP", "Data Source=127.0.0.1,1;Initial Catalog=BP_MAIN"));

            string sList = "";
            Assert.True(cfg.Get_Config_AllKey(ref sList));
            // The key list may also carry a LocalSqlServer entry, so it is filtered out. The rest
            // is sorted because its order is not part of the contract.
            Assert.Equal(new[] { "BP", "UPDATE" }, sList.Split(';').Where(n => n != "LocalSqlServer").OrderBy(n => n));

            string conn;
            Assert.True(cfg.Get_Config_ConnectionString("BP", out conn));
            Assert.Contains("BP_MAIN", conn);

            Assert.True(cfg.Remove_Config_ConnectionString("BP"));
            Assert.False(cfg.Get_Config_ConnectionString("BP", out conn));
            // Removing a key that is already gone returns false instead of throwing.
            Assert.False(cfg.Remove_Config_ConnectionString("BP"));

            System.Collections.Generic.Dictionary<string, System.Data.SqlClient.SqlConnectionStringBuilder> builders;
            Assert.True(cfg.Get_Config_SqlConnectionStringBuilders_Dictionary(out builders));
            Assert.Equal("BP_UPDATE", builders["UPDATE"].InitialCatalog);

            // Without a config file there is nothing to read.
            Assert.False(new useConfig { App_Folder = Path.Combine(dir, "none") }.Get_Config_ConnectionString("UPDATE", out conn));
        }

        [Fact]
        public void AppProductVersionProperties_ParsesKeysAndSkipsBadPairs()
        {
            // Only bracketed pairs with exactly one arrow and a non-empty value are kept, so the
            // version in brackets, the empty status and the two-arrow pair are dropped. Keys are
            // upper-cased with their spaces removed.
            var props = new AppProductVersionProperties(" Version [1.1.8777] - [№Версии -> 1.4.0] - [Дата Версии -> 10-01-2015] - [Статус -> ] - [a -> b -> c] ").Properties;
            Assert.Equal("1.4.0", props["№ВЕРСИИ"]);
            Assert.Equal("10-01-2015", props["ДАТАВЕРСИИ"]);
            Assert.Equal(2, props.Count);
            // A blank input gives null, not an empty dictionary.
            Assert.Null(new AppProductVersionProperties("   ").Properties);
        }

        [Fact]
        public void AnaluzeResult_ReportsErrorAndShowsDetails()
        {
            string sNameLog = Path.Combine(dir, "result.txt");
            string sNameLogger = Path.Combine(dir, "install.log");
            // The line with asterisks makes this log count as failed. The clean log written later
            // has no such line.
            File.WriteAllText(sNameLog, "ok\r\n*** ошибка\r\n");
            File.WriteAllText(sNameLogger, "журнал установки");
            string sMess = "";
            using (Dialogs dialogs = new Dialogs("Подробности", "Закрыть"))
            {
                Assert.False(new LogFile().AnaluzeResult(ref sMess, sNameLog, sNameLogger));
                Assert.Equal("Процесс установки БД завершен с ошибкой!", sMess);
                // The Cancel button reads "Подробности" and opens the log in MessBox.
                Assert.Equal(2, dialogs.Seen.Count);
                Assert.EndsWith("| OK,Подробности", dialogs.Seen[0]);
                Assert.Equal("Журнал создания БД | журнал установки | Закрыть", dialogs.Seen[1]);
            }

            // A clean log is a success.
            File.WriteAllText(sNameLog, "ok\r\n");
            // With the clean log, the single answer OK is enough, and AnaluzeResult returns true.
            using (Dialogs dialogs = new Dialogs("OK"))
            {
                Assert.True(new LogFile().AnaluzeResult(ref sMess, sNameLog, sNameLogger));
                Assert.Equal("Процесс установки БД завершен!", sMess);
            }
        }
    }
}
