/*
 * Uploads an update package's program files and folders into a database through stored procedures,
 * and can read a single stored file back to disk. Upload is the entry point: it checks the package
 * flags and then runs backup, excess-files control and optional clearing, each as its own
 * committed transaction. It then calls updateSoftware, which adds new folders and files and then
 * removes folders and files, one transaction per batch, committed only when every item in that
 * batch succeeded. All database work goes through one shared SQLExt instance, which gets its
 * connection string and timeout from this class's property setters, so those must be set before
 * any operation runs. Results and progress go out through four handler chains, and the overall
 * progress counters are shared across all batches of one updateSoftware run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data.SqlClient;
using System.Data;
using System.IO;
using Ionic.Zip;
using System.Diagnostics;

namespace UpdatePackage
{
    /// <summary>
    /// PackageInfo, Update_GUID and CurrentUserID are read each time an operation runs, not
    /// captured once, so changing them between calls changes what the next call sends to the
    /// server.
    /// </summary>
    public class SoftwareFiles
    {
        /// <summary>
        /// A null isSuccess marks an operation that is starting or was not needed, and true or
        /// false is its final result; timeElapsed is null when no timing applies, as in the start
        /// notices.
        /// </summary>
        public delegate void Software_Handler(string operationName, string operationMessage, bool? isSuccess, TimeSpan? timeElapsed);
        /// <summary>
        /// The total progress spans every batch of one updateSoftware run, while the step progress
        /// restarts at zero for each batch, so a listener sees two bars that move together but
        /// reset at different times.
        /// </summary>
        public delegate void ProgressTotal_Handler(int maximum, int value);
        public delegate void ProgressStep_Handler(int maximum, int value);
        /// <summary>
        /// Receives the messages SQLExt raises itself, relayed unchanged by OnSqlExtEvent, so
        /// callers can subscribe here without holding the SQLExt object.
        /// </summary>
        public delegate void SqlExt_Handler(string operationName, string operationMessage, bool? isSuccess, TimeSpan? timeElapsed);

        /// <summary>
        /// Passed to Directory.GetFiles and Directory.GetDirectories by the GET_ methods; neither
        /// mask narrows the results by name.
        /// </summary>
        private const string Files_searchMask = "*.*";
        private const string Folders_searchMask = "*";

        /// <summary>
        /// Created once in the constructor and used by every database call; the connection string
        /// and timeout reach it only through the UPDATE_SqlConnectionStringBuilder and
        /// SqlCommandTimeout setters.
        /// </summary>
        private SQLExt sqlExt;

        /// <summary>
        /// In the code this flag suppresses only the start notices and the success notice of
        /// getFileBinary; per-item success and failure results are raised whatever its value.
        /// </summary>
        private bool reportOnlyError;       // не выводить результаты выполнения отдельных операций, выводить только ошибки,

        /// <summary>
        /// Must be set before Upload, because Upload and the batch methods dereference
        /// packageInfo.SoftwareInfo without a null check.
        /// </summary>
        private Package packageInfo;

        private Guid update_GUID;

        /// <summary>
        /// Handler chains combined with +=, so several subscribers can listen and the same method
        /// registered twice is called twice; there is no way to unregister.
        /// </summary>
        private Software_Handler Software_ListOfHandlers;
        /// <summary>
        /// Reset only by updateSoftware, and each batch adds its item count to the maximum before
        /// its loop. Example: 3 new folders and then 5 files give a maximum of 3 with values 1..3,
        /// after which the maximum grows to 8 and the value continues from 4 to 8.
        /// </summary>
        private int progressTotalMaximum;
        private int progressTotalValue;
        private ProgressTotal_Handler ProgressTotal_ListOfHandlers;
        private ProgressStep_Handler ProgressStep_ListOfHandlers;
        private SqlExt_Handler SqlExt_ListOfHandlers;

        /// <summary>
        /// Kept here so the getter can return it; the value that commands actually use is the copy
        /// set on sqlExt by the setter.
        /// </summary>
        private int? sqlCommandTimeout;

        private SqlConnectionStringBuilder _UPDATE_SqlConnectionStringBuilder;

        private int currentUserID;
        
        /// <summary>
        /// Filled and overwritten by the GET_ methods; each call replaces the whole array, and
        /// GET_Software_Version_DateTime relies on Files right after filling it.
        /// </summary>
        public string[] Folders;
        public string[] Files;

        /// <summary>
        /// Defaults to reporting only errors and subscribes once to SQLExt; later
        /// SqlExt_RegisterEvent calls still take effect, because OnSqlExtEvent reads the handler
        /// chain at the moment it fires.
        /// </summary>
        public SoftwareFiles()
        {
            this.reportOnlyError = true;

            sqlExt = new SQLExt();
            sqlExt.SQLExt_RegisterEvent(new SQLExt.SQLExt_Handler(this.OnSqlExtEvent));
        }

        public bool ReportOnlyError
        {
            get
            {
                return this.reportOnlyError;
            }

            set
            {
                this.reportOnlyError = value;
            }
        }

        public Package PackageInfo
        {
            get
            {
                return this.packageInfo;
            }

            set
            {
                this.packageInfo = value;
            }
        }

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

        /// <summary>
        /// Registration methods only add to a chain; the On… methods below read the chain at call
        /// time, so a handler registered mid-operation receives the events raised after that point.
        /// </summary>
        public void Software_RegisterEvent(Software_Handler methodToCall)
        {
            Software_ListOfHandlers += methodToCall;
        }

        private void OnSoftwareEvent(string operationName, string operationMessage, bool? isSuccess, TimeSpan? timeElapsed)
        {
            // The null check is needed because a chain with no subscribers is null, and invoking
            // it would throw NullReferenceException.
            if (Software_ListOfHandlers != null) Software_ListOfHandlers(operationName, operationMessage, isSuccess, timeElapsed);
        }

        public void ProgressTotal_RegisterEvent(ProgressTotal_Handler methodToCall)
        {
            ProgressTotal_ListOfHandlers += methodToCall;
        }
        private void OnProgressTotalEvent(int maximum, int value)
        {
            if (ProgressTotal_ListOfHandlers != null) ProgressTotal_ListOfHandlers(maximum, value);
        }

        public void ProgressStep_RegisterEvent(ProgressStep_Handler methodToCall)
        {
            ProgressStep_ListOfHandlers += methodToCall;
        }
        private void OnProgressStepEvent(int maximum, int value)
        {
            if (ProgressStep_ListOfHandlers != null) ProgressStep_ListOfHandlers(maximum, value);
        }

        public void SqlExt_RegisterEvent(SqlExt_Handler methodToCall)
        {
            SqlExt_ListOfHandlers += methodToCall;
        }
        private void OnSqlExtEvent(string operationName, string operationMessage, bool? isSuccess, TimeSpan? timeElapsed)
        {
            if (SqlExt_ListOfHandlers != null) SqlExt_ListOfHandlers(operationName, operationMessage, isSuccess, timeElapsed);
        }

        public int? SqlCommandTimeout
        {
            get
            {
                return sqlCommandTimeout;
            }
            set
            {
                sqlCommandTimeout = value;
                // Forwarding to sqlExt makes the new timeout apply to commands that sqlExt creates
                // from now on.
                sqlExt.SqlCommandTimeout = value;
            }
        }

        public SqlConnectionStringBuilder UPDATE_SqlConnectionStringBuilder
        {
            get
            {
                return _UPDATE_SqlConnectionStringBuilder;
            }
            set
            {
                _UPDATE_SqlConnectionStringBuilder = value;
                // Forwarded to sqlExt, which builds every connection this class uses, so setting
                // only the field would leave sqlExt without this connection string.
                sqlExt.Current_SqlConnectionStringBuilder = value;
            }
        }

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

        /// <summary>
        /// Returns true both when the work succeeds and when no work is needed. The steps run in a
        /// fixed order: backup, excess-files control, optional clear, then updateSoftware. The
        /// first failing step returns false and the later ones do not run, while steps already
        /// committed are not undone.
        /// </summary>
        public bool Upload()
        {
            string operationName = "Обновление программы";

            // A package with no program files finishes here with success and never opens a
            // connection.
            if (!packageInfo.SoftwareInfo.upload)
            {
                OnSoftwareEvent(operationName, "Не требуется. Файлы программы не входят в пакет обновления", true, null);
                return true;
            }

            // Reaching this point means upload is already true, so only skip decides; choosing
            // skip also counts as success.
            if (packageInfo.SoftwareInfo.upload && packageInfo.SoftwareInfo.skip)
            {
                OnSoftwareEvent(operationName, "Не требуется. Выбрано пропустить загрузку файлов программы", true, null);

                return true;
            }

            // One stopwatch times the three preparation steps and is reset before each, so every
            // reported elapsed time belongs to a single step.
            Stopwatch stopwatch = new Stopwatch();

            stopwatch.Start();
            operationName = "Резервное копирование файлов";
            OnSoftwareEvent(operationName, "", null, null);
            if (backupFiles())
            {
                OnSoftwareEvent(operationName, "", true, stopwatch.Elapsed);

                operationName = "Контроль избыточности файлов программы резервной копии";
                OnSoftwareEvent(operationName, "", null, null);
                stopwatch.Reset(); stopwatch.Start();
                // Runs only after a successful backup; a failure here returns false before
                // anything is cleared or uploaded.
                if (excessFilesControl())
                {
                    OnSoftwareEvent(operationName, "", true, stopwatch.Elapsed);
                }
                else
                {
                    OnSoftwareEvent(operationName, "", false, stopwatch.Elapsed);
                    return false;
                }
                stopwatch.Stop();

                operationName = "Очистка файлов";
                OnSoftwareEvent(operationName, "", null, null);
                // Clearing runs only for a non-module build that asks for it; for example,
                // ModuleBuild true skips clearing even when ClearBeforeUpdate is true, and the
                // step is reported as not required with a null result.
                if (!packageInfo.SoftwareInfo.ModuleBuild && packageInfo.SoftwareInfo.ClearBeforeUpdate)
                {
                    stopwatch.Reset(); stopwatch.Start();
                    if (clearBeforeUpdate())
                    {
                        OnSoftwareEvent(operationName, "", true, stopwatch.Elapsed);
                    }
                    else
                    {
                        OnSoftwareEvent(operationName, "", false, stopwatch.Elapsed);
                        return false;
                    }
                    stopwatch.Stop();
                }
                else
                {
                    OnSoftwareEvent(operationName, "Не требуется", null, null);
                }

                // updateSoftware reports its own per-batch results, so no overall event is raised
                // here.
                if (updateSoftware()) return true; else return false;
            }
            else
            {
                // A failed backup stops Upload before excess control, clearing or upload; the
                // elapsed time covers the backup alone.
                OnSoftwareEvent(operationName, "", false, stopwatch.Elapsed);
                return false;
            }
        }

        /// <summary>
        /// Runs a stored procedure with no parameters inside the transaction carried by the
        /// command, commits on success and rolls back otherwise, then closes the connection. A null
        /// command returns false without any event from this method, and Upload then reports the
        /// step as failed.
        /// </summary>
        private bool backupFiles()
        {
            SqlCommand cmd = sqlExt.CreateSqlCommand_WithTransaction(CommandType.StoredProcedure, "SP_backupCurrentFiles");
            if (cmd == null) return false;

            bool result = false;
            if (sqlExt.ExecuteNonQuery(cmd))
            {
                cmd.Transaction.Commit();
                result = true;
            }
            else
            {
                cmd.Transaction.Rollback();
                result = false;
            }
            sqlExt.SqlConnection_Close(cmd.Connection);

            return result;
        }

        /// <summary>
        /// Same commit-or-rollback pattern as backupFiles with a different procedure; Upload calls
        /// it only after a successful backup.
        /// </summary>
        private bool excessFilesControl()
        {
            SqlCommand cmd = sqlExt.CreateSqlCommand_WithTransaction(CommandType.StoredProcedure, "SP_excessSoftwareFilesControl");
            if (cmd == null) return false;

            bool result = false;
            if (sqlExt.ExecuteNonQuery(cmd))
            {
                cmd.Transaction.Commit();
                result = true;
            }
            else
            {
                cmd.Transaction.Rollback();
                result = false;
            }
            sqlExt.SqlConnection_Close(cmd.Connection);

            return result;
        }

        /// <summary>
        /// Same pattern again; Upload calls it only when the package is not a module build and asks
        /// to clear first.
        /// </summary>
        private bool clearBeforeUpdate()
        {
            SqlCommand cmd = sqlExt.CreateSqlCommand_WithTransaction(CommandType.StoredProcedure, "SP_clearBeforeUpdate");
            if (cmd == null) return false;

            bool result = false;
            if (sqlExt.ExecuteNonQuery(cmd))
            {
                cmd.Transaction.Commit();
                result = true;
            }
            else
            {
                cmd.Transaction.Rollback();
                result = false;
            }
            sqlExt.SqlConnection_Close(cmd.Connection);

            return result;

        }

        /// <summary>
        /// Resets the shared progress counters, then runs the four batches in a fixed order: add
        /// folders, add files, delete folders, delete files. Each batch commits on its own, so if a
        /// later batch fails, the earlier ones stay applied. uploadSuccess is set only when all
        /// four return true.
        /// </summary>
        private bool updateSoftware()
        {
            progressTotalMaximum = 0;
            progressTotalValue = 0;

            if (!uploadFolders()) return false;
            if (!uploadFiles()) return false;

            if (!deleteFolders()) return false;
            if (!deleteFiles()) return false;

            packageInfo.SoftwareInfo.uploadSuccess = true;

            return true;
        }

        /// <summary>
        /// Reads the FolderName column of every row the procedure returns. If the connection cannot
        /// be opened or no reader comes back, the list is empty, and Set_uploadFolders_List then
        /// treats every package folder as new.
        /// </summary>
        private List<string> Get_serverFolders_List()
        {
            List<string> result = new List<string>();

            SqlCommand cmd = sqlExt.CreateSqlCommand(CommandType.StoredProcedure, "SP_getFolders");
            if (!sqlExt.SqlConnection_Open(cmd.Connection)) return result;

            SqlDataReader dataReader = sqlExt.ExecureReader(cmd);
            if (dataReader != null)
            {
                while (dataReader.Read())
                {
                    result.Add(dataReader["FolderName"].ToString());
                }
                dataReader.Close();
            }
            sqlExt.SqlConnection_Close(cmd.Connection);

            return result;
        }

        /// <summary>
        /// Keeps only the package folders the server does not already report. List.Contains
        /// compares strings exactly and case-sensitively, so a server folder bin does not stop a
        /// package folder Bin from being sent, and a duplicate in AddFolders_List is sent twice.
        /// </summary>
        private List<string> Set_uploadFolders_List()
        {
            List<string> uploadFolders_List = new List<string>();

            List<string> serverFolders_List = Get_serverFolders_List();

            foreach (string folder in packageInfo.SoftwareInfo.AddFolders_List)
            {
                if (!serverFolders_List.Contains(folder)) uploadFolders_List.Add(folder);
            }
            return uploadFolders_List;
        }

        /// <summary>
        /// Sends each new folder through one reused command and transaction, changing only the
        /// parameter value each time. The loop does not stop at a failure, so every folder is tried
        /// and reported, and the transaction is committed only if all of them succeeded.
        /// </summary>
        private bool uploadFolders()
        {
            string operationName = "загрузка каталогов";

            List<string> uploadFolders_List = Set_uploadFolders_List();

            // With nothing new to add, the method succeeds without an event and adds nothing to
            // the progress maximum.
            if (uploadFolders_List.Count == 0) return true;

            Stopwatch stopwatch = new Stopwatch();
            stopwatch.Start();

            int uploadFolderSuccess_Count = 0;

            SqlCommand cmd = sqlExt.CreateSqlCommand_WithTransaction(CommandType.StoredProcedure, "SP_uploadFolder");
            // A null command returns false without any event from this method, which makes
            // updateSoftware stop before the files batch.
            if (cmd == null) return false;
            // Size -1 declares the parameter as varchar(max), so folder names of any length are
            // sent whole.
            cmd.Parameters.Add("@FolderName", SqlDbType.VarChar, -1);

            // отображение хода выполнения
            progressTotalMaximum += uploadFolders_List.Count;

            int progressStepMaximum = uploadFolders_List.Count;
            int progressStepValue = 0;
            Stopwatch stopwatch_step = new Stopwatch();
            stopwatch_step.Start();

            foreach (var item in uploadFolders_List)
            {
                stopwatch_step.Reset(); stopwatch_step.Start();

                // The start notice is optional, but the result notice for the item below is raised
                // whatever reportOnlyError is.
                if (!reportOnlyError) OnSoftwareEvent(operationName, MsgExtFunc.GetInBrackets(item), null, null);
                cmd.Parameters["@FolderName"].Value = item;
                if (sqlExt.ExecuteNonQuery(cmd))
                {
                    OnSoftwareEvent(operationName, MsgExtFunc.GetInBrackets(item), true, stopwatch_step.Elapsed);
                    uploadFolderSuccess_Count++;
                }
                else
                {
                    OnSoftwareEvent(operationName, MsgExtFunc.GetInBrackets(item), false, stopwatch_step.Elapsed);
                }

                stopwatch_step.Stop();

                // отображение хода выполнения
                OnProgressTotalEvent(progressTotalMaximum, ++progressTotalValue);
                OnProgressStepEvent(progressStepMaximum, ++progressStepValue);
            }

            // Example: 4 folders with 3 accepted gives a rollback, a message reading 3 of 4 with a
            // false result, and a false return, so no files are uploaded afterwards.
            if (uploadFolderSuccess_Count == uploadFolders_List.Count)
            {
                cmd.Transaction.Commit(); sqlExt.SqlConnection_Close(cmd.Connection);
                stopwatch.Stop();
                OnSoftwareEvent(operationName, "загружено " + uploadFolderSuccess_Count.ToString() + " из " + uploadFolders_List.Count.ToString(), true, stopwatch.Elapsed);
                return true;
            }
            else
            {
                cmd.Transaction.Rollback(); sqlExt.SqlConnection_Close(cmd.Connection);
                stopwatch.Stop();
                OnSoftwareEvent(operationName, "загружено " + uploadFolderSuccess_Count.ToString() + " из " + uploadFolders_List.Count.ToString(), false, stopwatch.Elapsed);
                return false;
            }
        }

        /// <summary>
        /// Takes AddFiles_List as given, without comparing it against the server as uploadFolders
        /// does. Name, write time, length and Hash come from each FileInfoExt, while the bytes are
        /// read from FullName when the file is sent; unlike uploadFile, the hash is not recomputed
        /// from those bytes.
        /// </summary>
        private bool uploadFiles()
        {
            string operationName = "загрузка файлов";

            List<FileInfoExt> uploadFiles_List = packageInfo.SoftwareInfo.AddFiles_List;

            if (uploadFiles_List.Count == 0) return true;

            Stopwatch stopwatch = new Stopwatch();
            stopwatch.Start();

            int uploadFilesSuccess_Count = 0;

            SqlCommand cmd = sqlExt.CreateSqlCommand_WithTransaction(CommandType.StoredProcedure, "SP_uploadFile");
            if (cmd == null) return false;
            cmd.Parameters.Add("@FileName", SqlDbType.VarChar, -1);
            cmd.Parameters.Add("@FileLastWriteTime", SqlDbType.DateTime);
            cmd.Parameters.Add("@FileLength", SqlDbType.BigInt);
            cmd.Parameters.Add("@FileHash", SqlDbType.VarChar, -1);
            // Size -1 makes the parameter varbinary(max), so the whole file content is sent in one
            // value.
            cmd.Parameters.Add("@FileBinary", SqlDbType.VarBinary, -1);
            cmd.Parameters.Add("@USER_MODIFY", SqlDbType.BigInt);
            cmd.Parameters.Add("@Update_GUID", SqlDbType.UniqueIdentifier);

            // отображение хода выполнения
            progressTotalMaximum += uploadFiles_List.Count;

            int progressStepMaximum = uploadFiles_List.Count;
            int progressStepValue = 0;
            Stopwatch stopwatch_step = new Stopwatch();
            stopwatch_step.Start();

            int i = 0;
            // Every file is attempted even after a failure, because the commit decision is made
            // once, after the loop.
            while (i < uploadFiles_List.Count)
            {
                stopwatch_step.Reset(); stopwatch_step.Start();

                if (!reportOnlyError) OnSoftwareEvent(operationName, MsgExtFunc.GetInBrackets(uploadFiles_List[i].Name), null, null);
                byte[] fileBytes = FileHashAndBytes.GetFileBytes(uploadFiles_List[i].FullName);
                // A file whose bytes cannot be read counts as failed because the success count is
                // not raised, so the whole batch will be rolled back at the end.
                if (fileBytes == null)
                {
                    OnSoftwareEvent(operationName, MsgExtFunc.GetInBrackets(uploadFiles_List[i].Name), false, stopwatch_step.Elapsed);
                }
                else
                {
                    cmd.Parameters["@FileName"].Value = uploadFiles_List[i].Name;
                    cmd.Parameters["@FileLastWriteTime"].Value = uploadFiles_List[i].LastWriteTime;
                    cmd.Parameters["@FileLength"].Value = uploadFiles_List[i].Length;
                    cmd.Parameters["@FileHash"].Value = uploadFiles_List[i].Hash;
                    cmd.Parameters["@FileBinary"].Value = fileBytes;

                    cmd.Parameters["@USER_MODIFY"].Value = currentUserID;

                    cmd.Parameters["@Update_GUID"].Value = update_GUID;

                    if (sqlExt.ExecuteNonQuery(cmd))
                    {
                        OnSoftwareEvent(operationName, MsgExtFunc.GetInBrackets(uploadFiles_List[i].Name), true, stopwatch_step.Elapsed);
                        uploadFilesSuccess_Count++;
                    }
                    else
                    {
                        OnSoftwareEvent(operationName, MsgExtFunc.GetInBrackets(uploadFiles_List[i].Name), false, stopwatch_step.Elapsed);
                    }

                    stopwatch_step.Stop();

                    // отображение хода выполнения
                    OnProgressTotalEvent(progressTotalMaximum, ++progressTotalValue);
                    OnProgressStepEvent(progressStepMaximum, ++progressStepValue);
                }
                i++;
            }

            // Commits only if every file was accepted; one failed file rolls back all the files in
            // this batch.
            if (uploadFilesSuccess_Count == uploadFiles_List.Count)
            {
                cmd.Transaction.Commit(); sqlExt.SqlConnection_Close(cmd.Connection);
                stopwatch.Stop();
                OnSoftwareEvent(operationName, "загружено " + uploadFilesSuccess_Count.ToString() + " из " + uploadFiles_List.Count.ToString(), true, stopwatch.Elapsed);
                return true;
            }
            else
            {
                cmd.Transaction.Rollback(); sqlExt.SqlConnection_Close(cmd.Connection);
                stopwatch.Stop();
                OnSoftwareEvent(operationName, "загружено " + uploadFilesSuccess_Count.ToString() + " из " + uploadFiles_List.Count.ToString(), false, stopwatch.Elapsed);
                return false;
            }
        }

        /// <summary>
        /// Uploads one file under a stored name of the caller's choice, with no transaction. Write
        /// time and length come from the source file, and the hash is computed from the bytes
        /// actually read. A null argument throws at Trim instead of returning false.
        /// </summary>
        public bool uploadFile(string SourceFileFullName, string DestFileName)
        {
            string operationName = "загрузка файла";

            // Trim makes whitespace-only names fail here too, before the file system is checked.
            if (String.IsNullOrEmpty(SourceFileFullName.Trim())) return false;
            if (String.IsNullOrEmpty(DestFileName.Trim())) return false;
            if (!File.Exists(SourceFileFullName)) return false;

            if (!reportOnlyError) OnSoftwareEvent(operationName, MsgExtFunc.GetInBrackets(SourceFileFullName), null, null);

            FileInfo currentFile = new FileInfo(SourceFileFullName);

            SqlCommand cmd = sqlExt.CreateSqlCommand(CommandType.StoredProcedure, "SP_uploadFile");
            cmd.Parameters.Add("@FileName", SqlDbType.VarChar, -1);
            cmd.Parameters.Add("@FileLastWriteTime", SqlDbType.DateTime);
            cmd.Parameters.Add("@FileLength", SqlDbType.BigInt);
            cmd.Parameters.Add("@FileHash", SqlDbType.VarChar, -1);
            cmd.Parameters.Add("@FileBinary", SqlDbType.VarBinary, -1);
            cmd.Parameters.Add("@USER_MODIFY", SqlDbType.BigInt);
            cmd.Parameters.Add("@Update_GUID", SqlDbType.UniqueIdentifier);

            Stopwatch stopwatch = new Stopwatch();

            stopwatch.Start();
            byte[] fileBytes = FileHashAndBytes.GetFileBytes(SourceFileFullName);
            // An unreadable file is reported with the time spent so far and returns false before
            // anything is sent.
            if (fileBytes == null)
            {
                OnSoftwareEvent(operationName, MsgExtFunc.GetInBrackets(SourceFileFullName), false, stopwatch.Elapsed);
                return false;
            }

            cmd.Parameters["@FileName"].Value = DestFileName;
            cmd.Parameters["@FileLastWriteTime"].Value = currentFile.LastWriteTime;
            cmd.Parameters["@FileLength"].Value = currentFile.Length;
            cmd.Parameters["@FileHash"].Value = FileHashAndBytes.GetFileHash(fileBytes);
            cmd.Parameters["@FileBinary"].Value = fileBytes;

            cmd.Parameters["@USER_MODIFY"].Value = currentUserID;

            cmd.Parameters["@Update_GUID"].Value = update_GUID;


            // Success is decided only by ExecuteNonQuery_ControlConnection, and the result is
            // reported with the full source path, not the stored name.
            if (sqlExt.ExecuteNonQuery_ControlConnection(cmd))
            {
                stopwatch.Stop();
                OnSoftwareEvent(operationName, MsgExtFunc.GetInBrackets(SourceFileFullName), true, stopwatch.Elapsed);
                return true;
            }
            else
            {
                stopwatch.Stop();
                OnSoftwareEvent(operationName, MsgExtFunc.GetInBrackets(SourceFileFullName), false, stopwatch.Elapsed);
                return false;
            }
        }

        /// <summary>
        /// Same all-or-nothing batch pattern as uploadFolders, but the list is taken straight from
        /// RemoveFolders_List without checking what exists on the server.
        /// </summary>
        private bool deleteFolders()
        {
            string operationName = "удаление каталогов";

            if (packageInfo.SoftwareInfo.RemoveFolders_List.Count == 0) return true;

            Stopwatch stopwatch = new Stopwatch();
            stopwatch.Start();

            int deleteFoldersSuccess_Count = 0;

            SqlCommand cmd = sqlExt.CreateSqlCommand_WithTransaction(CommandType.StoredProcedure, "SP_deleteFolder");
            if (cmd == null) return false;

            cmd.Parameters.Add("@FolderName", SqlDbType.VarChar, -1);

            // отображение хода выполнения
            progressTotalMaximum += packageInfo.SoftwareInfo.RemoveFolders_List.Count;

            int progressStepMaximum = packageInfo.SoftwareInfo.RemoveFolders_List.Count;
            int progressStepValue = 0;
            Stopwatch stopwatch_step = new Stopwatch();
            stopwatch_step.Start();

            foreach (var folder in packageInfo.SoftwareInfo.RemoveFolders_List)
            {
                stopwatch_step.Reset(); stopwatch_step.Start();

                if (!reportOnlyError) OnSoftwareEvent(operationName, MsgExtFunc.GetInBrackets(folder), null, null);
                cmd.Parameters["@FolderName"].Value = folder;

                if (sqlExt.ExecuteNonQuery(cmd))
                {
                    OnSoftwareEvent(operationName, MsgExtFunc.GetInBrackets(folder), true, stopwatch_step.Elapsed);
                    deleteFoldersSuccess_Count++;
                }
                else
                {
                    OnSoftwareEvent(operationName, MsgExtFunc.GetInBrackets(folder), false, stopwatch_step.Elapsed);
                }

                stopwatch_step.Stop();

                // отображение хода выполнения
                OnProgressTotalEvent(progressTotalMaximum, ++progressTotalValue);
                OnProgressStepEvent(progressStepMaximum, ++progressStepValue);
            }

            if (deleteFoldersSuccess_Count == packageInfo.SoftwareInfo.RemoveFolders_List.Count)
            {
                cmd.Transaction.Commit(); sqlExt.SqlConnection_Close(cmd.Connection);
                stopwatch.Stop();
                OnSoftwareEvent(operationName, "удалено " + deleteFoldersSuccess_Count.ToString() + " из " + packageInfo.SoftwareInfo.RemoveFolders_List.Count.ToString(), true, stopwatch.Elapsed);
                return true;
            }
            else
            {
                cmd.Transaction.Rollback(); sqlExt.SqlConnection_Close(cmd.Connection);
                stopwatch.Stop();
                OnSoftwareEvent(operationName, "удалено " + deleteFoldersSuccess_Count.ToString() + " из " + packageInfo.SoftwareInfo.RemoveFolders_List.Count.ToString(), false, stopwatch.Elapsed);
                return false;
            }
        }

        /// <summary>
        /// Same all-or-nothing pattern for files. If SqlConnection_Open reports false, the method
        /// returns false before any parameter is added or any file is processed.
        /// </summary>
        private bool deleteFiles()
        {
            string operationName = "удаление файлов";

            if (packageInfo.SoftwareInfo.RemoveFiles_List.Count == 0) return true;

            Stopwatch stopwatch = new Stopwatch();
            stopwatch.Start();

            int deleteFilesSuccess_Count = 0;

            SqlCommand cmd = sqlExt.CreateSqlCommand_WithTransaction(CommandType.StoredProcedure, "SP_deleteFile");
            if (cmd == null) return false;
            if (!sqlExt.SqlConnection_Open(cmd.Connection)) return false;

            cmd.Parameters.Add("@FileName", SqlDbType.VarChar, -1);

            // отображение хода выполнения
            progressTotalMaximum += packageInfo.SoftwareInfo.RemoveFiles_List.Count;

            int progressStepMaximum = packageInfo.SoftwareInfo.RemoveFiles_List.Count;
            int progressStepValue = 0;
            Stopwatch stopwatch_step = new Stopwatch();
            stopwatch_step.Start();

            foreach (var file in packageInfo.SoftwareInfo.RemoveFiles_List)
            {
                stopwatch_step.Reset(); stopwatch_step.Start();

                if (!reportOnlyError) OnSoftwareEvent(operationName, MsgExtFunc.GetInBrackets(file), null, null);
                cmd.Parameters["@FileName"].Value = file;

                if (sqlExt.ExecuteNonQuery(cmd))
                {
                    OnSoftwareEvent(operationName, MsgExtFunc.GetInBrackets(file), true, stopwatch_step.Elapsed);
                    deleteFilesSuccess_Count++;
                }
                else
                {
                    OnSoftwareEvent(operationName, MsgExtFunc.GetInBrackets(file), false, stopwatch_step.Elapsed);
                }

                stopwatch_step.Stop();

                // отображение хода выполнения
                OnProgressTotalEvent(progressTotalMaximum, ++progressTotalValue);
                OnProgressStepEvent(progressStepMaximum, ++progressStepValue);
            }

            if (deleteFilesSuccess_Count == packageInfo.SoftwareInfo.RemoveFiles_List.Count)
            {
                cmd.Transaction.Commit(); sqlExt.SqlConnection_Close(cmd.Connection);
                stopwatch.Stop();
                OnSoftwareEvent(operationName, "удалено " + deleteFilesSuccess_Count.ToString() + " из " + packageInfo.SoftwareInfo.RemoveFiles_List.Count.ToString(), true, stopwatch.Elapsed);
                return true;
            }
            else
            {
                cmd.Transaction.Rollback(); sqlExt.SqlConnection_Close(cmd.Connection);
                stopwatch.Stop();
                OnSoftwareEvent(operationName, "удалено " + deleteFilesSuccess_Count.ToString() + " из " + packageInfo.SoftwareInfo.RemoveFiles_List.Count.ToString(), false, stopwatch.Elapsed);
                return false;
            }
        }

        /// <summary>
        /// Calls a scalar SQL function and treats only a result of exactly 1 as true. Null gives
        /// false, as does any other number or a value that cannot convert; for example, DBNull
        /// makes Convert.ToInt32 throw InvalidCastException, which the catch turns into false.
        /// </summary>
        private bool existsFolder(string Folder)
        {
            SqlCommand cmd = sqlExt.CreateSqlCommand(CommandType.Text, "SELECT dbo.F_existsFolder (@FolderName)");
            cmd.Parameters.Add("@FolderName", SqlDbType.VarChar, -1);

            cmd.Parameters["@FolderName"].Value = Folder;

            object result = sqlExt.ExecuteScalar_ControlConnection(cmd);
            if (result != null)
            {
                try
                {
                    if (Convert.ToInt32(result) == 1) return true; else return false;
                }
                catch
                {
                    return false;
                }
            }
            else return false;
        }

        /// <summary>
        /// Same logic as existsFolder, using the function for current files. Inside this method the
        /// name File refers to the parameter, not System.IO.File.
        /// </summary>
        public bool existsFile(string File)
        {
            SqlCommand cmd = sqlExt.CreateSqlCommand(CommandType.Text, "SELECT dbo.F_existsCurrentFile (@FileName)");
            cmd.Parameters.Add("@FileName", SqlDbType.VarChar, -1);

            cmd.Parameters["@FileName"].Value = File;

            object result = sqlExt.ExecuteScalar_ControlConnection(cmd);
            if (result != null)
            {
                try
                {
                    if (Convert.ToInt32(result) == 1) return true; else return false;
                }
                catch
                {
                    return false;
                }
            }
            else return false;
        }

        /// <summary>
        /// Each GET_ method replaces Folders or Files and returns false only for an empty result,
        /// which leaves an empty array, not null. A missing directory makes Directory throw, and
        /// the exception is not caught here.
        /// </summary>
        public bool GET_Folders_TopDirOnly(string Dir)
        {
            Folders = System.IO.Directory.GetDirectories(Dir, Folders_searchMask, SearchOption.TopDirectoryOnly);
            if (Folders.Length == 0) return false; else return true;
        }

        public bool GET_Folders_AllSubDir(string Dir)
        {
            Folders = System.IO.Directory.GetDirectories(Dir, Folders_searchMask, SearchOption.AllDirectories);
            if (Folders.Length == 0) return false; else return true;
        }

        public bool GET_Files_TopDirOnly(string Dir)
        {
            Files = System.IO.Directory.GetFiles(Dir, Files_searchMask, SearchOption.TopDirectoryOnly);
            if (Files.Length == 0) return false; else return true;
        }

        public bool GET_Files_AllSubDir(string Dir)
        {
            Files = System.IO.Directory.GetFiles(Dir, Files_searchMask, SearchOption.AllDirectories);
            if (Files.Length == 0) return false; else return true;
        }

        /// <summary>
        /// Uses the last write time of one executable, found anywhere under SOFT_Dir, as the
        /// software version date. The name is compared in upper case, so letter case on disk does
        /// not matter, and the first match in enumeration order wins. A null or empty path, a
        /// missing directory or no match returns the current time taken at entry.
        /// </summary>
        public DateTime GET_Software_Version_DateTime(string SOFT_Dir)
        {
            DateTime result = DateTime.Now;

            if (String.IsNullOrEmpty(SOFT_Dir)) return result;
            if (!System.IO.Directory.Exists(SOFT_Dir)) return result;

            // The boolean result is ignored; an empty directory leaves Files empty, so the loop
            // does not run and the current time is returned.
            GET_Files_AllSubDir(SOFT_Dir);

            foreach (var item in Files)
            {
                FileInfo fileInfo = new FileInfo(item);
                if (fileInfo.Name.ToUpper() == "FOIS.EXE")
                {
                    result = fileInfo.LastWriteTime;
                    break;
                }
            }

            return result;
        }

        /// <summary>
        /// Fetches a stored file's bytes and writes them to DestFileFullName, overwriting any
        /// existing file. Each stage reports its own failure message, and success also requires the
        /// file to exist afterwards. A zero-length array produces an empty file and returns true. A
        /// null from getFileBinary returns false here without a further event, because
        /// getFileBinary has already reported it.
        /// </summary>
        public bool getFile(string FileName, string DestFileFullName)
        {
            string operationName = "Создание нового файла из бинарных данных извлеченных с сервера";

            if (String.IsNullOrEmpty(FileName)) return false;
            if (String.IsNullOrEmpty(DestFileFullName)) return false;

            byte[] fileBinary = getFileBinary(FileName);
            if (fileBinary == null) return false;

            Stopwatch stopwatch = new Stopwatch();
            stopwatch.Start();

            FileStream fileStream = null;
            try
            {
                // FileMode.Create truncates an existing file, so a failure later in this method
                // can leave the destination empty or partly written.
                fileStream = new FileStream(DestFileFullName, FileMode.Create, FileAccess.Write);
            }
            catch (Exception ex)
            {
                OnSoftwareEvent(operationName, "Не удалось создать файл <" + DestFileFullName + ">:\n" + ex.Message, false, stopwatch.Elapsed);
                return false;
            }

            if (fileStream == null)
            {
                OnSoftwareEvent(operationName, "Не удалось создать файл <" + DestFileFullName + ">", false, stopwatch.Elapsed);
                return false;
            }

            BinaryWriter binWriter = null;
            try
            {
                binWriter = new BinaryWriter(fileStream);
            }
            catch (Exception ex)
            {
                OnSoftwareEvent(operationName, "Не удалось создать файл <" + DestFileFullName + ">:\n" + ex.Message, false, stopwatch.Elapsed);
                return false;
            }

            if (binWriter == null)
            {
                OnSoftwareEvent(operationName, "Не удалось создать файл <" + DestFileFullName + ">", false, stopwatch.Elapsed);
                return false;
            }

            try
            {
                // The whole array is written in one call; the file is complete only after the
                // flushes and closes below succeed.
                binWriter.Write(fileBinary);
            }
            catch (Exception ex)
            {
                OnSoftwareEvent(operationName, "Не удалось записать в файл <" + DestFileFullName + ">:\n" + ex.Message, false, stopwatch.Elapsed);
                // The file is closed; a second error while closing it is not reported again.
                try { fileStream.Close(); } catch { }
                return false;
            }

            try
            {
                // The writer is flushed before the stream so its buffered bytes reach the stream,
                // and the stream is then flushed to the file; each flush reports its own save
                // failure.
                binWriter.Flush();
            }
            catch (Exception ex)
            {
                OnSoftwareEvent(operationName, "Не удалось сохранить файл <" + DestFileFullName + ">:\n" + ex.Message, false, stopwatch.Elapsed);
                try { fileStream.Close(); } catch { }
                return false;
            }
            try
            {
                fileStream.Flush();
            }
            catch (Exception ex)
            {
                OnSoftwareEvent(operationName, "Не удалось сохранить файл <" + DestFileFullName + ">:\n" + ex.Message, false, stopwatch.Elapsed);
                try { fileStream.Close(); } catch { }
                return false;
            }

            try
            {
                // Closing the BinaryWriter also closes fileStream, so the following
                // fileStream.Close is a repeat call, which FileStream allows without error.
                binWriter.Close();
            }
            catch (Exception ex)
            {
                OnSoftwareEvent(operationName, "Не удалось закрыть файл <" + DestFileFullName + ">:\n" + ex.Message, false, stopwatch.Elapsed);
                return false;
            }
            try
            {
                fileStream.Close();
            }
            catch
            {
                OnSoftwareEvent(operationName, "Не удалось закрыть файл <" + DestFileFullName + ">", false, stopwatch.Elapsed);
                return false;
            }

            // Writing can succeed without an exception even if the file is gone afterwards, so the
            // result rests on File.Exists.
            if (File.Exists(DestFileFullName)) return true; else return false;
        }

        /// <summary>
        /// Returns the stored bytes of one file, taken from the scalar result of a stored
        /// procedure, or null with a failure event. A whitespace-only name is rejected with an
        /// event, but a null name throws at Trim. If the value cannot be cast, for example DBNull
        /// when the stored value is NULL, InvalidCastException is caught and reported as a
        /// conversion error.
        /// </summary>
        private byte[] getFileBinary(string FileName)
        {
            string operationName = "Извлечение с сервера бинарных данных файла";

            if (String.IsNullOrEmpty(FileName.Trim()))
            {
                OnSoftwareEvent(operationName, "Не определено имя файла", false, null);
                return null;
            }

            Stopwatch stopwatch = new Stopwatch();
            stopwatch.Start();

            SqlCommand cmd = sqlExt.CreateSqlCommand(CommandType.StoredProcedure, "SP_getCurrentFileBinary");
            cmd.Parameters.Add("@FileName", SqlDbType.VarChar, -1);
            cmd.Parameters["@FileName"].Value = FileName;

            object res = sqlExt.ExecuteScalar_ControlConnection(cmd);
            if (res == null)
            {
                stopwatch.Stop();
                OnSoftwareEvent(operationName, "Бинарные данные с сервера не получены", false, stopwatch.Elapsed);
                return null;
            }

            byte[] result = null;
            try
            {
                result = (byte[])res;
                stopwatch.Stop();
                // A successful fetch is reported only when reportOnlyError is off; failures above
                // and below are always reported.
                if (!reportOnlyError) OnSoftwareEvent(operationName, "", true, stopwatch.Elapsed);
                return result;
            }
            catch (Exception ex)
            {
                stopwatch.Stop();
                OnSoftwareEvent(operationName, "Ошибка конвертации: " + ex.Message, false, stopwatch.Elapsed);
                return null;
            }
        }
    }
}
