using System;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using InstallMSSQLandDB;
using Xunit;

namespace Tests
{
    /// <summary>The installer's main window driven through its controls, against a stand-in of its own.</summary>
    public class Form32Tests : IClassFixture<SqlServerFixture>
    {
        readonly SqlServerFixture fx;

        public Form32Tests(SqlServerFixture fx)
        {
            this.fx = fx;
        }

        Form32 Open()
        {
            Form32 form = new Form32();
            form.Show();
            Application.DoEvents();
            return form;
        }

        void Connect(Form32 form, string password)
        {
            form.cmbServer.Text = fx.Server + "\t(16.0)\tlocal";
            form.txtLogin.Text = "sa";
            form.txtPassword.Text = password;
            form.btnConnect.PerformClick();
        }

        [Fact]
        public void Mistakes_WrongPasswordAndMissingGrbsAreReported()
        {
            using (Form32 form = Open())
            using (Dialogs dialogs = new Dialogs())
            {
                Connect(form, "wrong");
                Assert.Contains("Login failed for user 'sa'", dialogs.Seen.Single());
                Assert.False(form.btnInstall.Enabled);
                // Without a connection the maintenance actions refuse to run.
                form.tabs.SelectedIndex = 1;
                form.btnListDB.PerformClick();
                Assert.Contains("Нет подключения к серверу.", dialogs.Seen[1]);

                string grbs = Path.Combine(Application.StartupPath, "GRBS.txt");
                File.Delete(grbs);
                form.btnGRBS.PerformClick();
                Assert.Contains("Отсутствует справочник ГРБС (файл GRBS.txt)", dialogs.Seen[2]);
                File.WriteAllLines(grbs, new[] { "001|x|Министерство финансов|a|b|c", "bad line" });
                form.btnGRBS.PerformClick();
                File.Delete(grbs);
                Assert.Equal(new object[] { "001 Министерство финансов" }, form.cmbGRBS.Items.Cast<object>().ToArray());
                Assert.Equal(3, dialogs.Seen.Count);
            }
        }

        [Fact]
        public void Maintenance_RenameAndListDatabases()
        {
            fx.Scalar("CREATE DATABASE [FOIS_FORM_OLD]");
            using (Form32 form = Open())
            using (Dialogs dialogs = new Dialogs())
            {
                Connect(form, SqlServerFixture.SaPassword);
                Assert.True(form.btnInstall.Enabled);

                form.tabs.SelectedIndex = 1;
                form.txtDbName.Text = "FOIS_FORM_OLD";
                form.txtNewName.Text = "FOIS_FORM_NEW";
                form.btnRename.PerformClick();
                Assert.Contains("База данных FOIS_FORM_OLD переименована в БД FOIS_FORM_NEW!", dialogs.Seen.Single());

                form.btnListDB.PerformClick();
                Assert.Equal(new object[] { "FOIS_FORM_NEW" }, form.lstResult.Items.Cast<object>().ToArray());
            }
        }
    }
}
