/*
 * Connects an installer to SQL Server and runs the database steps of a setup or update package.
 * CheckMSSqlServer builds the connection string and a closed SqlConnection. The other methods take
 * that connection, open it, run their command and close it again, so it must be closed when passed
 * in. Scripts are read from the SCRIPT folder beside the executable, their placeholders are
 * replaced by database names, and they run either as one batch (ExecuteSql) or split on GO lines
 * (ExecuteListSql). The user lists built by GetListUsers and GetListUsersDB use the ';'-terminated
 * format that AssignPermissionsDB reads back.
 */
#region using

using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Ionic.Zip;
using Microsoft.SqlServer.Management.Smo;
using log4net;


using UpdatePackage;
#endregion

namespace InstallMSSQLandDB
{
	class SqlCmdAndCommonFunck
	{
		/// <summary>
		/// Used by DeleteDataBase and CreateAppConfig to log results that are also shown to the
		/// user, or copy errors.
		/// </summary>
		private static readonly ILog logger = LogManager.GetLogger(typeof(SqlCmdAndCommonFunck));

		/// <summary>
		/// Matches any run of non-whitespace characters. ExecuteListSql uses it to skip fragments
		/// that hold only blanks or line breaks.
		/// </summary>
		public static Regex _NonWhiteRegex = new Regex(@"\S+", RegexOptions.Multiline | RegexOptions.ExplicitCapture | RegexOptions.Compiled);
		/// <summary>
		/// Matches a line holding only GO in any letter case, with optional whitespace around it.
		/// Multiline makes ^ and $ match at each line. ExplicitCapture keeps the (g|G) groups from
		/// capturing, so Regex.Split does not put the matched letters into the list of batches.
		/// </summary>
		public static Regex _GoRegex = new Regex(@"^\s*(g|G)(o|O)\s*$", RegexOptions.Multiline | RegexOptions.ExplicitCapture | RegexOptions.Compiled);

		/// <summary>
		/// Adds one entry per instance found by SMO network enumeration, without clearing the list
		/// first. The version is cut to major.minor, so "10.50.1600.1" becomes "10.50" and the
		/// entry reads "SRV\SQLEXPRESS\t(10.50)". When bTypeServer is true, "\tlocal" is appended
		/// to every entry.
		/// </summary>
		public void GetListServer(ref List<string> list, bool bTypeServer)
		{
			DataTable servers;

			servers = SmoApplication.EnumAvailableSqlServers();

			foreach (DataRow row in servers.Rows)
			{
				string instance = row[servers.Columns["name"]].ToString();
				string version = row[servers.Columns["version"]].ToString();
				if (version.Length > 0)
				{

					string[] _version = version.Split('.');
					version = _version[0] + "." + _version[1];
					instance += String.Format("\t({0})", version);
				}
				if (bTypeServer)
					instance += "\tlocal";
				list.Add(instance);
			}


		}
		/// <summary>
		/// Looks for an exact name match in sysdatabases and returns true when a non-empty name was
		/// read. Opening the connection here requires it to be closed on entry. Every exception is
		/// caught, so a failed connection also returns false.
		/// </summary>
		public bool CheckDB(string sNameDB, SqlConnection sqlConn)
		{
			bool bRes = false;
			string sQuery = "SELECT name FROM sysdatabases WHERE Name = @name";
			string sMessErr = "";
			string sRes = "";

			SqlCommand cmdSelect;
			SqlDataReader rdrSelect;

			cmdSelect = new SqlCommand();
			cmdSelect.Connection = sqlConn;
			cmdSelect.CommandType = CommandType.Text;
			cmdSelect.CommandText = sQuery;
			cmdSelect.Parameters.AddWithValue("@name", sNameDB ?? "");
			try
			{
				cmdSelect.Connection.Open();
				rdrSelect = cmdSelect.ExecuteReader();
				while (rdrSelect.Read())
				{
					sRes = Convert.ToString(rdrSelect[0]);
				}
				if (sRes.Length > 0)
					bRes = true;

				cmdSelect.Connection.Close();

			}
			catch (System.Exception ex)
			{
				sMessErr = ex.Source + ex.Message + ex.HelpLink;
				cmdSelect.Connection.Close();
			}
			return bRes;


		}

		/// <summary>
		/// Same as CheckDB, but with a prefix match through LIKE: "FOIS" finds "FOIS_MAIN". Any '_'
		/// or '%' in the given name acts as a LIKE wildcard.
		/// </summary>
		public bool FindDB(string sNameDB, SqlConnection sqlConn)
		{
			bool bRes = false;
			string sQuery = "SELECT name FROM sysdatabases WHERE Name LIKE @name + '%'";
			string sMessErr = "";
			string sRes = "";

			SqlCommand cmdSelect;
			SqlDataReader rdrSelect;

			cmdSelect = new SqlCommand();
			cmdSelect.Connection = sqlConn;
			cmdSelect.CommandType = CommandType.Text;
			cmdSelect.CommandText = sQuery;
			cmdSelect.Parameters.AddWithValue("@name", sNameDB ?? "");
			try
			{
				cmdSelect.Connection.Open();
				rdrSelect = cmdSelect.ExecuteReader();
				while (rdrSelect.Read())
				{
					sRes = Convert.ToString(rdrSelect[0]);
				}
				if (sRes.Length > 0)
					bRes = true;
				cmdSelect.Connection.Close();

			}
			catch (System.Exception ex)
			{
				sMessErr = ex.Source + ex.Message + ex.HelpLink;
				cmdSelect.Connection.Close();
			}
			return bRes;


		}
		/// <summary>
		/// Replaces the list contents with matching database names and returns true even when no
		/// row matches. In LIKE, '_' is a wildcard, so 'FOIS_%' matches any name of five or more
		/// characters starting with "FOIS". sMess is written only on error.
		/// </summary>
		public bool GetListBD(ref List<string> list, SqlConnection sqlConn, ref string sMess)
		{
			bool bRes = false;
			list.Clear();
			string sQuery = "SELECT name, database_id, create_date " +
							"FROM sys.databases WHERE name LIKE 'FOIS_%'";
			SqlCommand cmdSelect;
			SqlDataReader rdrSelect;

			cmdSelect = new SqlCommand();
			cmdSelect.Connection = sqlConn;
			cmdSelect.CommandType = CommandType.Text;
			cmdSelect.CommandText = sQuery;
			try
			{
				cmdSelect.Connection.Open();
				rdrSelect = cmdSelect.ExecuteReader();
				while (rdrSelect.Read())
				{
					list.Add(Convert.ToString(rdrSelect[0]));
				}
				cmdSelect.Connection.Close();
				bRes = true;
			}
			catch (System.Exception ex)
			{
				sMess = ex.Source + ex.Message + ex.HelpLink;
				cmdSelect.Connection.Close();
			}
			return bRes;
		}

		/// <summary>
		/// Runs USE and then the script on the same open session, so the script executes in
		/// databaseName. The script goes as one batch and must not contain GO lines; ExecuteListSql
		/// handles those. Only SqlException is caught; other exceptions propagate after finally
		/// closes the connection.
		/// </summary>
		public bool ExecuteSql(string databaseName, string sql, SqlConnection sqlConn, ref string sMess)
		{
			bool result = false;
			SqlCommand sqlCommand = new SqlCommand(sql, sqlConn);
			try
			{
				sqlCommand.Connection.Open();
				// Doubling ']' keeps the bracketed name intact: a]b becomes [a]]b].
				sqlCommand.CommandText = "USE [" + (databaseName ?? "").Replace("]", "]]") + "]";
				sqlCommand.ExecuteNonQuery();
				sqlCommand.CommandText = sql;
				sqlCommand.ExecuteNonQuery();
				result = true;
			}
			catch (SqlException ex)
			{
				sMess = ex.Message;
			}
			finally
			{
				sqlCommand.Connection.Close();
			}
			return result;
		}

		/// <summary>
		/// Switches to databaseName, then sends each GO-separated batch in order. It stops at the
		/// first failing batch, and batches already sent stay applied. On failure sMess names the
		/// database, the batch that was running and the server error.
		/// </summary>
		public bool ExecuteListSql(string databaseName, string sql, SqlConnection sqlConn, ref string sMess)
		{
			bool result = false;
			// Holds the batch being sent so the error message can quote it. It is still empty when
			// the USE step itself fails.
			string sCmdText = "";
			SqlCommand sqlCommand = new SqlCommand(sql, sqlConn);
			try
			{
				sqlCommand.Connection.Open();
				sqlCommand.CommandText = "USE [" + (databaseName ?? "").Replace("]", "]]") + "]";
				sqlCommand.ExecuteNonQuery();

				string[] split = SqlCmdAndCommonFunck._GoRegex.Split(sql);

				foreach (string b in split)
				{
					// Пустой фрагмент (например, после последнего GO) не отправляется
					if (!_NonWhiteRegex.IsMatch(b))
						continue;
					sCmdText = b;
					sqlCommand.CommandText = b;
					sqlCommand.ExecuteNonQuery();
				}
				result = true;
			}
			catch (SqlException ex)
			{
				sMess = string.Format("БД [{0}]. Скрипт {1}. Ошибка [{2}]", databaseName, sCmdText, ex.Message);
			}
			finally
			{
				sqlCommand.Connection.Close();
			}
			return result;
		}
		/// <summary>
		/// Uses ChangeDatabase instead of USE and reads every row, keeping the first column of the
		/// last one. Returns true only when that value is non-empty, so an empty result or a NULL
		/// in the last row gives false.
		/// </summary>
		public bool ExecuteSqlQuery(
			string databaseName,
			string sql,
			SqlConnection sqlConn,
			ref string sMess)
		{
			bool bRes = false;
			SqlCommand sqlCommand = new SqlCommand(sql, sqlConn);
			SqlDataReader rdrSelect;
			string sRes = "";
			try
			{
				sqlCommand.Connection.Open();
				sqlCommand.Connection.ChangeDatabase(databaseName);
				rdrSelect = sqlCommand.ExecuteReader();
				while (rdrSelect.Read())
				{
					sRes = Convert.ToString(rdrSelect[0]);
				}

				if (sRes.Length > 0)
					bRes = true;

				sqlCommand.Connection.Close();
			}
			catch (SqlException ex)
			{
				sMess = ex.Message;
			}
			finally
			{
				sqlCommand.Connection.Close();
			}
			return bRes;
		}

		/// <summary>
		/// Tells whether a package script is already recorded in DB_UpdateHistory of sDBName. The
		/// package name is mapped to the recorded name first, replacing both prefixes anywhere in
		/// the string: "BP_DB0012.sql" becomes "update_0012.sql". A missing table or database
		/// raises an exception that is caught, so it also yields false.
		/// </summary>
		public bool CheckScriptUpdateHistory(
			string sDBName,
			string sNameScript,
			SqlConnection sqlConn
			)
		{
			bool bRes = false;

			string _sNameFile = sNameScript.Replace("BP_DB", "update_");
			_sNameFile = _sNameFile.Replace("BP_UP", "update_");

			string sQuery = "SELECT * FROM DB_UpdateHistory WHERE ScriptFileName = @fileName";
			string sMessErr = "";
			string sRes = "";

			SqlCommand cmdSelect;
			SqlDataReader rdrSelect;

			cmdSelect = new SqlCommand();
			cmdSelect.Connection = sqlConn;
			cmdSelect.CommandType = CommandType.Text;
			cmdSelect.CommandText = sQuery;
			cmdSelect.Parameters.AddWithValue("@fileName", _sNameFile);
			try
			{
				cmdSelect.Connection.Open();
				cmdSelect.Connection.ChangeDatabase(sDBName);
				rdrSelect = cmdSelect.ExecuteReader();
				while (rdrSelect.Read())
				{
					sRes = Convert.ToString(rdrSelect[0]);
				}
				if (sRes.Length > 0)
					bRes = true;

				cmdSelect.Connection.Close();

			}
			catch (System.Exception ex)
			{
				sMessErr = ex.Source + ex.Message + ex.HelpLink;
				cmdSelect.Connection.Close();
			}
			return bRes;



		}
		/// <summary>
		/// iType 1 uses SQL authentication with the given login and password. Any other value uses
		/// Windows integrated security. Both target master. A new connection is returned through
		/// the ref parameter, opened once as a test and closed in finally, so callers receive it
		/// closed and ready for the methods above. On failure a message box is shown, but the
		/// connection object and string are still returned.
		/// </summary>
		public bool CheckMSSqlServer(
			string sNameServer,
			string sUserId,
			string sPswSA,
			int iType,
			ref SqlConnection sqlConn,
			ref string connectionString
			)
		{
			bool bConnOk = false;

			SqlConnectionStringBuilder connectionStringBuilder;

			if (iType == 1)
			{
				connectionStringBuilder = new SqlConnectionStringBuilder
				{
					DataSource = sNameServer
						,
					Password = sPswSA
						,
					UserID = sUserId
						,
					InitialCatalog = "master"
				};

			}
			else
			{
				connectionStringBuilder = new SqlConnectionStringBuilder
				{
					DataSource = sNameServer
						,
					IntegratedSecurity = true
					,
					InitialCatalog = "master"
				};

			}
			connectionString = connectionStringBuilder.ConnectionString;
			sqlConn = new SqlConnection(connectionString);

			try
			{
				sqlConn.Open();
				bConnOk = true;
			}
			catch (System.Exception ex)
			{
				MessageBox.Show(String.Format("ошибка соединения {0}.", ex.Message));
			}
			finally
			{
				sqlConn.Close();
			}
			return bConnOk;

		}

		/// <summary>
		/// Takes the package automatically only when the Soft folder holds exactly one *.bpu file.
		/// With none or several, the user picks a file in a dialog. Returns false only when that
		/// dialog is cancelled, and sNameFileArx then stays empty.
		/// </summary>
		public bool CheckSetupUp(ref string sNameFileArx)
		{
			bool bSelFiile = true;
			sNameFileArx = "";

			string sSaveCurrentDirectory = System.Environment.CurrentDirectory;
			DirectoryInfo dir = new DirectoryInfo(Application.StartupPath + "\\" + "Soft");
			FileInfo[] allFiles = dir.GetFiles("*.bpu");
			if (allFiles.Count<FileInfo>() != 1)
			{
				MessageBox.Show("Файл с пакетом обновлений не найден. \n\rПожалуйста, укажите путь к файлу обновлений. \n\rПоследняя версия доступна в личном кабинете на сайте NorroRix.");
				OpenFileDialog fileDialog = new OpenFileDialog();

				fileDialog.Title = "Выбор пакета обновлений";
				fileDialog.FilterIndex = 1;
				fileDialog.CheckFileExists = true;
				fileDialog.InitialDirectory = Application.StartupPath + "\\" + "Soft";
				fileDialog.Filter = "Файл обновлений(*.bpu;*.BPU)|*.bpu;*.BPU|All files (*.*)|*.*";

				DialogResult result = fileDialog.ShowDialog();

				if (result == DialogResult.OK)
				{
					sNameFileArx = fileDialog.FileName;

				}
				else
				{
					MessageBox.Show("Файл с обновлениями не выбран!");
					bSelFiile = false;

				}
			}
			else sNameFileArx = allFiles[0].FullName;
			// OpenFileDialog can change the process current directory, so it is put back for code
			// that depends on relative paths.
			System.Environment.CurrentDirectory = sSaveCurrentDirectory;

			return bSelFiile;
		}

		/// <summary>
		/// Calls SP_setUpdateHistory in the database named by connString's initial catalog, using
		/// its own connection that the using block disposes. The database-update, script-upload and
		/// software-upload flags are sent as true; the clear, module, remove, license and component
		/// flags are sent as false. Any exception yields false with its message in sMess.
		/// </summary>
		public bool LoadHistoryUpdate(
			string connString,
			string sverDB,
			DateTime dtDB,
			string sverAPP,
			DateTime dtAPP,
			Guid guid,
			ref string sMess)
		{
			bool result = false;

			using (SqlConnection connection = new SqlConnection(connString))
			{

				try
				{
					SqlCommand cmd = connection.CreateCommand();
					cmd.CommandType = CommandType.StoredProcedure;
					cmd.CommandText = "SP_setUpdateHistory";

					cmd.Parameters.Add("@Update_GUID", SqlDbType.VarChar, 36);
					cmd.Parameters["@Update_GUID"].Value = guid.ToString();

					cmd.Parameters.Add("@updateDatabase", SqlDbType.Bit, 1);
					cmd.Parameters["@updateDatabase"].Value = true;

					cmd.Parameters.Add("@DatabaseVersion", SqlDbType.VarChar, 100);
					cmd.Parameters["@DatabaseVersion"].Value = sverDB;

					cmd.Parameters.Add("@DatabaseVersionDate", SqlDbType.DateTime);
					cmd.Parameters["@DatabaseVersionDate"].Value = dtDB;

					cmd.Parameters.Add("@uploadScriptFiles", SqlDbType.Bit);
					cmd.Parameters["@uploadScriptFiles"].Value = true;

					cmd.Parameters.Add("@uploadSoftware", SqlDbType.Bit);
					cmd.Parameters["@uploadSoftware"].Value = true;

					cmd.Parameters.Add("@SoftwareVersion", SqlDbType.VarChar);
					cmd.Parameters["@SoftwareVersion"].Value = sverAPP;

					cmd.Parameters.Add("@SoftwareVersionDateTime", SqlDbType.DateTime);
					cmd.Parameters["@SoftwareVersionDateTime"].Value = dtAPP;

					cmd.Parameters.Add("@ClearBeforeUpdate", SqlDbType.Bit);
					cmd.Parameters["@ClearBeforeUpdate"].Value = false;

					cmd.Parameters.Add("@ModuleBuild", SqlDbType.Bit);
					cmd.Parameters["@ModuleBuild"].Value = false;

					cmd.Parameters.Add("@removeSoftwareFolders", SqlDbType.Bit);
					cmd.Parameters["@removeSoftwareFolders"].Value = false;

					cmd.Parameters.Add("@removeSoftwareFiles", SqlDbType.Bit);
					cmd.Parameters["@removeSoftwareFiles"].Value = false;

					cmd.Parameters.Add("@updateLicense", SqlDbType.Bit);
					cmd.Parameters["@updateLicense"].Value = false;

					cmd.Parameters.Add("@uploadComponents", SqlDbType.Bit);
					cmd.Parameters["@uploadComponents"].Value = false;

					cmd.Parameters.Add("@SQL_UserName", SqlDbType.VarChar);
					// Taken from the connection string, so with integrated security the builder
					// returns an empty UserID.
					cmd.Parameters["@SQL_UserName"].Value =
					new SqlConnectionStringBuilder(connString).UserID;

					// Client machine, domain, Windows user and local time are recorded alongside
					// the versions.
					cmd.Parameters.Add("@PC_Name", SqlDbType.VarChar);
					cmd.Parameters["@PC_Name"].Value = Environment.MachineName;

					cmd.Parameters.Add("@Domain_Name", SqlDbType.VarChar);
					cmd.Parameters["@Domain_Name"].Value = Environment.UserDomainName;

					cmd.Parameters.Add("@WI_UserName", SqlDbType.VarChar);
					cmd.Parameters["@WI_UserName"].Value = Environment.UserName;

					cmd.Parameters.Add("@PC_DATETIME", SqlDbType.DateTime);
					cmd.Parameters["@PC_DATETIME"].Value = DateTime.Now;


					connection.Open();
					cmd.ExecuteNonQuery();
					result = true;
				}
				catch (System.Exception ex)
				{
					sMess = ex.Message;
				}
				finally
				{
					connection.Close();
				}
			}

			return result;
		}

		/// <summary>
		/// Reads one database name per line and drops each through ExecuteSql in master. Lines
		/// containing '*' are skipped. With bDL set, each drop is confirmed first, and answering No
		/// leaves that database. All results are collected, then shown once and logged. With bRc
		/// set and a connection given, CreateUserSQL.DeleteUchet is called and any text it returns
		/// is shown and logged.
		/// </summary>
		public void DeleteDataBase(string sNameFile, SqlConnection sqlConn,
			bool bDL, bool bRc)
		{
			string sFuncResult = "";

			//=============Удаление БД=================

			string[] sNameBDForDelete = File.ReadAllLines(sNameFile);
			foreach (string sNameDB in sNameBDForDelete)
			{
				if (sNameDB.IndexOf("*") == -1)
				{
					if (bDL)
					{
						string sMess = "Удалить Базу данных :" + sNameDB;
						if (MessageBox.Show(sMess, "Вопрос", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.No)
							continue;
					}
					string sErrMess = "";
					// The name is trimmed and bracket-escaped only for the DROP statement; the
					// messages keep the line as read.
					if (ExecuteSql("master", "DROP DATABASE [" + sNameDB.Trim().Replace("]", "]]") + "]", sqlConn, ref sErrMess))
						sFuncResult = sFuncResult + "база данных :" + sNameDB + " удалена." + "\r\n";
					else
						sFuncResult = sFuncResult + sErrMess + "\r\n" + "ошибка удаления базы данных :" + sNameDB + "." + "\r\n";
				}
			}
			if (sFuncResult.Length > 0)
			{
				MessageBox.Show(sFuncResult);
				logger.InfoFormat("Удаление БД :\n\r{0}.", sFuncResult);
			}
			//=============Удаление учетных записей================
			if (bRc)
			{
				if (sqlConn != null)
				{
					sFuncResult = "";
					CreateUserSQL createUserSQL = new CreateUserSQL();
					createUserSQL.DeleteUchet(
						sqlConn,
						ref sFuncResult);
					if (sFuncResult.Length > 0)
					{
						MessageBox.Show(sFuncResult);
						logger.Info(sFuncResult);
					}
				}
			}


		}

		public bool CreateTableHistory(string sNameDB, SqlConnection sqlConn, ref string sMsg)
		{
			bool bRes = false;

			string sNameFile = Application.StartupPath + "\\\\" + "SCRIPT" + "\\\\" + "CreateTable.sql";

			// Open the file to read from. 
			string readText = File.ReadAllText(sNameFile, Encoding.Default);
			readText = readText.Replace("@param", sNameDB);

			sMsg = "";
			if (ExecuteSql("master", readText, sqlConn, ref sMsg))
			{
				sMsg = String.Format("Таблица DB_UpdateHistory для БД {0} создана!", sNameDB);
				bRes = true;
			}
			else
				sMsg = String.Format("Ошибка создания таблицы DB_UpdateHistory! {0}.", sMsg);

			return bRes;

		}

		/// <summary>
		/// Fills the combo box from a '|'-separated file read in the system ANSI code page. Only
		/// lines with exactly six fields are used, and each item is field 0, a space and field 2:
		/// "010|x|Name|a|b|c" gives "010 Name". Items are cleared first, so a file without valid
		/// lines leaves the box empty and returns false.
		/// </summary>
		public bool FillComboBox(string sNameFileGRGS, ref ComboBox comBox, ref string sMess)
		{
			bool bRes = false;
			if (File.Exists(sNameFileGRGS))
			{
				string[] sLoadLines = File.ReadAllLines(sNameFileGRGS, Encoding.Default);

				comBox.Items.Clear();

				foreach (string sLine in sLoadLines)
				{
					string[] sSplit = sLine.Split('|');
					if (sSplit.Length == 6)
					{
						string sKey = sSplit[0] + " " + sSplit[2];
						comBox.Items.Add(sKey);
					}
				}
				if (comBox.Items.Count > 0)
				{
					bRes = true;
					sMess = "Справочник ГРБС (файл GRBS.txt) считан успешно.";
				}
				else
				{
					sMess = "Нарушена структура справочника ГРБС (файл GRBS.txt).";
					MessageBox.Show(sMess, "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
				}
			}
			else
			{
				sMess = "Отсутствует справочник ГРБС (файл GRBS.txt)";
				MessageBox.Show(sMess, "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
			return bRes;
		}
		/// <summary>
		/// Copies the SCRIPT\BP_App_config.shb template to BP_App.config. DestFileFullName is
		/// joined to the file name without a separator, so it must end with one. The delete of an
		/// old file sits outside the try, so its exceptions reach the caller. A copy failure is
		/// logged and returns false.
		/// </summary>
		public bool CreateAppConfig(string DestFileFullName)
		{
			bool bFuncResult = false;
			string sPathAndFileSrc = Application.StartupPath + @"\" + @"SCRIPT" + @"\" + "BP_App_config.shb";
			string sPathAndFileDest = DestFileFullName + @"BP_App.config";
			if (File.Exists(sPathAndFileDest))
				File.Delete(sPathAndFileDest);
			try
			{
				File.Copy(sPathAndFileSrc, sPathAndFileDest);
				if (File.Exists(sPathAndFileDest))
					bFuncResult = true;
			}
			catch (System.Exception ex)
			{
				logger.InfoFormat("Ошибка копирования файла {0}. {1}", DestFileFullName, ex);
			}
			return bFuncResult;


		}

		public bool DetachUsersDb(string sNameDB, SqlConnection sqlConn, ref string sMsg)
		{
			bool bRes = false;

			string readText = File.ReadAllText(Application.StartupPath + "\\SCRIPT\\" + "Detach_users.sql", Encoding.Default);
			readText = readText.Replace("@param1", sNameDB);

			sMsg = "";

			bRes = ExecuteListSql("master", readText, sqlConn, ref sMsg);

			return bRes;


		}

		public bool RenameDB(string sOldNameDB, string sNewNameDB, SqlConnection sqlConn, ref string sMsg)
		{
			bool bRes = false;
			sMsg = "";
			if (!DetachUsersDb(sOldNameDB, sqlConn, ref sMsg))
			{
				sMsg = string.Format("Ошибка отключения Базы данных {0}! {1}",
					sOldNameDB, sMsg);
				return bRes;
			}

			string sNameFile = Application.StartupPath + "\\\\" + "SCRIPT" + "\\\\" + "AlterDataBase.sql";

			// Open the file to read from. 
			string readText = File.ReadAllText(sNameFile, Encoding.Default);
			readText = readText.Replace("@param1", sOldNameDB);
			readText = readText.Replace("@param2", sNewNameDB);

			sMsg = "";
			if (ExecuteListSql("master", readText, sqlConn, ref sMsg))
			{
				sMsg = String.Format("База данных {0} переименована в БД {1}!", sOldNameDB, sNewNameDB);
				bRes = true;
			}
			else
			{
				sMsg = String.Format("Ошибка переименования Базы данных {0}. {1}!",
					sOldNameDB, sMsg);
				string sMagOld = "";
				if (!DetachUsersDb(sOldNameDB, sqlConn, ref sMagOld))
				{
					sMsg += String.Format("\\nОшибка отключения Базы данных {0}! {1}", sOldNameDB, sMagOld);

				}
			}

			return bRes;




		}

		/// <summary>
		/// Collects the enabled SQL-authentication logins other than sa as "u1;u2;", each name
		/// followed by ';'. On error sList is reset to empty and false is returned.
		/// </summary>
		public bool GetListUsers(SqlConnection sqlConn, ref string sList, ref string sMess)
		{
			bool bRes = false;
			string sQuery = "select name from sys.sql_logins WHERE is_disabled = 0 and type = 'S' and name <> 'sa'";
			sList = "";
			SqlDataReader rdrSelect;

			SqlCommand cmdSelect;

			cmdSelect = new SqlCommand();
			cmdSelect.Connection = sqlConn;
			cmdSelect.CommandType = CommandType.Text;
			cmdSelect.CommandText = sQuery;
			sList = "";
			try
			{
				cmdSelect.Connection.Open();
				cmdSelect.Connection.ChangeDatabase("master");
				rdrSelect = cmdSelect.ExecuteReader();
				while (rdrSelect.Read())
					sList += Convert.ToString(rdrSelect[0]) + ";";
				bRes = true;
				cmdSelect.Connection.Close();
			}
			catch (System.Exception ex)
			{
				sMess = ex.Source + ex.Message + ex.HelpLink;
				cmdSelect.Connection.Close();
				sList = "";
			}
			return bRes;
		}
		/// <summary>
		/// Collects the users of sNameDB of types S, G and U that have a SID, leaving out dbo,
		/// guest, INFORMATION_SCHEMA and sys. The result uses the same ';'-terminated format as
		/// GetListUsers.
		/// </summary>
		public bool GetListUsersDB(string sNameDB, SqlConnection sqlConn, ref string sList, ref string sMess)
		{
			bool bRes = false;
			string sQuery = "SELECT name FROM sys.database_principals WHERE ";
			sQuery += "(type='S' or type='G' or type='U') AND (name <> 'dbo' AND name <> 'guest' ";
			sQuery += "AND name <> 'INFORMATION_SCHEMA' AND name <> 'sys') AND (sid IS NOT NULL)";


			SqlDataReader rdrSelect;

			SqlCommand cmdSelect;

			cmdSelect = new SqlCommand();
			cmdSelect.Connection = sqlConn;
			cmdSelect.CommandType = CommandType.Text;
			cmdSelect.CommandText = sQuery;
			sList = "";
			try
			{
				cmdSelect.Connection.Open();
				cmdSelect.Connection.ChangeDatabase(sNameDB);
				rdrSelect = cmdSelect.ExecuteReader();
				while (rdrSelect.Read())
					sList += Convert.ToString(rdrSelect[0]) + ";";
				bRes = true;
				cmdSelect.Connection.Close();
			}
			catch (System.Exception ex)
			{
				sMess = ex.Source + ex.Message + ex.HelpLink;
				cmdSelect.Connection.Close();
				sList = "";
			}
			return bRes;
		}

		/// <summary>
		/// Adds each listed user to sNameDB with the db_owner role through sp_adduser. An empty
		/// list returns false at once.
		/// </summary>
		public bool AssignPermissionsDB(string sListUser,
			string sNameDB,
			SqlConnection sqlConn,
			ref string sMess)
		{
			bool bRes = true;
			string sPropUser = "BP_ADMIN BP_TOP BP_UPDATER";
			if (sListUser.Length > 0)
			{
				// Drops the trailing ';' before splitting, so "u1;u2;" yields u1 and u2 with no
				// empty last name.
				string[] sListUsers = sListUser.Substring(0, sListUser.Length - 1).Split(';');
				string sExec;
				foreach (string sUserName in sListUsers)
				{
					// Padding both sides with spaces makes only whole names match: BP_TOP is
					// skipped, but BP_TO is not.
					if ((" " + sPropUser + " ").IndexOf(" " + sUserName + " ") == -1)
					{
						string sSafeName = sUserName.Replace("'", "''");
						sExec = string.Format("exec sp_adduser '{0}','{1}','db_owner'", sSafeName, sSafeName);
						// ExecuteListSql runs before the && check, so every user is still tried
						// after a failure. One failure makes the result false, and sMess keeps the
						// last error.
						bRes = ExecuteListSql(sNameDB, sExec, sqlConn, ref sMess) && bRes;
					}
				}
			}
			else
			{
				bRes = false;
				sMess = "Список пользователей отсутствует.";
			}
			return bRes;


		}
		/// <summary>
		/// Checks the connection's login with IS_SRVROLEMEMBER, which returns 1, 0 or NULL. Only 1
		/// returns true; 0 and NULL each set their own message.
		/// </summary>
		public bool CheckRoleUser(SqlConnection sqlConn, ref string sMess)
		{
			bool bRes = false;
			string sQuery = "SELECT IS_SRVROLEMEMBER ('sysadmin')";

			SqlDataReader rdrSelect;

			SqlCommand cmdSelect;

			cmdSelect = new SqlCommand();
			cmdSelect.Connection = sqlConn;
			cmdSelect.CommandType = CommandType.Text;
			cmdSelect.CommandText = sQuery;
			try
			{
				cmdSelect.Connection.Open();
				rdrSelect = cmdSelect.ExecuteReader();
				rdrSelect.Read();
				if (!(rdrSelect[0] is DBNull))
				{
					if (rdrSelect[0].ToString() == "1")
						bRes = true;
					else
						sMess = "Пользователь не имеет роли sysadmin!";
				}
				else
					sMess = "Имя пользователя или роли (sysadmin) имеют недопустимые значение!";
				cmdSelect.Connection.Close();
			}
			catch (System.Exception ex)
			{
				sMess = ex.Source + ex.Message + ex.HelpLink;
				cmdSelect.Connection.Close();
			}
			return bRes;


		}
	}
}
