/*
 * Connects to a SQL Server instance and keeps the connection only when the login passes the
 * sysadmin role check; every server action here goes through that shared sqlConn. Installation
 * reads the XML settings file and creates or reuses each listed database on the UI thread. It then
 * collects the numbered scripts still to run and hands them to a ClassWork run on a background
 * thread, whose progress events are marshalled back with BeginInvoke. When the worker's last
 * status equals the success text, the form writes the program config with a connection string per
 * database and, if an UPDATE database was set up, installs the update package through the
 * UpdatePackage library. The maintenance and users tabs call SqlCmdAndCommonFunck and
 * CreateUserSQL directly with the same connection.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using log4net;
using UpdatePackage;

namespace InstallMSSQLandDB
{
    /// <summary>
    /// Главное окно установщика: сервер и вход, установка баз данных из файла настроек со скриптами,
    /// конфиг программы и пакет обновлений, обслуживание баз данных и пользователей.
    /// </summary>
    class Form32 : Form
    {
        /// <summary>
        /// Shares the log4net configuration set up at startup; WriteLog sends every journal line
        /// here as well as to LogFile and the window.
        /// </summary>
        private static readonly ILog logger = LogManager.GetLogger(typeof(Form32));

        SqlCmdAndCommonFunck oSqlComm = new SqlCmdAndCommonFunck();
        CreateUserSQL crtUsr = new CreateUserSQL();
        LogFile logFile = new LogFile();
        /// <summary>
        /// Null until btnConnect_Click succeeds, and reset to null at the start of every connect
        /// attempt; Connected() refuses server actions while it is null.
        /// </summary>
        SqlConnection sqlConn;
        /// <summary>
        /// Connection string returned by CheckMSSqlServer. WriteAppConfig uses it as the template
        /// for each database's string, and InstallPackage takes the login from it.
        /// </summary>
        string connectionString = "";
        /// <summary>
        /// Replaced on every LoadSettings call, even a failed one. Install, the user tabs and
        /// InstallPackage all read the last loaded settings through it.
        /// </summary>
        ParserXml parser;
        /// <summary>
        /// The current or last script run; btnCancel_Click can only reach the worker through this
        /// reference.
        /// </summary>
        ClassWork work;
        /// <summary>
        /// Holds only the databases CreateDb did not fail on. Its keys become config names in
        /// WriteAppConfig, and the "UPDATE" key decides whether the package is installed.
        /// </summary>
        Dictionary<string, string> dictCreatedDB;   // ключ базы из настроек, имя базы
        /// <summary>
        /// Last status text from Work_Progress. It keeps a repeated text from stepping the bar
        /// twice, and AfterScripts compares it with the success message.
        /// </summary>
        string sLastProgress = "";

        // Журнал LogFile (строки ошибок помечены "*") и журнал log4net для подробностей
        readonly string sNameLog = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\LogFile.txt";
        readonly string sNameLogger = Application.StartupPath + "\\InstallDB.log";

        #region Элементы окна
        internal ComboBox cmbServer = new ComboBox();
        internal Button btnListServer = new Button();
        internal RadioButton rbSqlLogin = new RadioButton();
        internal RadioButton rbWindows = new RadioButton();
        internal TextBox txtLogin = new TextBox();
        internal TextBox txtPassword = new TextBox();
        internal Button btnConnect = new Button();

        internal TabControl tabs = new TabControl();
        internal TextBox txtSettings = new TextBox();
        internal TextBox txtAppFolder = new TextBox();
        internal CheckBox chkRecreate = new CheckBox();
        internal CheckBox chkBackup = new CheckBox();
        internal TextBox txtBackupFolder = new TextBox();
        internal Button btnInstall = new Button();
        internal Button btnCancel = new Button();
        internal ProgressBar progressBar = new ProgressBar();
        internal Label lblStatus = new Label();
        internal TextBox txtLog = new TextBox();

        internal TextBox txtDeleteList = new TextBox();
        internal CheckBox chkAskEach = new CheckBox();
        internal CheckBox chkDeleteLogins = new CheckBox();
        internal Button btnDelete = new Button();
        internal TextBox txtDbName = new TextBox();
        internal TextBox txtNewName = new TextBox();
        internal Button btnRename = new Button();
        internal Button btnCreateHistory = new Button();
        internal Button btnListDB = new Button();
        internal Button btnFindDB = new Button();
        internal ListBox lstResult = new ListBox();
        internal ComboBox cmbGRBS = new ComboBox();
        internal Button btnGRBS = new Button();

        internal TextBox txtUsersDb = new TextBox();
        internal TextBox txtUsers = new TextBox();
        internal Button btnListLogins = new Button();
        internal Button btnListUsersDB = new Button();
        internal Button btnAssign = new Button();
        internal Button btnAddRole = new Button();
        internal Button btnCreateUsers = new Button();
        internal Button btnUsersFromList = new Button();
        internal Button btnLinkUsers = new Button();
        #endregion

        /// <summary>
        /// Builds the whole layout in code: a server group docked at the top and three tab pages
        /// filling the rest, with each button wired to its handler at the end.
        /// </summary>
        public Form32()
        {
            Text = "Установка баз данных" + VersionText();
            ClientSize = new Size(760, 560);
            StartPosition = FormStartPosition.CenterScreen;

            GroupBox grpServer = new GroupBox { Text = "Сервер", Dock = DockStyle.Top, Height = 110 };
            Place(grpServer, new Label { Text = "Сервер:" }, 10, 22, 80);
            Place(grpServer, cmbServer, 95, 20, 330);
            Place(grpServer, btnListServer, 435, 19, 150, "Список серверов");
            Place(grpServer, rbSqlLogin, 10, 50, 160, "Вход SQL Server");
            Place(grpServer, rbWindows, 175, 50, 200, "Проверка Windows");
            Place(grpServer, new Label { Text = "Логин:" }, 10, 80, 80);
            Place(grpServer, txtLogin, 95, 78, 150);
            Place(grpServer, new Label { Text = "Пароль:" }, 255, 80, 70);
            Place(grpServer, txtPassword, 330, 78, 150);
            Place(grpServer, btnConnect, 490, 76, 150, "Подключиться");
            // Defaults to SQL Server authentication with the sa login; the password box masks
            // input.
            rbSqlLogin.Checked = true;
            txtLogin.Text = "sa";
            txtPassword.PasswordChar = '*';

            tabs.Dock = DockStyle.Fill;
            TabPage tabInstall = new TabPage("Установка");
            TabPage tabService = new TabPage("Обслуживание");
            TabPage tabUsers = new TabPage("Пользователи");
            tabs.TabPages.AddRange(new[] { tabInstall, tabService, tabUsers });

            Place(tabInstall, new Label { Text = "Файл настроек:" }, 10, 12, 150);
            Place(tabInstall, txtSettings, 165, 10, 560);
            Place(tabInstall, new Label { Text = "Папка программы:" }, 10, 42, 150);
            Place(tabInstall, txtAppFolder, 165, 40, 560);
            Place(tabInstall, chkRecreate, 10, 70, 330, "Пересоздавать существующие БД");
            Place(tabInstall, chkBackup, 10, 98, 330, "Резервная копия перед обновлением в");
            Place(tabInstall, txtBackupFolder, 345, 96, 380);
            Place(tabInstall, btnInstall, 10, 128, 150, "Установить");
            Place(tabInstall, btnCancel, 170, 128, 150, "Отмена");
            Place(tabInstall, progressBar, 330, 130, 395);
            Place(tabInstall, lblStatus, 10, 160, 715);
            Place(tabInstall, txtLog, 10, 185, 715);
            // Settings file and program folder default to paths next to the executable.
            txtSettings.Text = Application.StartupPath + "\\SettingsDB.xml";
            txtAppFolder.Text = Application.StartupPath + "\\App";
            txtLog.Multiline = true;
            txtLog.ReadOnly = true;
            txtLog.ScrollBars = ScrollBars.Both;
            txtLog.Height = 180;
            // Cancel stays disabled until btnInstall_Click starts a run, and AfterScripts disables
            // it again.
            btnCancel.Enabled = false;

            Place(tabService, new Label { Text = "Список БД для удаления:" }, 10, 12, 200);
            Place(tabService, txtDeleteList, 215, 10, 510);
            Place(tabService, chkAskEach, 10, 40, 200, "Спрашивать каждую");
            Place(tabService, chkDeleteLogins, 215, 40, 250, "Удалить входы программы");
            Place(tabService, btnDelete, 475, 38, 250, "Удалить БД из списка");
            Place(tabService, new Label { Text = "База данных:" }, 10, 77, 200);
            Place(tabService, txtDbName, 215, 75, 200);
            Place(tabService, new Label { Text = "Новое имя:" }, 425, 77, 100);
            Place(tabService, txtNewName, 525, 75, 200);
            Place(tabService, btnRename, 10, 105, 170, "Переименовать");
            Place(tabService, btnCreateHistory, 190, 105, 210, "Создать таблицу истории");
            Place(tabService, btnListDB, 410, 105, 150, "Список БД");
            Place(tabService, btnFindDB, 570, 105, 155, "Найти по началу");
            Place(tabService, lstResult, 10, 140, 715);
            Place(tabService, new Label { Text = "ГРБС:" }, 10, 262, 60);
            Place(tabService, cmbGRBS, 75, 260, 480);
            Place(tabService, btnGRBS, 565, 258, 160, "Загрузить ГРБС");
            lstResult.Height = 110;
            cmbGRBS.DropDownStyle = ComboBoxStyle.DropDownList;

            Place(tabUsers, new Label { Text = "База данных:" }, 10, 12, 150);
            Place(tabUsers, txtUsersDb, 165, 10, 250);
            Place(tabUsers, new Label { Text = "Пользователи:" }, 10, 42, 150);
            Place(tabUsers, txtUsers, 165, 40, 560);
            Place(tabUsers, btnListLogins, 10, 75, 230, "Список входов");
            Place(tabUsers, btnListUsersDB, 250, 75, 230, "Пользователи БД");
            Place(tabUsers, btnAssign, 490, 75, 235, "Назначить db_owner");
            Place(tabUsers, btnAddRole, 10, 110, 230, "Добавить роль");
            Place(tabUsers, btnCreateUsers, 250, 110, 230, "Создать стандартные входы");
            Place(tabUsers, btnUsersFromList, 490, 110, 235, "Создать входы по списку");
            Place(tabUsers, btnLinkUsers, 10, 145, 470, "Привязать пользователей из настроек");

            // The Fill-docked tabs are added before the Top-docked group because WinForms lays out
            // docked controls from the last added back to the first. In the other order the tab
            // pages would spread under the server group.
            Controls.Add(tabs);
            Controls.Add(grpServer);

            btnListServer.Click += btnListServer_Click;
            btnConnect.Click += btnConnect_Click;
            btnInstall.Click += btnInstall_Click;
            btnCancel.Click += btnCancel_Click;
            btnDelete.Click += btnDelete_Click;
            btnRename.Click += btnRename_Click;
            btnCreateHistory.Click += btnCreateHistory_Click;
            btnListDB.Click += btnListDB_Click;
            btnFindDB.Click += btnFindDB_Click;
            btnGRBS.Click += btnGRBS_Click;
            btnListLogins.Click += btnListLogins_Click;
            btnListUsersDB.Click += btnListUsersDB_Click;
            btnAssign.Click += btnAssign_Click;
            btnAddRole.Click += btnAddRole_Click;
            btnCreateUsers.Click += btnCreateUsers_Click;
            btnUsersFromList.Click += btnUsersFromList_Click;
            btnLinkUsers.Click += btnLinkUsers_Click;
        }

        /// <summary>
        /// Sets position and width only, so multiline controls set their Height separately
        /// afterwards. A null text leaves the control's own Text, as for the labels built with an
        /// initializer.
        /// </summary>
        static void Place(Control parent, Control control, int x, int y, int width, string text = null)
        {
            control.Location = new Point(x, y);
            control.Width = width;
            if (text != null)
                control.Text = text;
            parent.Controls.Add(control);
        }

        /// <summary>
        /// Версия программы из свойств в тексте версии продукта сборки.
        /// </summary>
        static string VersionText()
        {
            // The product version string is parsed into named properties. Without properties or
            // without the version key, the title carries no version suffix.
            AppProductVersionProperties version = new AppProductVersionProperties(Application.ProductVersion);
            if (version.Properties == null || !version.Properties.ContainsKey("№ВЕРСИИ"))
                return "";
            return String.Format(" - версия {0} от {1}", version.Properties["№ВЕРСИИ"], version.Properties["ДАТАВЕРСИИ"]);
        }

        /// <summary>
        /// Null or empty text is dropped, so callers can pass a message that may be empty. This
        /// touches txtLog and must run on the UI thread, which is why worker callbacks reach it
        /// through BeginInvoke.
        /// </summary>
        void WriteLog(string sText)
        {
            if (String.IsNullOrEmpty(sText))
                return;
            logger.Info(sText);
            logFile.WriteLog(sText);
            txtLog.AppendText(sText + "\r\n");
        }

        // Сообщение библиотеки пакета обновлений; ошибка помечается "***" для AnaluzeResult
        void OnPackageEvent(string operationName, string operationMessage, bool? isSuccess, TimeSpan? timeElapsed)
        {
            // Only an explicit false marks the line; null or true leave it plain. For example,
            // ("Extract", "", false, …) logs "*** Extract".
            WriteLog((isSuccess == false ? "*** " : "") + operationName + (String.IsNullOrEmpty(operationMessage) ? "" : ": " + operationMessage));
        }

        bool Connected()
        {
            if (sqlConn == null)
                MessageBox.Show("Нет подключения к серверу.", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return sqlConn != null;
        }

        // Итог действия в журнал и в окно сообщения
        void ShowResult(bool bRes, string sMess)
        {
            // An empty message is replaced by a generic text chosen by the result; failures are
            // also marked "*** " in the journal.
            if (String.IsNullOrEmpty(sMess))
                sMess = bRes ? "Выполнено." : "Ошибка выполнения.";
            WriteLog((bRes ? "" : "*** ") + sMess);
            MessageBox.Show(sMess, bRes ? "Сообщение" : "Ошибка");
        }

        bool LoadSettings(ref string sMess)
        {
            // A new parser per call means a failed load leaves an empty ListNode, not the nodes of
            // an earlier file.
            parser = new ParserXml();
            return parser.LoadXml(txtSettings.Text, ref sMess);
        }

        void btnListServer_Click(object sender, EventArgs e)
        {
            List<string> list = new List<string>();
            // A failure is reported, but the combo is still cleared and refilled from whatever the
            // list holds, and the first entry is selected when there is one.
            try
            {
                oSqlComm.GetListServer(ref list, false);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Ошибка получения списка серверов. " + ex.Message, "Ошибка");
            }
            cmbServer.Items.Clear();
            foreach (string s in list)
                cmbServer.Items.Add(s);
            if (cmbServer.Items.Count > 0)
                cmbServer.SelectedIndex = 0;
        }

        void btnConnect_Click(object sender, EventArgs e)
        {
            // Из строки списка серверов берется только имя: "\t(версия)" и "\tlocal" отбрасываются
            string sServer = cmbServer.Text.Split('\t')[0].Trim();
            SqlConnection conn = null;
            string sConn = "";
            // Cleared before checking, so a failed attempt leaves no earlier connection in use and
            // installation disabled.
            sqlConn = null;
            btnInstall.Enabled = false;
            // Authentication mode is 1 for SQL Server login and 0 for Windows. On failure the
            // handler just returns.
            if (!oSqlComm.CheckMSSqlServer(sServer, txtLogin.Text, txtPassword.Text, rbSqlLogin.Checked ? 1 : 0, ref conn, ref sConn))
                return;

            string sMess = "";
            if (oSqlComm.CheckRoleUser(conn, ref sMess))
            {
                // Подключение сохраняется только для входа с ролью sysadmin
                sqlConn = conn;
                connectionString = sConn;
                btnInstall.Enabled = true;
                WriteLog(String.Format("Подключение к серверу {0} выполнено.", sServer));
            }
            else
            {
                WriteLog("*** " + sMess);
                MessageBox.Show(sMess + "\r\nУстановка баз данных невозможна.", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        void btnListDB_Click(object sender, EventArgs e)
        {
            if (!Connected())
                return;
            List<string> list = new List<string>();
            string sMess = "";
            // On error the message is shown, but the list box is still refilled from the list.
            if (!oSqlComm.GetListBD(ref list, sqlConn, ref sMess))
                MessageBox.Show(sMess, "Ошибка");
            lstResult.Items.Clear();
            foreach (string s in list)
                lstResult.Items.Add(s);
        }

        void btnFindDB_Click(object sender, EventArgs e)
        {
            if (!Connected())
                return;
            // Searches by name prefix and shows the answer as a single line in the result list.
            string sMess = oSqlComm.FindDB(txtDbName.Text, sqlConn)
                ? String.Format("База данных, начинающаяся с {0}, найдена.", txtDbName.Text)
                : String.Format("База данных, начинающаяся с {0}, не найдена.", txtDbName.Text);
            lstResult.Items.Clear();
            lstResult.Items.Add(sMess);
        }

        void btnCancel_Click(object sender, EventArgs e)
        {
            // Only raises a flag on the running ClassWork. The form still finishes through
            // AfterScripts once DoWork returns.
            if (work != null)
                work.CancelRequested = true;
        }

        void btnDelete_Click(object sender, EventArgs e)
        {
            // DeleteDataBase returns nothing, so no result message is shown here.
            if (Connected())
                oSqlComm.DeleteDataBase(txtDeleteList.Text, sqlConn, chkAskEach.Checked, chkDeleteLogins.Checked);
        }

        void btnRename_Click(object sender, EventArgs e)
        {
            string sMess = "";
            if (Connected())
                ShowResult(oSqlComm.RenameDB(txtDbName.Text, txtNewName.Text, sqlConn, ref sMess), sMess);
        }

        void btnCreateHistory_Click(object sender, EventArgs e)
        {
            string sMess = "";
            if (Connected())
                ShowResult(oSqlComm.CreateTableHistory(txtDbName.Text, sqlConn, ref sMess), sMess);
        }

        void btnGRBS_Click(object sender, EventArgs e)
        {
            string sMess = "";
            // Reads GRBS.txt next to the executable into the combo; this needs no server
            // connection.
            oSqlComm.FillComboBox(Application.StartupPath + "\\GRBS.txt", ref cmbGRBS, ref sMess);
            WriteLog(sMess);
        }

        void btnListLogins_Click(object sender, EventArgs e)
        {
            if (!Connected())
                return;
            string sList = "", sMess = "";
            // The list replaces txtUsers, so it can be edited and then used by the assign and role
            // buttons, which read the same box.
            if (oSqlComm.GetListUsers(sqlConn, ref sList, ref sMess))
                txtUsers.Text = sList;
            else
                MessageBox.Show(sMess, "Ошибка");
        }

        void btnListUsersDB_Click(object sender, EventArgs e)
        {
            if (!Connected())
                return;
            string sList = "", sMess = "";
            if (oSqlComm.GetListUsersDB(txtUsersDb.Text, sqlConn, ref sList, ref sMess))
                txtUsers.Text = sList;
            else
                MessageBox.Show(sMess, "Ошибка");
        }

        void btnAssign_Click(object sender, EventArgs e)
        {
            string sMess = "";
            if (Connected())
                ShowResult(oSqlComm.AssignPermissionsDB(txtUsers.Text, txtUsersDb.Text, sqlConn, ref sMess), sMess);
        }

        void btnAddRole_Click(object sender, EventArgs e)
        {
            string sMess = "";
            if (Connected())
                ShowResult(crtUsr.AddRoleDb(txtUsers.Text, txtUsersDb.Text, sqlConn, ref sMess), sMess);
        }

        void btnCreateUsers_Click(object sender, EventArgs e)
        {
            string sMess = "";
            if (Connected())
                ShowResult(crtUsr.CreateUsers(txtUsersDb.Text, sqlConn, ref sMess), sMess);
        }

        void btnUsersFromList_Click(object sender, EventArgs e)
        {
            string sMess = "";
            if (Connected())
                ShowResult(LoadSettings(ref sMess) && crtUsr.CreateUsersDbfromList(txtUsersDb.Text, sqlConn, parser, ref sMess), sMess);
        }

        // Пользователи каждой базы из настроек привязываются к ней
        void btnLinkUsers_Click(object sender, EventArgs e)
        {
            if (!Connected())
                return;
            string sMess = "";
            // The loop does not stop at a failed database. Errors accumulate in sMess, and with no
            // errors ShowResult reports the generic success text.
            bool bRes = LoadSettings(ref sMess);
            if (bRes)
                foreach (string sNode in parser.ListNode)
                {
                    // CreateAndLinkPrincipal gets the whole parser right after this call, so the
                    // node just read is the one held in parser.atrDB.
                    parser.GetAtrDB(sNode);
                    // Databases with an empty Users attribute are skipped.
                    if (parser.atrDB.Users.Length > 0 && !crtUsr.CreateAndLinkPrincipal(parser, sqlConn))
                    {
                        sMess += String.Format("Ошибка привязки пользователей к БД {0}.\r\n", parser.atrDB.NameDB);
                        bRes = false;
                    }
                }
            ShowResult(bRes, sMess);
        }

        #region Установка
        void btnInstall_Click(object sender, EventArgs e)
        {
            if (!Connected())
                return;
            // Starts a fresh LogFile journal and clears the window log for this run.
            logFile.InitLog();
            txtLog.Clear();
            WriteLog("Начало установки баз данных.");

            string sMess = "";
            if (!LoadSettings(ref sMess))
            {
                WriteLog("*** " + sMess);
                // Finish is the single end point, here and after the scripts, and re-enables the
                // install button.
                Finish();
                return;
            }

            // Базы данных создаются в окне (вопросы о существующих БД), скрипты выполняются в потоке
            string sList = "";
            // Recreated per run, so databases from an earlier run don't reach the new config.
            dictCreatedDB = new Dictionary<string, string>();
            foreach (string sNode in parser.ListNode)
            {
                parser.GetAtrDB(sNode);
                string sNameDB = parser.atrDB.NameDB;
                // 0 means the database was not created, 1 means it was created, and any other
                // value is logged as existing; only 2 triggers skipping of already registered
                // scripts.
                int iRes = new CreateDataBase(sqlConn, sNameDB, sNode, parser).CreateDb(chkRecreate.Checked);
                if (iRes == 0)
                {
                    WriteLog(String.Format("*** База данных {0} не создана.", sNameDB));
                    continue;
                }
                WriteLog(iRes == 1 ? String.Format("База данных {0} создана.", sNameDB) : String.Format("База данных {0} существует.", sNameDB));
                // Failed databases are left out, so they get no connection string, and a failed
                // UPDATE database also prevents the package step.
                dictCreatedDB[sNode] = sNameDB;

                // PathScr is relative to the executable. The database stays in the dictionary even
                // when it has no script folder.
                string sPath = Application.StartupPath + "\\" + parser.atrDB.PathScr;
                if (parser.atrDB.PathScr.Length == 0 || !Directory.Exists(sPath))
                    continue;
                string sDbList = "";
                // The list comes back as "name^file1,file2", the format SkipRegistered splits.
                new ClassScripts(sNameDB, sPath, parser).GetListScrits(ref sDbList);
                // В существующей базе пропускаются скрипты, уже записанные в DB_UpdateHistory
                if (iRes == 2 && sDbList.Length > 0)
                    sDbList = SkipRegistered(sNameDB, sDbList);
                // Databases with nothing left to run add nothing. The rest are joined with ';',
                // e.g. "A^1.sql,2.sql;B^3.sql".
                if (sDbList.Length > 0)
                    sList += (sList.Length > 0 ? ";" : "") + sDbList;
            }

            // The joined script list, the shared connection, its string and the login are handed
            // to the worker.
            work = new ClassWork("", sList, sqlConn, connectionString, txtLogin.Text, false);
            work.Progress += Work_Progress;
            progressBar.Value = 0;
            // Maximum is the number of pieces split on ',' and '^' minus the number of ';'
            // segments, and at least 1. "A^1.sql,2.sql" gives 3 − 1 = 2; "A^1.sql,2.sql;B^3.sql"
            // gives 4 − 2 = 2. Work_Progress never steps past Maximum, and AfterScripts fills the
            // bar on success.
            progressBar.Maximum = Math.Max(1, sList.Split(',', '^').Length - sList.Split(';').Length);
            sLastProgress = "";
            // Install stays disabled until Finish, so a second run cannot start while the worker
            // uses sqlConn.
            btnInstall.Enabled = false;
            btnCancel.Enabled = true;

            // DoWork runs off the UI thread so the window stays responsive. AfterScripts is posted
            // back because it touches controls.
            Thread thread = new Thread(() =>
            {
                work.DoWork();
                BeginInvoke(new MethodInvoker(AfterScripts));
            });
            thread.SetApartmentState(ApartmentState.STA);
            // A background thread does not keep the process alive when the window closes.
            thread.IsBackground = true;
            thread.Start();
        }

        /// <summary>
        /// Only the part after the first '^' is checked, file by file, by its name without the
        /// path. For "DB^s\001.sql,s\002.sql" with 001.sql registered, the result is
        /// "DB^s\002.sql". An empty result drops the database from the run.
        /// </summary>
        string SkipRegistered(string sNameDB, string sDbList)
        {
            List<string> files = new List<string>();
            foreach (string sFile in sDbList.Split('^')[1].Split(','))
            {
                if (oSqlComm.CheckScriptUpdateHistory(sNameDB, Path.GetFileName(sFile), sqlConn))
                    WriteLog(String.Format("Скрипт {0} уже выполнен в БД {1}.", Path.GetFileName(sFile), sNameDB));
                else
                    files.Add(sFile);
            }
            return files.Count == 0 ? "" : sNameDB + "^" + String.Join(",", files.ToArray());
        }

        /// <summary>
        /// Called on the worker thread; the body is posted to the UI thread. Positive progress
        /// steps the bar once per new text, 0 sends the text to the journal, and every text becomes
        /// the status line and sLastProgress.
        /// </summary>
        void Work_Progress(string sText, int progress)
        {
            BeginInvoke(new MethodInvoker(() =>
            {
                if (progress > 0 && sText != sLastProgress && progressBar.Value < progressBar.Maximum)
                    progressBar.Value++;
                if (progress == 0)
                    WriteLog(sText);
                sLastProgress = sText;
                lblStatus.Text = sText;
            }));
        }

        void AfterScripts()
        {
            btnCancel.Enabled = false;
            // Success is decided only by the exact last status text; any other final text, such as
            // an error or a cancel, is logged as a failure.
            if (sLastProgress == "Установка БД успешно завершена!")
            {
                progressBar.Value = progressBar.Maximum;
                // The package is installed only when the config was written and the settings had
                // an UPDATE database that was created or found.
                if (WriteAppConfig() && dictCreatedDB.ContainsKey("UPDATE"))
                    InstallPackage();
            }
            else
                WriteLog("*** " + sLastProgress);
            Finish();
        }

        void Finish()
        {
            btnInstall.Enabled = true;
            string sMess = "";
            // Both the LogFile journal and the log4net file are handed to the result analysis.
            logFile.AnaluzeResult(ref sMess, sNameLog, sNameLogger);
        }

        /// <summary>
        /// Конфиг программы со строками подключения созданных баз под их ключами из настроек.
        /// </summary>
        bool WriteAppConfig()
        {
            // CreateDirectory does nothing when the folder exists. The config is created first,
            // then each connection string is set.
            string sAppFolder = txtAppFolder.Text;
            Directory.CreateDirectory(sAppFolder + "\\Config");
            if (!oSqlComm.CreateAppConfig(sAppFolder + "\\Config\\"))
            {
                WriteLog("*** Ошибка создания конфига программы в " + sAppFolder);
                return false;
            }
            useConfig cfg = new useConfig { App_Folder = sAppFolder };
            foreach (KeyValuePair<string, string> db in dictCreatedDB)
            {
                // The server connection with only Initial Catalog replaced. For example, the key
                // UPDATE with database BP_UPDATE gets the server string plus Initial
                // Catalog=BP_UPDATE.
                SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder(connectionString) { InitialCatalog = db.Value };
                // Stops at the first failed key and returns false, which also prevents the package
                // step.
                if (!cfg.Set_Config_ConnectionString(db.Key, builder.ConnectionString))
                {
                    WriteLog("*** Ошибка записи строки подключения " + db.Key);
                    return false;
                }
            }
            WriteLog("Конфиг программы записан: " + sAppFolder + "\\" + useConfig.Config_FileName);
            return true;
        }

        /// <summary>
        /// Пакет обновлений: распаковка, загрузка скриптов и файлов программы в базу обновлений,
        /// применение скриптов, запись истории установки.
        /// </summary>
        bool InstallPackage()
        {
            string sFile = "";
            // Папка Soft рядом с программой, где ищется пакет; без нее пакет выбирается в диалоге
            Directory.CreateDirectory(Application.StartupPath + "\\Soft");
            if (!oSqlComm.CheckSetupUp(ref sFile))
            {
                WriteLog("*** Пакет обновлений не выбран.");
                return false;
            }
            WriteLog("Пакет обновлений: " + sFile);

            UpdatePackage.UpdatePackage package = new UpdatePackage.UpdatePackage();
            package.UpdatePackage_RegisterEvent(OnPackageEvent);
            package.FileFullName = sFile;
            // Each step runs only if the previous one succeeded; the library reports its own
            // errors through OnPackageEvent.
            if (!package.PrepareTempFolder() || !package.PackageInfo_Load() || !package.Extract())
                return false;

            Dictionary<string, SqlConnectionStringBuilder> builders;
            // Builders are read back from the config just written, so their keys are the keys from
            // dictCreatedDB. AfterScripts calls this only when UPDATE is among them.
            new useConfig { App_Folder = txtAppFolder.Text }.Get_Config_SqlConnectionStringBuilders_Dictionary(out builders);
            // One identifier is shared by the script upload, the software upload and the history
            // record of this installation.
            Guid guid = Guid.NewGuid();

            ScriptFiles scriptFiles = new ScriptFiles();
            scriptFiles.Database_RegisterEvent(OnPackageEvent);
            scriptFiles.SqlExt_RegisterEvent(OnPackageEvent);
            scriptFiles.PackageInfo = package.PackageInfo;
            scriptFiles.Update_GUID = guid;
            scriptFiles.UPDATE_SqlConnectionStringBuilder = builders["UPDATE"];
            // Every database in the config is offered for update, not just the UPDATE database.
            scriptFiles.ChosenToUpdate_SqlConnectionStringBuilders_Dictionary = builders;
            scriptFiles.BackupBeforeUpdate = chkBackup.Checked;
            scriptFiles.Backup2FolderFullName = txtBackupFolder.Text;
            // For Windows authentication the connection string has no User ID, and UserID is then
            // empty.
            scriptFiles.CurrentUserLogin = new SqlConnectionStringBuilder(connectionString).UserID;
            // Scripts are applied only after their upload succeeded.
            if (!scriptFiles.Upload() || !scriptFiles.Update())
                return false;

            SoftwareFiles softwareFiles = new SoftwareFiles();
            softwareFiles.Software_RegisterEvent(OnPackageEvent);
            softwareFiles.SqlExt_RegisterEvent(OnPackageEvent);
            softwareFiles.PackageInfo = package.PackageInfo;
            softwareFiles.Update_GUID = guid;
            softwareFiles.UPDATE_SqlConnectionStringBuilder = builders["UPDATE"];
            if (!softwareFiles.Upload())
                return false;

            // Версия базы - номер и дата последнего скрипта пакета, версия программы - из пакета
            string sVerDB = "";
            DateTime dtDB = DateTime.MinValue;
            string sScriptsPath = package.TempFolderFullName + "\\" + package.PackageInfo.DatabaseInfo.FolderName;
            // Without the extracted scripts folder, the history gets an empty version and
            // DateTime.MinValue.
            if (Directory.Exists(sScriptsPath))
                new ClassScripts("", sScriptsPath, parser).GetDataLastFileScrip(out sVerDB, out dtDB);
            string sMess = "";
            Software software = package.PackageInfo.SoftwareInfo;
            if (!oSqlComm.LoadHistoryUpdate(builders["UPDATE"].ConnectionString, sVerDB, dtDB, software.VersionNumber,
                software.VersionDateTime ?? DateTime.Now, guid, ref sMess))
            {
                WriteLog("*** Ошибка записи истории установки. " + sMess);
                return false;
            }
            WriteLog("История установки записана.");
            return true;
        }
        #endregion
    }
}
