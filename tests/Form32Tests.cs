/*
 * Drives the installer's main window, Form32, through its controls against a shared
 * SqlServerFixture. Open shows the form and pumps its messages, and Connect fills in the server,
 * login and password and clicks Connect. A Dialogs object answers each modal box and records it,
 * so the tests assert on the Seen texts in the order the boxes appeared. The install test builds a
 * settings file, a script folder and a package beside the executable and removes them in finally.
 * The other two tests check the error reports and the rename and list actions of the maintenance
 * tab.
 */
using System;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using InstallMSSQLandDB;
using Xunit;

namespace Tests
{
    /// <summary>The installer's main window driven through its controls, against a stand-in of its own.</summary>
    public class Form32Tests : IClassFixture<SqlServerFixture>
    {
        /// <summary>
        /// xUnit shares one fixture among all tests of this class, so databases and logins made by
        /// one test remain for the others; each test therefore uses names of its own.
        /// </summary>
        readonly SqlServerFixture fx;

        public Form32Tests(SqlServerFixture fx)
        {
            this.fx = fx;
        }

        /// <summary>
        /// Show does not run a message loop, so DoEvents lets the form handle its load and paint
        /// messages before a test clicks anything.
        /// </summary>
        Form32 Open()
        {
            Form32 form = new Form32();
            form.Show();
            Application.DoEvents();
            return form;
        }

        void Connect(Form32 form, string password, string login = "sa")
        {
            // The tab-separated server, version and location text has the same shape that the
            // GetListServer test expects from the server list.
            form.cmbServer.Text = fx.Server + "\t(16.0)\tlocal";
            form.txtLogin.Text = login;
            form.txtPassword.Text = password;
            // PerformClick runs the handler on this thread, and any message box it opens is
            // answered by the Dialogs timer, which ticks inside that box's modal loop.
            form.btnConnect.PerformClick();
        }

        [Fact]
        public void Install_DatabasesScriptsConfigAndPackage()
        {
            // A new temp folder per run holds the settings file and the App folder. The script
            // folder goes under Application.StartupPath because the settings give PathScr as
            // SCRIPT\FORMTEST, a path relative to the executable's folder.
            string dir = Path.Combine(Path.GetTempPath(), "form32_" + Guid.NewGuid().ToString("N"));
            string scripts = Path.Combine(Application.StartupPath, "SCRIPT", "FORMTEST");
            string soft = Path.Combine(Application.StartupPath, "Soft");
            Directory.CreateDirectory(dir);
            Directory.CreateDirectory(scripts);
            Directory.CreateDirectory(soft);
            try
            {
                // Settings: a main database with a script of its own, and the update database with the shipped schema.
                File.WriteAllText(Path.Combine(scripts, "0001-TABLE-FOIS.sql"), "CREATE TABLE Main_T (id int)\r\nGO\r\nINSERT INTO Main_T (id) VALUES (1)\r\n");
                // BP is a main database with its own script folder. UPDATE is the update database,
                // whose PathScr points at the shipped SCRIPT\UPDATE schema.
                string settings = Path.Combine(dir, "settings.xml");
                File.WriteAllText(settings, "<DataBases UsersList=\"\"><BP NameDB=\"FOIS_F_MAIN\" Users=\"f_admin\" psw=\"F_Admin_2026\" shablonScr=\"FOIS\" PathScr=\"SCRIPT\\FORMTEST\"/>" +
                    "<UPDATE NameDB=\"BP_UPDATE\" Users=\"f_updater\" psw=\"F_Upd_2026\" shablonScr=\"FOIS_UPDATE\" PathScr=\"SCRIPT\\UPDATE\"/></DataBases>");
                // The package in Soft: a script for the main databases and a program file.
                const string name = "Update-1.4.0-2.1.bpu";
                // The password is computed from the file name alone, so the package has to keep
                // this name. The entries Database/0002-TABLE-FOIS.sql and Software/bin/app.exe
                // match the script named in DbXml and the file listed in SoftXml.
                PackageFile.Save(Path.Combine(soft, name), PackageFile.PasswordFor(name),
                    LibraryDbTests.UpdateInfo(LibraryDbTests.DbXml(true, "0002-TABLE-FOIS.sql") + LibraryDbTests.SoftXml(false, false, new[] { "bin" }, new[] { "bin/app.exe" })),
                    new[] { new System.Collections.Generic.KeyValuePair<string, byte[]>("Database/0002-TABLE-FOIS.sql", Encoding.ASCII.GetBytes("INSERT INTO Main_T (id) VALUES (2)")),
                            new System.Collections.Generic.KeyValuePair<string, byte[]>("Software/bin/app.exe", new byte[] { 1, 2, 3 }) });

                using (Form32 form = Open())
                using (Dialogs dialogs = new Dialogs("Подробности", "Закрыть"))
                {
                    Connect(form, SqlServerFixture.SaPassword);
                    form.txtSettings.Text = settings;
                    form.txtAppFolder.Text = Path.Combine(dir, "App");
                    form.btnInstall.PerformClick();
                    // The click can return before the boxes appear, so the test pumps messages
                    // until two boxes are recorded or 60 seconds pass; without DoEvents the
                    // Dialogs timer would never tick on this thread.
                    DateTime end = DateTime.Now.AddSeconds(60);
                    while (dialogs.Seen.Count < 2 && DateTime.Now < end)
                    {
                        Application.DoEvents();
                        Thread.Sleep(20);
                    }
                    // The result, and its details button showing the install log.
                    Assert.Contains("| Процесс установки БД завершен! |", dialogs.Seen[0]);
                    Assert.StartsWith("Журнал создания БД | ", dialogs.Seen[1]);
                    Assert.Contains("История установки записана.", dialogs.Seen[1]);
                    Assert.Contains("История установки записана.", form.txtLog.Text);
                }

                // The database's own script and the package's script both ran and are registered.
                Assert.Equal(2, Convert.ToInt32(fx.Scalar("SELECT COUNT(*) FROM Main_T", "FOIS_F_MAIN")));
                // The main database expects two history rows: one for its own 0001 script and one
                // for the package's 0002 script.
                Assert.Equal(2, Convert.ToInt32(fx.Scalar("SELECT COUNT(*) FROM DB_UpdateHistory", "FOIS_F_MAIN")));
                Assert.Equal(3, Convert.ToInt32(fx.Scalar("SELECT COUNT(*) FROM DB_UpdateHistory", "BP_UPDATE")));
                Assert.Equal("0002-TABLE-FOIS.sql", Convert.ToString(fx.Scalar("SELECT FileName FROM ScriptFiles WHERE IS_DELETED = 0", "BP_UPDATE")));
                Assert.Equal(1, Convert.ToInt32(fx.Scalar("SELECT COUNT(*) FROM SoftwareCurrentFiles WHERE IS_DELETED = 0", "BP_UPDATE")));
                // The single history row pairs the package script's number with the 1.4.0 from the
                // package file name.
                Assert.Equal("0002 1.4.0", Convert.ToString(fx.Scalar("SELECT DatabaseVersion + ' ' + SoftwareVersion FROM UpdateHistory", "BP_UPDATE")));

                // The config is read from the App folder given to the form. The UPDATE connection
                // must name BP_UPDATE, and a BP connection must exist.
                useConfig cfg = new useConfig { App_Folder = Path.Combine(dir, "App") };
                string conn;
                Assert.True(cfg.Get_Config_ConnectionString("UPDATE", out conn));
                Assert.Equal("BP_UPDATE", new SqlConnectionStringBuilder(conn).InitialCatalog);
                Assert.True(cfg.Get_Config_ConnectionString("BP", out conn));
            }
            finally
            {
                // This runs even when an assertion fails, because the package and the script
                // folder sit beside the executable rather than in the temp folder. The Soft folder
                // itself is kept.
                File.Delete(Path.Combine(soft, "Update-1.4.0-2.1.bpu"));
                Directory.Delete(scripts, true);
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void Mistakes_WrongPasswordNoSysadminAndMissingGrbsAreReported()
        {
            // A login without the sysadmin role, created directly on the server.
            fx.Scalar("CREATE LOGIN [form_plain] WITH PASSWORD = N'Form_Plain_2026'");
            using (Form32 form = Open())
            using (Dialogs dialogs = new Dialogs())
            {
                Connect(form, "wrong");
                // Single also checks that the failed connect opened exactly one box.
                Assert.Contains("Login failed for user 'sa'", dialogs.Seen.Single());
                Assert.False(form.btnInstall.Enabled);
                // Without a connection the maintenance actions refuse to run.
                form.tabs.SelectedIndex = 1;
                form.btnListDB.PerformClick();
                Assert.Contains("Нет подключения к серверу.", dialogs.Seen[1]);
                // A login without sysadmin connects, but its connection is not kept.
                Connect(form, "Form_Plain_2026", "form_plain");
                // The third box comes from connecting with a login that has no sysadmin role, and
                // the install button stays disabled.
                Assert.Contains("Установка баз данных невозможна.", dialogs.Seen[2]);
                Assert.False(form.btnInstall.Enabled);
                form.btnListDB.PerformClick();
                Assert.Contains("Нет подключения к серверу.", dialogs.Seen[3]);

                // GRBS.txt is looked up in the executable's folder. Deleting it first makes the
                // missing-file report certain.
                string grbs = Path.Combine(Application.StartupPath, "GRBS.txt");
                File.Delete(grbs);
                form.btnGRBS.PerformClick();
                Assert.Contains("Отсутствует справочник ГРБС (файл GRBS.txt)", dialogs.Seen[4]);
                // One line with six pipe-separated fields and one malformed line. Only the first
                // should give a combo item, built from its first and third fields. The final count
                // of five shows that the bad line opened no box.
                File.WriteAllLines(grbs, new[] { "001|x|Министерство финансов|a|b|c", "bad line" });
                form.btnGRBS.PerformClick();
                // Removed at once, so the file does not outlive this test.
                File.Delete(grbs);
                Assert.Equal(new object[] { "001 Министерство финансов" }, form.cmbGRBS.Items.Cast<object>().ToArray());
                Assert.Equal(5, dialogs.Seen.Count);
            }
        }

        [Fact]
        public void Maintenance_RenameAndListDatabases()
        {
            // Created directly on the server, so it already exists when the form connects.
            fx.Scalar("CREATE DATABASE [FOIS_FORM_OLD]");
            using (Form32 form = Open())
            using (Dialogs dialogs = new Dialogs())
            {
                Connect(form, SqlServerFixture.SaPassword);
                // sa has the sysadmin role, so Connect is expected to enable installation.
                Assert.True(form.btnInstall.Enabled);

                form.tabs.SelectedIndex = 1;
                form.txtDbName.Text = "FOIS_FORM_OLD";
                form.txtNewName.Text = "FOIS_FORM_NEW";
                form.btnRename.PerformClick();
                Assert.Contains("База данных FOIS_FORM_OLD переименована в БД FOIS_FORM_NEW!", dialogs.Seen.Single());

                form.btnListDB.PerformClick();
                // lstResult holds plain strings, so a Cast<string> is enough to look for the new
                // name and the absence of the old one.
                Assert.Contains("FOIS_FORM_NEW", form.lstResult.Items.Cast<string>());
                Assert.DoesNotContain("FOIS_FORM_OLD", form.lstResult.Items.Cast<string>());
            }
        }
    }
}
