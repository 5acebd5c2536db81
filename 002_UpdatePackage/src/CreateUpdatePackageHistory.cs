/*
 * Reads and writes the history of update-package builds through SQL Server stored procedures, with
 * one Package object as the state shared by both directions. GET runs SP_GET_Last_UpdatePackage
 * and copies the non-null columns of each returned row into PackageInfo, Create_DATETIME and
 * SavePackageFileFullName, then reports whether enough data was found. SAVE sends the current
 * contents of those same fields, plus the machine, domain, user and local time, to
 * SP_SET_UpdatePackage_History. Before that, SAVE calls get_QualityTypeID, which uses a separate
 * connection to pick the quality-type ID. Only a failed connection in GET is reported through
 * registered handlers; other database errors propagate to the caller.
 */
using System;
using UpdatePackage;
using System.IO;
using System.Data.SqlClient;
using System.Data;

namespace UpdatePackage
{
    /// <summary>
    /// Holds one connection string and one PackageInfo for its lifetime, so values loaded by GET
    /// stay in place and are what SAVE later writes, unless the caller changes them in between.
    /// </summary>
    public class CreateUpdatePackageHistory
    {
        /// <summary>
        /// Parsed once in the constructor; each method builds a fresh SqlConnection from its
        /// ConnectionString, so no connection stays open between calls.
        /// </summary>
        private SqlConnectionStringBuilder SQL_SqlConnectionStringBuilder;
        /// <summary>
        /// Shared by GET and SAVE: GET fills its Database, Software, Components and License parts
        /// from the history row, and SAVE reads the same parts back as stored-procedure parameters.
        /// </summary>
        public Package PackageInfo;

        /// <summary>
        /// An invalid connection string makes the SqlConnectionStringBuilder constructor throw
        /// here, before any method can run.
        /// </summary>
        public CreateUpdatePackageHistory(string SQL_ConnectionString)
        {
            SQL_SqlConnectionStringBuilder = new SqlConnectionStringBuilder(SQL_ConnectionString);
            PackageInfo = new Package();
        }

        #region Event

        /// <summary>
        /// Receives a message and a success flag; in the code here it is raised only from GET, with
        /// false, when opening the connection fails.
        /// </summary>
        public delegate void CreateUpdatePackageHistory_Handler(string msgForCaller, bool Success);
        /// <summary>
        /// A multicast delegate that stays null until RegisterEvent is first called, which is why
        /// each raise checks it for null.
        /// </summary>
        private CreateUpdatePackageHistory_Handler listOfHandlers;

        /// <summary>
        /// [<param name="msgForCaller">Сообщение для принимающей стороны</param>,<param name="Success">успешное выполнение операции</param>]
        /// </summary>
        /// <param name="methodToCall"></param>
        public void RegisterEvent(CreateUpdatePackageHistory_Handler methodToCall)
        {
            // Handlers are appended, not replaced, so registering the same method twice makes it
            // run twice per event.
            listOfHandlers += methodToCall;
        }

        #endregion

        /// <summary>
        /// Stays null until GET reads a non-null LastPackageCreate_DATETIME; GET can return true
        /// only when this has a value.
        /// </summary>
        public DateTime? Create_DATETIME;

        [Obsolete("Устарело. Используем полный путь к файлу SavePackageFileFullName")]
        public string SavePackageSelectedFolder;
        /// <summary>
        /// Loaded by GET from the SavePackageSelectedFolder column and written back by SAVE to the
        /// parameter of the same name; a null or empty value is saved as DBNull.
        /// </summary>
        public string SavePackageFileFullName;

        /// <summary>
        /// Получить результат
        /// </summary>
        /// <returns>record found!</returns>
        public bool GET()
        {
            // The connection and command are created on each call; the stored procedure is called
            // without parameters.
            SqlConnection _SqlConnection = new SqlConnection(SQL_SqlConnectionStringBuilder.ConnectionString);
            SqlCommand _SqlCommand = new SqlCommand("SP_GET_Last_UpdatePackage", _SqlConnection);
            _SqlCommand.CommandType = CommandType.StoredProcedure;

            // Only the open step catches SqlException. A connection failure becomes a handler
            // message and a false result, while errors during reading propagate after the finally
            // block below closes the connection.
            try
            {
                _SqlConnection.Open();
            }
            catch (SqlException sqlError)
            {
                if (listOfHandlers != null)
                    listOfHandlers("Ошибка подключения к базе данных:\n" + sqlError.Message, false);

                return false;
            }
            try
            {
                SqlDataReader _SqlDataReader = _SqlCommand.ExecuteReader();

                // Rows are processed in order, so if the procedure returns several rows, the last
                // non-null value of each column wins. A DBNull column leaves the field as it was,
                // including values kept from an earlier GET call.
                while (_SqlDataReader.Read())
                {
                    if (_SqlDataReader["LastPackageCreate_DATETIME"] != DBNull.Value)
                        Create_DATETIME = Convert.ToDateTime(_SqlDataReader["LastPackageCreate_DATETIME"]);

                    if (_SqlDataReader["DatabaseVersion"] != DBNull.Value)
                        PackageInfo.DatabaseInfo.VersionNumber = _SqlDataReader["DatabaseVersion"].ToString();

                    if (_SqlDataReader["DatabaseVersionDateTime"] != DBNull.Value)
                        PackageInfo.DatabaseInfo.VersionDateTime = Convert.ToDateTime(_SqlDataReader["DatabaseVersionDateTime"]);


                    // A stored folder is applied only if it still exists on this machine;
                    // otherwise FolderName and FullFolderName keep their previous values.
                    // DirectoryInfo supplies both the last path segment and the full path, so a
                    // stored C:\Pkg\Db gives FolderName Db and FullFolderName C:\Pkg\Db.
                    if (_SqlDataReader["DatabaseLastSelectedFolder"] != DBNull.Value)
                    {
                        string folder = _SqlDataReader["DatabaseLastSelectedFolder"].ToString();
                        if (!string.IsNullOrEmpty(folder) && Directory.Exists(folder))
                        {
                            DirectoryInfo dir = new DirectoryInfo(folder);

                            PackageInfo.DatabaseInfo.FolderName = dir.Name;
                            PackageInfo.DatabaseInfo.FullFolderName = dir.FullName;
                        }
                    }


                    if (_SqlDataReader["SoftwareVersion"] != DBNull.Value)
                        PackageInfo.SoftwareInfo.VersionNumber = _SqlDataReader["SoftwareVersion"].ToString();

                    if (_SqlDataReader["SoftwareVersionDateTime"] != DBNull.Value)
                        PackageInfo.SoftwareInfo.VersionDateTime = Convert.ToDateTime(_SqlDataReader["SoftwareVersionDateTime"]);

                    if (_SqlDataReader["SoftwareLastSelectedFolder"] != DBNull.Value)
                    {
                        string folder = _SqlDataReader["SoftwareLastSelectedFolder"].ToString();
                        if (!string.IsNullOrEmpty(folder) && Directory.Exists(folder))
                        {
                            DirectoryInfo dir = new DirectoryInfo(folder);

                            PackageInfo.SoftwareInfo.FolderName = dir.Name;
                            PackageInfo.SoftwareInfo.FullFolderName = dir.FullName;
                        }
                    }

                    // The components and license parts get only their folder fields from the row;
                    // their FileName and FullFileName are left untouched.
                    if (_SqlDataReader["CollectionComponentsLastSelectedFolder"] != DBNull.Value)
                    {
                        string folder = _SqlDataReader["CollectionComponentsLastSelectedFolder"].ToString();
                        if (!string.IsNullOrEmpty(folder) && Directory.Exists(folder))
                        {
                            DirectoryInfo dir = new DirectoryInfo(folder);

                            PackageInfo.ComponentsInfo.FolderName = dir.Name;
                            PackageInfo.ComponentsInfo.FullFolderName = dir.FullName;
                        }
                    }


                    if (_SqlDataReader["LicenseLastSelectedFolder"] != DBNull.Value)
                    {
                        string folder = _SqlDataReader["LicenseLastSelectedFolder"].ToString();
                        if (!string.IsNullOrEmpty(folder) && Directory.Exists(folder))
                        {
                            DirectoryInfo dir = new DirectoryInfo(folder);

                            PackageInfo.LicenseInfo.FolderName = dir.Name;
                            PackageInfo.LicenseInfo.FullFolderName = dir.FullName;
                        }
                    }

                    // The value goes into SavePackageFileFullName exactly as read, without
                    // checking that the path exists.
                    if (_SqlDataReader["SavePackageSelectedFolder"] != DBNull.Value)
                        SavePackageFileFullName = _SqlDataReader["SavePackageSelectedFolder"].ToString();
                }

                _SqlDataReader.Close();
            }
            finally
            {
                // The connection is closed even when reading throws; closing it closes the reader too.
                _SqlConnection.Close();
            }

            // Returns true only when the creation time and both version numbers are present; the
            // folder columns do not affect the result. A row with a date and a database version
            // but an empty software version gives false, even though PackageInfo was partly
            // filled.
            if (Create_DATETIME.HasValue &&
                !string.IsNullOrEmpty(PackageInfo.DatabaseInfo.VersionNumber) &&
                !string.IsNullOrEmpty(PackageInfo.SoftwareInfo.VersionNumber))
                return true;
            else
                return false;
        }

        /// <summary>
        /// Запись значений в UpdatePackage_History
        /// </summary>
        public void SAVE()
        {
            // SAVE catches nothing: connection or procedure errors propagate to the caller, and no
            // handler is raised.
            SqlConnection _SqlConnection = new SqlConnection(SQL_SqlConnectionStringBuilder.ConnectionString);
            SqlCommand _SqlCommand = new SqlCommand("SP_SET_UpdatePackage_History", _SqlConnection);
            _SqlCommand.CommandType = CommandType.StoredProcedure;

            // A VarChar size of -1 maps to varchar(max), so paths and version strings are not cut
            // short by the parameter size.
            _SqlCommand.Parameters.Add("@updateDatabase", SqlDbType.Bit);
            _SqlCommand.Parameters.Add("@DatabaseVersion", SqlDbType.VarChar, -1);
            _SqlCommand.Parameters.Add("@DatabaseVersionDateTime", SqlDbType.DateTime);
            _SqlCommand.Parameters.Add("@DatabaseLastSelectedFolder", SqlDbType.VarChar, -1);
            _SqlCommand.Parameters.Add("@uploadScriptFiles", SqlDbType.Bit);

            _SqlCommand.Parameters.Add("@updateSoftware", SqlDbType.Bit);
            _SqlCommand.Parameters.Add("@SoftwareVersion", SqlDbType.VarChar, -1);
            _SqlCommand.Parameters.Add("@SoftwareVersionDateTime", SqlDbType.DateTime);
            _SqlCommand.Parameters.Add("@SoftwareLastSelectedFolder", SqlDbType.VarChar, -1);
            _SqlCommand.Parameters.Add("@ClearBeforeUpdate", SqlDbType.Bit);
            _SqlCommand.Parameters.Add("@ModuleBuild", SqlDbType.Bit);
            _SqlCommand.Parameters.Add("@removeSoftwareFolders", SqlDbType.Bit);
            _SqlCommand.Parameters.Add("@removeSoftwareFiles", SqlDbType.Bit);

            _SqlCommand.Parameters.Add("@CollectionComponentsLastSelectedFolder", SqlDbType.VarChar, -1);
            _SqlCommand.Parameters.Add("@LicenseLastSelectedFolder", SqlDbType.VarChar, -1);
            _SqlCommand.Parameters.Add("@SavePackageSelectedFolder", SqlDbType.VarChar, -1);
            _SqlCommand.Parameters.Add("@PC_Name", SqlDbType.VarChar, -1);
            _SqlCommand.Parameters.Add("@Domain_Name", SqlDbType.VarChar, -1);
            _SqlCommand.Parameters.Add("@WI_UserName", SqlDbType.VarChar, -1);
            _SqlCommand.Parameters.Add("@PC_DATETIME", SqlDbType.DateTime);

            _SqlCommand.Parameters.Add("@UpdatePackageQualityTypes", SqlDbType.BigInt);

            // Nullable dates and empty folder strings are sent as DBNull, so the procedure
            // receives SQL NULL instead of an empty string.
            _SqlCommand.Parameters["@updateDatabase"].Value = PackageInfo.DatabaseInfo.update;
            _SqlCommand.Parameters["@DatabaseVersion"].Value = PackageInfo.DatabaseInfo.VersionNumber;
            if (PackageInfo.DatabaseInfo.VersionDateTime.HasValue)
                _SqlCommand.Parameters["@DatabaseVersionDateTime"].Value = PackageInfo.DatabaseInfo.VersionDateTime;
            else
                _SqlCommand.Parameters["@DatabaseVersionDateTime"].Value = DBNull.Value;
            if (!string.IsNullOrEmpty(PackageInfo.DatabaseInfo.FullFolderName))
                _SqlCommand.Parameters["@DatabaseLastSelectedFolder"].Value = PackageInfo.DatabaseInfo.FullFolderName;
            else
                _SqlCommand.Parameters["@DatabaseLastSelectedFolder"].Value = DBNull.Value;
            _SqlCommand.Parameters["@uploadScriptFiles"].Value = PackageInfo.DatabaseInfo.uploadScriptFiles;

            // The Software part's upload flag is what feeds @updateSoftware.
            _SqlCommand.Parameters["@updateSoftware"].Value = PackageInfo.SoftwareInfo.upload;
            _SqlCommand.Parameters["@SoftwareVersion"].Value = PackageInfo.SoftwareInfo.VersionNumber;
            if (PackageInfo.SoftwareInfo.VersionDateTime.HasValue)
                _SqlCommand.Parameters["@SoftwareVersionDateTime"].Value = PackageInfo.SoftwareInfo.VersionDateTime;
            else
                _SqlCommand.Parameters["@SoftwareVersionDateTime"].Value = DBNull.Value;
            if (!string.IsNullOrEmpty(PackageInfo.SoftwareInfo.FullFolderName))
                _SqlCommand.Parameters["@SoftwareLastSelectedFolder"].Value = PackageInfo.SoftwareInfo.FullFolderName;
            else
                _SqlCommand.Parameters["@SoftwareLastSelectedFolder"].Value = DBNull.Value;
            _SqlCommand.Parameters["@ClearBeforeUpdate"].Value = PackageInfo.SoftwareInfo.ClearBeforeUpdate;
            _SqlCommand.Parameters["@ModuleBuild"].Value = PackageInfo.SoftwareInfo.ModuleBuild;
            _SqlCommand.Parameters["@removeSoftwareFolders"].Value = PackageInfo.SoftwareInfo.RemoveFolders;
            _SqlCommand.Parameters["@removeSoftwareFiles"].Value = PackageInfo.SoftwareInfo.RemoveFiles;

            if (!string.IsNullOrEmpty(PackageInfo.ComponentsInfo.FullFolderName))
                _SqlCommand.Parameters["@CollectionComponentsLastSelectedFolder"].Value = PackageInfo.ComponentsInfo.FullFolderName;
            else
                _SqlCommand.Parameters["@CollectionComponentsLastSelectedFolder"].Value = DBNull.Value;
            if (!string.IsNullOrEmpty(PackageInfo.LicenseInfo.FullFolderName))
                _SqlCommand.Parameters["@LicenseLastSelectedFolder"].Value = PackageInfo.LicenseInfo.FullFolderName;
            else
                _SqlCommand.Parameters["@LicenseLastSelectedFolder"].Value = DBNull.Value;
            if (!string.IsNullOrEmpty(SavePackageFileFullName))
                _SqlCommand.Parameters["@SavePackageSelectedFolder"].Value = SavePackageFileFullName;
            else
                _SqlCommand.Parameters["@SavePackageSelectedFolder"].Value = DBNull.Value;
            // The machine, domain and user come from the current process environment; PC_DATETIME
            // is local time, not UTC.
            _SqlCommand.Parameters["@PC_Name"].Value = Environment.MachineName;
            _SqlCommand.Parameters["@Domain_Name"].Value = Environment.UserDomainName;
            _SqlCommand.Parameters["@WI_UserName"].Value = Environment.UserName;
            _SqlCommand.Parameters["@PC_DATETIME"].Value = DateTime.Now;

            // This runs before SAVE opens its own connection, so get_QualityTypeID first opens and
            // closes a second connection. An exception there stops SAVE before anything is
            // written.
            _SqlCommand.Parameters["@UpdatePackageQualityTypes"].Value = get_QualityTypeID();

            // The row count from ExecuteNonQuery is ignored; success simply means no exception was
            // thrown.
            try
            {
                _SqlConnection.Open();
                _SqlCommand.ExecuteNonQuery();
            }
            finally
            {
                _SqlConnection.Close();
            }
        }

        /// <summary>
        /// Looks up the ID of the quality type whose Text matches the fixed literal in the query,
        /// ignoring case because UPPER is applied to both sides; falls back to 1 when no usable ID
        /// is found.
        /// </summary>
        private int get_QualityTypeID()
        {
            SqlConnection _SqlConnection = new SqlConnection(SQL_SqlConnectionStringBuilder.ConnectionString);
            SqlCommand _SqlCommand = new SqlCommand(@"SELECT ID FROM UpdatePackageQualityTypes WHERE UPPER(Text) = UPPER('Тестируется') ORDER BY ID", _SqlConnection);
            _SqlCommand.CommandType = CommandType.Text;
            // -1 marks not found. The loop keeps overwriting this value, so the last row read
            // wins, and with ORDER BY ID that is the largest matching ID: rows with IDs 3 and 7
            // give 7.
            int UpdatePackageQualityTypes_ID = -1;
            int recordCount = 0;
            try
            {
                _SqlCommand.Connection.Open();
                SqlDataReader _SqlDataReader = _SqlCommand.ExecuteReader();

                if (_SqlDataReader.HasRows)
                {
                    while (_SqlDataReader.Read())
                    {
                        recordCount++;
                        if (_SqlDataReader["ID"] != DBNull.Value)
                        {
                            try
                            {
                                UpdatePackageQualityTypes_ID = Convert.ToInt32(_SqlDataReader["ID"]);
                            }
                            catch
                            {
                                // An ID that cannot be converted stops the loop and keeps the ID
                                // from the previous row, or -1 if it was the first row.
                                break;
                            }
                        }
                    }
                }

                _SqlDataReader.Close();
            }
            finally
            {
                _SqlCommand.Connection.Close();
            }

            // No rows, only NULL IDs, or a failed conversion on the first row all end here as 1; a
            // stored ID of -1 also maps to 1.
            if (UpdatePackageQualityTypes_ID == -1)
                return 1;
            else
                return UpdatePackageQualityTypes_ID;
        }
    }
}
