/*
 * Records the outcome of an update package run in a database by calling a stored procedure through
 * a private SQLExt instance. The constructor creates that instance and subscribes to its events,
 * which it passes on to handlers registered through SqlExt_RegisterEvent. Callers set the
 * connection builder, package, update GUID and user details, then call Save. Save reads the
 * request, skip and success flags of the package's database, software, license and components
 * sections to decide what each parameter reports.
 */
using System;
using System.Data.SqlClient;
using System.Data;

namespace UpdatePackage
{
    public class UpdateHistory
    {
        /// <summary>
        /// Both delegates share one signature; the nullable success flag and elapsed time let a
        /// handler receive progress messages that carry no outcome or timing.
        /// </summary>
        public delegate void UpdateHistory_Handler(String operationName, String operationMessage, bool? isSuccess, TimeSpan? timeElapsed);
        public delegate void SqlExt_Handler(String operationName, String operationMessage, bool? isSuccess, TimeSpan? timeElapsed);

        /// <summary>
        /// Created in the constructor, so the connection builder setter below can always pass its
        /// value on to it.
        /// </summary>
        private SQLExt sqlExt;

        SqlConnectionStringBuilder _UPDATE_SqlConnectionStringBuilder;
        public SqlConnectionStringBuilder UPDATE_SqlConnectionStringBuilder
        {
            get
            {
                return _UPDATE_SqlConnectionStringBuilder;
            }
            set
            {
                // Also pushed into sqlExt, so the command that Save creates runs against this
                // connection; set it before calling Save.
                _UPDATE_SqlConnectionStringBuilder = value;

                sqlExt.Current_SqlConnectionStringBuilder = value;
            }
        }

        /// <summary>
        /// Must be set before Save, which reads its DatabaseInfo, SoftwareInfo, LicenseInfo and
        /// ComponentsInfo sections without checking for null.
        /// </summary>
        private Package packageInfo;
        public Package PackageInfo
        {
            set
            {
                packageInfo = value;
            }
            get
            {
                return packageInfo;
            }
        }

        Guid update_GUID;
        public Guid Update_GUID
        {
            get
            {
                return update_GUID;
            }
            set
            {
                update_GUID = value;
            }
        }


        int currentUserID;
        public int CurrentUserID
        {
            get
            {
                return currentUserID;
            }
            set
            {
                currentUserID = value;
            }
        }

        String currentUserName;
        public String CurrentUserName
        {
            get
            {
                return currentUserName;
            }
            set
            {
                currentUserName = value;
            }
        }



        private UpdateHistory_Handler UpdateHistory_ListOfHandlers;
        private SqlExt_Handler SqlExt_ListOfHandlers;

        public UpdateHistory()
        {
            sqlExt = new SQLExt();

            // Every event raised by sqlExt goes through OnSqlExtEvent to the handlers registered
            // with SqlExt_RegisterEvent.
            sqlExt.SQLExt_RegisterEvent(new SQLExt.SQLExt_Handler(OnSqlExtEvent));
        }

        public void UpdateHistory_RegisterEvent(UpdateHistory_Handler methodToCall)
        {
            // Delegates combine with +=, so registering the same method twice makes it run twice
            // per event.
            UpdateHistory_ListOfHandlers += methodToCall;
        }

        private void OnUpdateHistoryEvent(String operationName, String operationMessage, bool? isSuccess, TimeSpan? timeElapsed)
        {
            if (UpdateHistory_ListOfHandlers != null)
                UpdateHistory_ListOfHandlers(operationName, operationMessage, isSuccess, timeElapsed);
        }

        public void SqlExt_RegisterEvent(SqlExt_Handler methodToCall)
        {
            SqlExt_ListOfHandlers += methodToCall;
        }

        private void OnSqlExtEvent(String operationName, String operationMessage, bool? isSuccess, TimeSpan? timeElapsed)
        {
            // A null delegate means no handler is registered, so the event is dropped.
            if (SqlExt_ListOfHandlers != null)
                SqlExt_ListOfHandlers(operationName, operationMessage, isSuccess, timeElapsed);
            
        }

        public bool Save()
        {
            SqlCommand command = sqlExt.CreateSqlCommand(CommandType.StoredProcedure, "SP_setUpdateHistory");

            command.Parameters.Add("@Update_GUID", SqlDbType.UniqueIdentifier);

            command.Parameters.Add("@updateDatabase", SqlDbType.Bit);
            // A size of -1 declares the parameter as varchar(max).
            command.Parameters.Add("@DatabaseVersion", SqlDbType.VarChar, -1);
            command.Parameters.Add("@DatabaseVersionDate", SqlDbType.DateTime);
            command.Parameters.Add("@uploadScriptFiles", SqlDbType.Bit);
            
            command.Parameters.Add("@uploadSoftware", SqlDbType.Bit);
            command.Parameters.Add("@SoftwareVersion", SqlDbType.VarChar, -1);
            command.Parameters.Add("@SoftwareVersionDateTime", SqlDbType.DateTime);
            command.Parameters.Add("@removeSoftwareFolders", SqlDbType.Bit);
            command.Parameters.Add("@removeSoftwareFiles", SqlDbType.Bit);
            command.Parameters.Add("@ClearBeforeUpdate", SqlDbType.Bit);
            command.Parameters.Add("@ModuleBuild", SqlDbType.Bit);
            
            command.Parameters.Add("@updateLicense", SqlDbType.Bit);

            command.Parameters.Add("@uploadComponents", SqlDbType.Bit);

            command.Parameters.Add("@USER_MODIFY", SqlDbType.BigInt);
            command.Parameters.Add("@SQL_UserName", SqlDbType.VarChar, -1);
            command.Parameters.Add("@PC_Name", SqlDbType.VarChar, -1);
            command.Parameters.Add("@Domain_Name", SqlDbType.VarChar, -1);
            command.Parameters.Add("@WI_UserName", SqlDbType.VarChar, - 1);
            command.Parameters.Add("@PC_DATETIME", SqlDbType.DateTime);

            command.Parameters["@Update_GUID"].Value = update_GUID;


            // True only when the database update was requested, not skipped and succeeded; for
            // example update true, skip false, updateSuccess false gives false.
            if (packageInfo.DatabaseInfo.update && !packageInfo.DatabaseInfo.skip && packageInfo.DatabaseInfo.updateSuccess)
                command.Parameters["@updateDatabase"].Value = true;
            else
                command.Parameters["@updateDatabase"].Value = false;

            // The version number is sent whatever the outcome, unlike the date below.
            command.Parameters["@DatabaseVersion"].Value = packageInfo.DatabaseInfo.VersionNumber;

            // The version date is sent only for a successful, unskipped update; in every other
            // case, including a missing date, the column gets DBNull.
            if (packageInfo.DatabaseInfo.update && !packageInfo.DatabaseInfo.skip && packageInfo.DatabaseInfo.updateSuccess)
            {
                if (packageInfo.DatabaseInfo.VersionDateTime.HasValue)
                    command.Parameters["@DatabaseVersionDate"].Value = packageInfo.DatabaseInfo.VersionDateTime;
                else
                    command.Parameters["@DatabaseVersionDate"].Value = DBNull.Value;
            }
            else
                command.Parameters["@DatabaseVersionDate"].Value = DBNull.Value;


            // Unlike the other sections, the script upload flag checks only request and success,
            // with no skip flag.
            if (packageInfo.DatabaseInfo.uploadScriptFiles && packageInfo.DatabaseInfo.uploadScriptFilesSuccess)
                command.Parameters["@uploadScriptFiles"].Value = true;
            else
                command.Parameters["@uploadScriptFiles"].Value = false;


            if (packageInfo.SoftwareInfo.upload && !packageInfo.SoftwareInfo.skip && packageInfo.SoftwareInfo.uploadSuccess)
                command.Parameters["@uploadSoftware"].Value = true;
            else
                command.Parameters["@uploadSoftware"].Value = false;

            command.Parameters["@SoftwareVersion"].Value = packageInfo.SoftwareInfo.VersionNumber;

            if (packageInfo.SoftwareInfo.upload && !packageInfo.SoftwareInfo.skip && packageInfo.SoftwareInfo.uploadSuccess)
            {
                if (packageInfo.SoftwareInfo.VersionDateTime.HasValue)
                    command.Parameters["@SoftwareVersionDateTime"].Value = packageInfo.SoftwareInfo.VersionDateTime;
                else
                    command.Parameters["@SoftwareVersionDateTime"].Value = DBNull.Value;

                // ClearBeforeUpdate and ModuleBuild are reported only when the software upload
                // succeeded; otherwise both go to the database as DBNull.
                command.Parameters["@ClearBeforeUpdate"].Value = packageInfo.SoftwareInfo.ClearBeforeUpdate;
                command.Parameters["@ModuleBuild"].Value = packageInfo.SoftwareInfo.ModuleBuild;
            }

            else
            {
                command.Parameters["@SoftwareVersionDateTime"].Value = DBNull.Value;
                command.Parameters["@ClearBeforeUpdate"].Value = DBNull.Value;
                command.Parameters["@ModuleBuild"].Value = DBNull.Value;
            }

            // The remove flags are sent as set on the package, regardless of whether the upload
            // ran or succeeded.
            command.Parameters["@removeSoftwareFolders"].Value = packageInfo.SoftwareInfo.RemoveFolders;
            command.Parameters["@removeSoftwareFiles"].Value = packageInfo.SoftwareInfo.RemoveFiles;


            // License and components follow the same rule as the database flag: requested, not
            // skipped and successful.
            if (packageInfo.LicenseInfo.update && !packageInfo.LicenseInfo.skip && packageInfo.LicenseInfo.updateSuccess)
                command.Parameters["@updateLicense"].Value = true;
            else
                command.Parameters["@updateLicense"].Value = false;

            if (packageInfo.ComponentsInfo.upload && !packageInfo.ComponentsInfo.skip && packageInfo.ComponentsInfo.uploadSuccess)
                command.Parameters["@uploadComponents"].Value = true;
            else
                command.Parameters["@uploadComponents"].Value = false;

            command.Parameters["@USER_MODIFY"].Value = currentUserID;
            command.Parameters["@SQL_UserName"].Value = currentUserName;
            // Machine, domain and Windows user name come from the process running Save, not from
            // the SQL login.
            command.Parameters["@PC_Name"].Value = Environment.MachineName;
            command.Parameters["@Domain_Name"].Value = Environment.UserDomainName;
            command.Parameters["@WI_UserName"].Value = Environment.UserName;
            // Local time of this machine; the server's clock plays no part in this value.
            command.Parameters["@PC_DATETIME"].Value = DateTime.Now;

            // The result of ExecuteNonQuery_ControlConnection is returned as it is.
            if (sqlExt.ExecuteNonQuery_ControlConnection(command))
                return true;
            else
                return false;
        }
            
        



    }
}
