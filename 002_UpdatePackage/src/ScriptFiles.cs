/*
 * Manages SQL update scripts kept both as local files and as rows on a server. Local files are
 * collected into upload_List, and each file's number, type and database key are parsed from its
 * name. Upload soft-deletes server rows that are absent from that list, then sends every file
 * through SP_uploadScriptFile in one transaction that is committed only if all files succeed.
 * Update first checks, and optionally backs up, each chosen database. It then runs every package
 * script through one SMO connection and transaction, switching databases with USE and recording
 * each run in DB_UpdateHistory. download writes the stored files back to a folder. All steps
 * report through four handler lists, and the events raised by sqlExt are forwarded into the SqlExt
 * list.
 */
using System;
using System.Collections.Generic;
using System.IO;                //Для работы с файлами
using System.Data;              //Для работы с базами данных
using System.Data.SqlClient;    //Для работы с SQL базами
using System.Diagnostics;       //Для работы с диагностикой
using Microsoft.SqlServer.Management.Smo;
using Microsoft.SqlServer.Management.Common;

namespace UpdatePackage
{
    /// <summary>
    /// Callers must set PackageInfo, the connection builders, CurrentUserID and Update_GUID before
    /// calling Upload or Update, because those methods read them without checking them first.
    /// </summary>
    public class ScriptFiles
    {
        #region Constant

        /// <summary>
        /// Used by GET_TopDirOnly and GET_AllSubDir. On Windows a pattern with a three-letter
        /// extension also matches longer extensions that begin with it, for example .sqlx.
        /// </summary>
        private const string ScriptFileMask = "*.sql";

        #endregion

        #region Field
        /// <summary>
        /// Объект для работы с SQL
        /// </summary>
        private SQLExt sqlExt;

        /// <summary>
        /// Признак необходимости только сообщения об ошибках 
        /// (если false - сообщения о всех событиях)
        /// </summary>
        private bool reportOnlyError;

        /// <summary>
        /// Информация о файлах обновления
        /// </summary>
        private Package packageInfo;

        /// <summary>
        /// Уникальный идентификатор процесса обновления
        /// </summary>
        private Guid update_GUID;

        #endregion

        #region Methods
        /// <summary>
        /// Messages start in error-only mode. The internal SQL helper is created here, once per
        /// instance, and shared by every database method below.
        /// </summary>
        public ScriptFiles()
        {
            //По умолчанию информационные сообщения отключены
            reportOnlyError = true;

            sqlExt = new SQLExt();
            // Routes sqlExt's messages into OnSqlExtEvent. That method reads the subscriber list
            // at call time, so handlers registered through SqlExt_RegisterEvent after construction
            // still receive these messages.
            sqlExt.SQLExt_RegisterEvent(this.OnSqlExtEvent);
        }

        /// <summary>
        /// Признак необходимости только сообщения об ошибках (если false - сообщения о всех событиях)
        /// </summary>
        public bool ReportOnlyError
        {
            get { return reportOnlyError; }
            set { reportOnlyError = value; }
        }

        /// <summary>
        /// Информация о файлах обновления
        /// </summary>
        public Package PackageInfo
        {
            get { return packageInfo; }
            set { packageInfo = value; }
        }

        /// <summary>
        /// Уникальный идентификатор процесса обновления
        /// </summary>
        public Guid Update_GUID
        {
            // Sent as @Update_GUID with every uploaded file. If it is never set, Guid.Empty is
            // sent.
            get { return update_GUID; }
            set { update_GUID = value; }
        }

        /// <summary>
        /// Подписка на события уровня формы связанные с работой Database
        /// </summary>
        /// <param name="methodToCall"></param>
        public void Database_RegisterEvent(Database_Handler methodToCall)
        {
            // Handlers are combined into a multicast delegate, so registering the same method
            // twice makes it run twice for every message.
            this.Database_ListOfHandlers += methodToCall;
        }

        /// <summary>
        /// Для вызова всех обработчиков
        /// </summary>
        private void OnDatabaseEvent(string operationName, string operationMessage, bool? isSuccess, TimeSpan? timeElapsed)
        {
            // An event with no subscribers is null, so this check lets every step report without
            // requiring a handler.
            if (Database_ListOfHandlers != null)
                Database_ListOfHandlers(operationName, operationMessage, isSuccess, timeElapsed);
        }

        /// <summary>
        /// Подписка на события уровня формы связанные с работой ProgressTotal
        /// </summary>
        /// <param name="methodToCall"></param>
        public void ProgressTotal_RegisterEvent(ProgressTotal_Handler methodToCall)
        {
            this.ProgressTotal_ListOfHandlers += methodToCall;
        }

        /// <summary>
        /// Для вызова всех обработчиков
        /// </summary>
        private void OnProgressTotalEvent(int maximum, int value)
        {
            // Receives the overall progress: in Update, maximum is the number of package scripts
            // and value is the position of the current script.
            if (ProgressTotal_ListOfHandlers != null)
                ProgressTotal_ListOfHandlers(maximum, value);
        }

        /// <summary>
        /// Подписка на события уровня формы связанные с работой ProgressStep
        /// </summary>
        /// <param name="methodToCall"></param>
        public void ProgressStep_RegisterEvent(ProgressStep_Handler methodToCall)
        {
            this.ProgressStep_ListOfHandlers += methodToCall;
        }

        /// <summary>
        /// Для вызова всех обработчиков
        /// </summary>
        private void OnProgressStepEvent(int maximum, int value)
        {
            // Receives the inner progress: the position within the files being uploaded or
            // deleted, within the chosen databases during preparation, or within the target
            // databases of one script.
            if (ProgressStep_ListOfHandlers != null)
                ProgressStep_ListOfHandlers(maximum, value);
        }

        /// <summary>
        /// Подписка на события уровня формы связанные с работой SqlExt
        /// </summary>
        /// <param name="methodToCall"></param>
        public void SqlExt_RegisterEvent(SqlExt_Handler methodToCall)
        {
            this.SqlExt_ListOfHandlers += methodToCall;
        }

        /// <summary>
        /// Для вызова всех обработчиков
        /// </summary>
        private void OnSqlExtEvent(string operationName, string operationMessage, bool? isSuccess, TimeSpan? timeElapsed)
        {
            // Receives both the messages forwarded from sqlExt and the SMO execution errors that
            // Update reports directly.
            if (SqlExt_ListOfHandlers != null)
                SqlExt_ListOfHandlers(operationName, operationMessage, isSuccess, timeElapsed);
        }

        /// <summary>
        /// Таймаут при выполнении sql-команд
        /// </summary>
        public int? SqlCommandTimeout
        {
            get { return sqlCommandTimeout; }
            set
            {
                sqlCommandTimeout = value;
                // Also pushed into sqlExt so the two copies stay equal. A value set on sqlExt
                // directly would not be reflected in this property's getter.
                sqlExt.SqlCommandTimeout = value;
            }
        }

        /// <summary>
        /// для обновления
        /// </summary>
        public SqlConnectionStringBuilder UPDATE_SqlConnectionStringBuilder
        {
            get { return _UPDATE_SqlConnectionStringBuilder; }
            set
            {
                _UPDATE_SqlConnectionStringBuilder = value;
                // Update builds its own SMO connection from this field, and the same builder is
                // handed to sqlExt as its current connection.
                sqlExt.Current_SqlConnectionStringBuilder = value;
            }
        }

        /// <summary>
        /// Выбранные для обновления базы данных
        /// </summary>
        public Dictionary<string, SqlConnectionStringBuilder> ChosenToUpdate_SqlConnectionStringBuilders_Dictionary
        {
            // The keys matter: getListDB4Update selects databases by the keys "UPDATE", "NSI" and
            // "NSI_BO" and by the prefix "BO_". prepareDatabases walks every entry, so this must
            // be non-null before Update is called.
            get { return chosenToUpdate_SqlConnectionStringBuilders_Dictionary; }
            set { chosenToUpdate_SqlConnectionStringBuilders_Dictionary = value; }
        }

        /// <summary>
        /// Установка признака необходимости резервного копирования перед обновлением
        /// </summary>
        public bool BackupBeforeUpdate
        {
            // Read by prepareDatabases. When true, every chosen database must back up successfully
            // or Update stops before running any script.
            get { return backupBeforeUpdate; }
            set { backupBeforeUpdate = value; }
        }

        /// <summary>
        /// Полный путь к создаваемой паке для резервного копирования базы
        /// </summary>
        public string Backup2FolderFullName
        {
            // Copied into backupDatabase before each backup in backupDB.
            get { return backup2FolderFullName; }
            set { backup2FolderFullName = value; }
        }
        
        private Dictionary<string, SqlConnectionStringBuilder> chosenToUpdate_SqlConnectionStringBuilders_Dictionary;

        private bool backupBeforeUpdate;

        private string backup2FolderFullName;

        /// <summary>
        /// Filled with full paths by GET_TopDirOnly or GET_AllSubDir. Each call replaces the
        /// previous array, including with an empty one.
        /// </summary>
        public string[] ScriptsFilesNames;

        /// <summary>
        /// Scripts_Dictionary(FileFullName,Script File Number)
        /// </summary>
        public Dictionary<string, int> Scripts_Dictionary;

        /// <summary>
        /// The path whose file time GET_DB_Version_DateTime returns.
        /// </summary>
        public string MAX_Script_FileName;

        public int MAX_Script_Num;

        /// <summary>
        /// Текущий пользователь. Идентификатор
        /// </summary>
        public int CurrentUserID
        {
            get { return currentUserID; }
            set { currentUserID = value; }
        }

        /// <summary>
        /// Текущий пользователь. Логин
        /// </summary>
        public string CurrentUserLogin
        {
            get { return currentUserLogin; }
            set { currentUserLogin = value; }
        }

        private int currentUserID;

        private string currentUserLogin;

        /// <summary>
        /// Filled by Upload_List_Add and by Upload, and read by ExistsInUploadList. Entries
        /// accumulate across calls because nothing in this class removes them.
        /// </summary>
        private List<ScriptFileInfoExt> upload_List = new List<ScriptFileInfoExt>();

        /// <summary>
        /// Expects a file name of the form number-type-database, for example "0012-TABLE-FOIS.sql",
        /// which gives Number 12, Type "TABLE" and ForDatabaseName "FOIS". Parts after the third
        /// are ignored. Fewer than three parts throws IndexOutOfRangeException, and a non-numeric
        /// first part throws FormatException. A path that does not exist is skipped silently.
        /// </summary>
        public void Upload_List_Add(string FileFullName)
        {
            if (!File.Exists(FileFullName)) return;

            //Определение типа скрипта из наименования файла
            string[] nameParts = Path.GetFileNameWithoutExtension(FileFullName).Split('-');

            ScriptFileInfoExt sfi = new ScriptFileInfoExt();
            FileInfo fi = new FileInfo(FileFullName);
            sfi.FullName = fi.FullName;
            sfi.Name = fi.Name;
            sfi.LastWriteTime = fi.LastWriteTime;
            sfi.Length = fi.Length.ToString();
            // The hash is computed here from one read of the file, while Upload reads the bytes
            // again later. The stored hash therefore describes the file's content at the time it
            // was added.
            sfi.Hash = FileHashAndBytes.GetFileHash(FileHashAndBytes.GetFileBytes(fi.FullName));
            sfi.Number = Convert.ToInt32(nameParts[0]);
            sfi.Type = nameParts[1];
            sfi.ForDatabaseName = nameParts[2];

            upload_List.Add(sfi);
        }

        /// <summary>
        /// Загрузка файлов в базу для обновления
        /// </summary>
        public bool Upload()
        {
            string operationName = "Загрузка файлов скриптов";

            //Если не нужно загружать файлы - выходим
            if (!(packageInfo.DatabaseInfo.uploadScriptFiles))
            {
                OnDatabaseEvent(operationName, "Не требуется", true, null);
                return true;
            }

            //Запускаем таймер
            Stopwatch sw1 = new Stopwatch();
            sw1.Start();

            //Список файлов для загрузки
            upload_List.AddRange(packageInfo.DatabaseInfo.ScriptFiles_List);

            // An empty list is reported as a failure rather than as nothing to do.
            if (upload_List.Count == 0)
            {
                //Останавливаем таймер
                sw1.Stop();
                OnDatabaseEvent(operationName, "список файлов скриптов для загрузки пуст", false, sw1.Elapsed);
                return false;
            }
            //Если файлы могут быть загружены
            //Удаляем файлы скриптов, которые есть в базе, но их нет в списке для загрузки
            DeleteMissing();

            //Выборка и загрузка
            //Создание команды к базе с транзакцией
            SqlCommand sqlCommand = sqlExt.CreateSqlCommand_WithTransaction(CommandType.StoredProcedure, @"SP_uploadScriptFile");
            // When the command cannot be created, Upload returns false without raising a
            // completion event.
            if (sqlCommand == null) return false;
            // A size of -1 declares the max variants of varchar and varbinary. The parameters are
            // declared once and their values are overwritten for every file, so all rows share one
            // command and one transaction.
            sqlCommand.Parameters.Add("@FileName", SqlDbType.VarChar, -1);
            sqlCommand.Parameters.Add("@FileLastWriteTime", SqlDbType.DateTime);
            sqlCommand.Parameters.Add("@FileLength", SqlDbType.BigInt);
            sqlCommand.Parameters.Add("@FileHash", SqlDbType.VarChar, -1);
            sqlCommand.Parameters.Add("@FileBinary", SqlDbType.VarBinary, -1);
            sqlCommand.Parameters.Add("@USER_MODIFY", SqlDbType.BigInt);
            sqlCommand.Parameters.Add("@Update_GUID", SqlDbType.UniqueIdentifier);
            sqlCommand.Parameters.Add("@ScriptNumber", SqlDbType.VarChar, -1);
            sqlCommand.Parameters.Add("@ScriptType", SqlDbType.VarChar, -1);
            sqlCommand.Parameters.Add("@ScriptForDatabase", SqlDbType.VarChar, -1);

            int upload_List_Maximum = upload_List.Count;
            int upload_List_i = 0;
            int uploadSuccessCount = 0;

            //Запускаем таймер
            Stopwatch sw2 = new Stopwatch();
            sw2.Start();

            // A file whose bytes cannot be read is reported but not counted and does not advance
            // the step progress. That leaves uploadSuccessCount below the list count, which forces
            // the rollback below.
            for (int i = 0; i < upload_List.Count; i++)
            {
                sw2.Reset();
                sw2.Start();

                byte[] bytes = FileHashAndBytes.GetFileBytes(upload_List[i].FullName);
                if (bytes == null)
                {
                    OnDatabaseEvent(operationName, "Ошибка загрузки бинарных данных из файла " + MsgExtFunc.GetInBrackets(upload_List[i].Name), false, sw2.Elapsed);
                    sw2.Stop();
                }
                else
                {
                    //Заполняем параметры команды
                    sqlCommand.Parameters["@FileName"].Value = upload_List[i].Name;
                    sqlCommand.Parameters["@FileLastWriteTime"].Value = upload_List[i].LastWriteTime;
                    sqlCommand.Parameters["@FileLength"].Value = upload_List[i].Length;
                    sqlCommand.Parameters["@FileHash"].Value = upload_List[i].Hash;
                    sqlCommand.Parameters["@FileBinary"].Value = bytes;
                    sqlCommand.Parameters["@USER_MODIFY"].Value = currentUserID;
                    sqlCommand.Parameters["@Update_GUID"].Value = update_GUID;
                    sqlCommand.Parameters["@ScriptNumber"].Value = upload_List[i].Number;
                    sqlCommand.Parameters["@ScriptType"].Value = upload_List[i].Type;
                    sqlCommand.Parameters["@ScriptForDatabase"].Value = upload_List[i].ForDatabaseName;
                    if (sqlExt.ExecuteNonQuery(sqlCommand))
                    {
                        OnDatabaseEvent(operationName, MsgExtFunc.GetInBrackets(upload_List[i].Name), true, sw2.Elapsed);
                        uploadSuccessCount++;
                    }
                    else
                    {
                        OnDatabaseEvent(operationName, MsgExtFunc.GetInBrackets(upload_List[i].Name), false, sw2.Elapsed);
                    }
                    OnProgressStepEvent(upload_List_Maximum, ++upload_List_i);
                    sw2.Stop();
                }
            }

            //Производим commit чтобы изменения записались в базу
            //В противном случае производим rollback
            //И в обоих случаях закрываем подключение
            if (uploadSuccessCount == upload_List.Count)
            {
                // The connection is closed only after the commit or rollback, because the
                // transaction lives on it.
                sqlCommand.Transaction.Commit();
                sqlExt.SqlConnection_Close(sqlCommand.Connection);
                sw1.Stop();
                packageInfo.DatabaseInfo.uploadScriptFilesSuccess = true;
                OnDatabaseEvent(operationName, "загружено " + uploadSuccessCount + " из " + upload_List.Count, true, sw1.Elapsed);
                return true;
            }
            else
            {
                sqlCommand.Transaction.Rollback();
                sqlExt.SqlConnection_Close(sqlCommand.Connection);
                sw1.Stop();
                packageInfo.DatabaseInfo.uploadScriptFilesSuccess = false;
                OnDatabaseEvent(operationName, "загружено " +uploadSuccessCount + " из "+ upload_List.Count, false, sw1.Elapsed);
                return false;
            }
        }

        /// <summary>
        /// Удаляет файлы скриптов, которые есть в базе, но их нет в списке для загрузки
        /// </summary>
        public bool DeleteMissing()
        {
            string operationName = "Удаление файлов скриптов на сервере отсутствующих в списке для загрузки";

            //Определяем фактическое наличие файлов скриптов в базе
            List<string> serverScriptFilesNames_List = getFiles_List();

            //Итоговый список для удаления
            List<string> toDelete_List = new List<string>();

            for (int i = 0; i < serverScriptFilesNames_List.Count; i++)
            {
                if (!ExistsInUploadList(serverScriptFilesNames_List[i]))
                {
                    toDelete_List.Add(serverScriptFilesNames_List[i]);
                }
            }

            // With nothing to delete, the method returns success without raising any event or
            // opening a transaction.
            if (toDelete_List.Count == 0) return true;

            //Создание команды к базе
            Stopwatch sw = new Stopwatch();
            sw.Start();
            // The IS_DELETED = 0 condition leaves rows that are already marked unchanged. A later
            // upload of the same name is handled by the stored procedure, not here.
            SqlCommand sqlCommand = sqlExt.CreateSqlCommand_WithTransaction(CommandType.Text, "UPDATE ScriptFiles SET IS_DELETED = 1 WHERE IS_DELETED = 0 AND FileName = @FileName");
            if (sqlCommand == null) return false;
            sqlCommand.Parameters.Add("@FileName", SqlDbType.VarChar, -1);

            //Цикл удаления
            int successCount = 0;

            int toDelete_List_Maximum = toDelete_List.Count;
            int toDelete_List_i = 0;

            //Запускаем таймер
            Stopwatch sw2 = new Stopwatch();
            sw2.Start();

            foreach (string serverScriptFile in toDelete_List)
            {
                sw2.Reset();
                sw2.Start();

                // The start message is sent only in verbose mode, but the result message below is
                // sent in both modes.
                if (!reportOnlyError) OnDatabaseEvent(operationName, MsgExtFunc.GetInBrackets(serverScriptFile), null, null);

                //Заполняем параметры команды
                sqlCommand.Parameters["@FileName"].Value = serverScriptFile;
                if (sqlExt.ExecuteNonQuery(sqlCommand))
                {
                    OnDatabaseEvent(operationName, MsgExtFunc.GetInBrackets(serverScriptFile), true, sw2.Elapsed);
                    successCount++;
                }
                else
                {
                    OnDatabaseEvent(operationName, MsgExtFunc.GetInBrackets(serverScriptFile), false, sw2.Elapsed);
                }
                sw2.Stop();
                OnProgressStepEvent(toDelete_List_Maximum, ++toDelete_List_i);
                
            }

            //Производим commit чтобы изменения записались в базу
            //В противном случае производим rollback
            //И в обоих случаях закрываем подключение
            if (toDelete_List.Count == successCount)
            {
                sqlCommand.Transaction.Commit();
                sqlExt.SqlConnection_Close(sqlCommand.Connection);
                sw.Stop();
                OnDatabaseEvent(operationName, "Удалено " + successCount + " из " + toDelete_List.Count, true, sw.Elapsed);
                return true;
            }
            else
            {
                sqlCommand.Transaction.Rollback();
                sqlExt.SqlConnection_Close(sqlCommand.Connection);
                sw.Stop();
                OnDatabaseEvent(operationName, "Удалено " + successCount + " из " + toDelete_List.Count, false, sw.Elapsed);
                return false;
            }
        }

        /// <summary>
        /// Проверяет имеется ли уже в списке для загрузки файл скриптов с заданным наименованием
        /// </summary>
        private bool ExistsInUploadList(string serverScriptFileName)
        {
            // Compares upper-cased names, so "a.sql" and "A.SQL" match. Only the file name is
            // compared, never the directory. The lookup is a linear scan for each server name.
            foreach (ScriptFileInfoExt u in upload_List)
            {
                if (u.Name.ToUpper() == serverScriptFileName.ToUpper())
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Returns true only when the server function returns 1. Any other number, or a value that
        /// cannot be converted, gives false. A null scalar result gives true.
        /// </summary>
        private bool existsScriptFile(string FileName)
        {
            SqlCommand sqlCommand = sqlExt.CreateSqlCommand(CommandType.Text, "SELECT dbo.F_existsScriptFile (@FileName)");

            sqlCommand.Parameters.Add("@FileName", SqlDbType.VarChar, -1);
            sqlCommand.Parameters["@FileName"].Value = FileName;

            object result = sqlExt.ExecuteScalar_ControlConnection(sqlCommand);
            if (result != null)
            {
                try
                {
                    if (Convert.ToInt32(result) == 1) return true;
                    else return false;
                }
                catch
                {
                    return false;
                }
            }
            else
                return true;
        }

        /// <summary>
        /// Обновление баз данных
        /// </summary>
        public bool Update()
        {
            string operationName = "Обновление баз данных";

            //Если файлы скриптов не входят в пакет обновления - выходим
            if (!(packageInfo.DatabaseInfo.update))
            {
                OnDatabaseEvent(operationName, "Не требуется. Файлы скриптов не входят в пакет обновления", true, null);
                return true;
            }

            //Если пользователь отказался от обновленя
            if (packageInfo.DatabaseInfo.skip)
            {
                OnDatabaseEvent(operationName, "Не требуется. Выбрано пропустить обновление базы данных", true, null);
                return true;
            }

            //Подготовка базы данных к обновлению
            if (!prepareDatabases()) return false;

            //Таймер
            Stopwatch sw = new Stopwatch();
            sw.Start();
            Stopwatch sw4 = new Stopwatch();
            Stopwatch sw5 = new Stopwatch();

            //Счетчики для прогресса 1
            int count4progress = packageInfo.DatabaseInfo.ScriptFiles_List.Count;
            int i4progress = 0;
            //Счетчик для прогресса 2
            int i4progress2 = 0;
            int maximum4progress2 = 0;

            //Создание подключения
            SqlConnection upd_sqlConnection = new SqlConnection(_UPDATE_SqlConnectionStringBuilder.ConnectionString);
            if (!sqlExt.SqlConnection_Open(upd_sqlConnection)) return false;

            Microsoft.SqlServer.Management.Smo.Server server = new Microsoft.SqlServer.Management.Smo.Server(new ServerConnection(upd_sqlConnection));
            // Begun on the SMO ServerConnection. Every exit path below either rolls it back or
            // commits it and then closes the connection.
            server.ConnectionContext.BeginTransaction();
            string DB2work_sql = string.Empty;
            string DB_updated_sql = string.Empty;
            string checkIn_DB_UpdateHistory_sql = string.Empty;
            string insert_DB_UpdateHistory_sql = string.Empty;

            List<string> update_DB_list = new List<string>();

            // Scripts run in the order of the package list, and that order is the order in which
            // they are applied to the databases.
            foreach (ScriptFileInfoExt scriptFile in packageInfo.DatabaseInfo.ScriptFiles_List)
            {
                // The overall progress advances before the script's work starts, so it reaches its
                // maximum on the last script even when that script fails.
                OnProgressTotalEvent(count4progress, ++i4progress);

                //Начало всей операции
                OnDatabaseEvent(operationName, "Выполнение скрипта " + MsgExtFunc.GetInBrackets(scriptFile.Name), null, null);
                sw4.Reset();
                sw4.Start();
                // The whole file is read as one string and executed as it is for each target
                // database.
                DB2work_sql = getScriptFromFile(scriptFile.FullName);
                if (String.IsNullOrEmpty(DB2work_sql))
                {
                    sw4.Stop();
                    OnDatabaseEvent(operationName, "Ошибка извлечения скрипта из файла " + MsgExtFunc.GetInBrackets(scriptFile.FullName), false, sw4.Elapsed);
                    // A script whose file is missing or empty rolls back the whole run, as a
                    // failing script does.
                    server.ConnectionContext.RollBackTransaction();
                    sqlExt.SqlConnection_Close(upd_sqlConnection);
                    sw.Stop();
                    OnDatabaseEvent(operationName, "", false, sw.Elapsed);
                    return false;
                }

                //Список
                update_DB_list.Clear();
                update_DB_list = getListDB4Update(scriptFile.ForDatabaseName);
                // A key that matches no chosen database skips the script and reports success, so
                // it neither fails the run nor prevents the commit.
                if (update_DB_list.Count == 0)
                {
                    sw4.Stop();
                    OnDatabaseEvent(operationName, "Для скрипта " + MsgExtFunc.GetInBrackets(scriptFile.Name) + " по ключу " + MsgExtFunc.GetInBrackets(scriptFile.ForDatabaseName) + " список баз данных для обновления пуст", true, sw4.Elapsed);
                    continue;
                }

                //Счетчики для прогресса 2
                maximum4progress2 = update_DB_list.Count;
                i4progress2 = 0;
                foreach (string db2update in update_DB_list)
                {
                    // The inner progress restarts at 1 for each script, and its maximum is that
                    // script's number of target databases.
                    OnProgressStepEvent(maximum4progress2, ++i4progress2);

                    //Подготовка к работе
                    OnDatabaseEvent(operationName, "Выполнение скрипта " + MsgExtFunc.GetInBrackets(scriptFile.Name) + " для базы данных " + MsgExtFunc.GetInBrackets(db2update), null, null);
                    sw5.Reset();
                    sw5.Start();
                    // The name comes from InitialCatalog of the chosen builder and is wrapped in
                    // square brackets.
                    DB_updated_sql = "USE [" + db2update + "]";

                    //Смена базы
                    try
                    {
                        server.ConnectionContext.ExecuteNonQuery(DB_updated_sql);

                        //Проверка имеется ли скрипт в базе данных обновления
                        checkIn_DB_UpdateHistory_sql = String.Format("SELECT 1 FROM [dbo].[DB_UpdateHistory] WHERE IS_DELETED = 0 AND ScriptFileName = '{0}'", scriptFile.Name.Replace("'", "''"));
                        object exists = server.ConnectionContext.ExecuteScalar(checkIn_DB_UpdateHistory_sql);
                        // Null means no history row was found, so the script runs.
                        if (exists != null)
                        {
                            int result = 0;
                            try
                            {
                                result = Convert.ToInt32(exists);
                            }
                            catch (Exception ex)
                            {
                                sw5.Stop();
                                sw4.Stop();
                                OnDatabaseEvent(operationName, "Ошибка конвертации результата проверки скрипта " + MsgExtFunc.GetInBrackets(scriptFile.Name) + " для базы данных " + MsgExtFunc.GetInBrackets(db2update) + "; Exception Message: " + ex.Message, false, sw5.Elapsed);
                                server.ConnectionContext.RollBackTransaction();
                                sqlExt.SqlConnection_Close(upd_sqlConnection);
                                sw.Stop();
                                OnDatabaseEvent(operationName, "", false, sw.Elapsed);
                                return false;
                            }
                            // Only a value of 1 counts as already executed. Any other value falls
                            // through and the script runs.
                            if (result == 1)
                            {
                                sw5.Stop();
                                OnDatabaseEvent(operationName, "Пропущен скрипт " + MsgExtFunc.GetInBrackets(scriptFile.Name) + " для базы данных " + MsgExtFunc.GetInBrackets(db2update) + ". Был выполнен ранее", true, sw5.Elapsed);
                                continue;
                            }
                        }

                        //Выполнение скрипта в базе
                        server.ConnectionContext.ExecuteNonQuery(DB2work_sql);

                        //Запись в таблицу о выполнении скрипта
                        insert_DB_UpdateHistory_sql = String.Format("SET DATEFORMAT DMY INSERT INTO [dbo].[DB_UpdateHistory] (ScriptFileName, ScriptFileLastWriteTime, ScriptNumber, ScriptType, ScriptForDatabase, USER_MODIFY) VALUES ('{0}', '{1}', '{2}', '{3}', '{4}', {5})", scriptFile.Name.Replace("'", "''"), scriptFile.LastWriteTime.ToString("dd.MM.yyyy HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture), scriptFile.Number, scriptFile.Type.Replace("'", "''"), scriptFile.ForDatabaseName.Replace("'", "''"), currentUserID);

                        // The history row is written inside the same transaction as the script, so
                        // a later rollback removes both together.
                        server.ConnectionContext.ExecuteNonQuery(insert_DB_UpdateHistory_sql);
                    }
                    catch (ExecutionFailureException ex)
                    {
                        sw4.Stop();
                        sw5.Stop();

                        OnSqlExtEvent(operationName, ex.Message + "; Inner Exception Message: " + ex.InnerException.Message, false, sw5.Elapsed);
                        server.ConnectionContext.RollBackTransaction();
                        sqlExt.SqlConnection_Close(upd_sqlConnection);
                        sw.Stop();
                        OnDatabaseEvent(operationName, "", false, sw.Elapsed);
                        return false;
                    }

                    sw5.Stop();
                    OnDatabaseEvent(operationName, "Выполнен скрипт " + MsgExtFunc.GetInBrackets(scriptFile.Name) + " для базы данных " + MsgExtFunc.GetInBrackets(db2update), true, sw5.Elapsed);
                }
                sw4.Stop();
                OnDatabaseEvent(operationName, "Выполнен скрипт " + MsgExtFunc.GetInBrackets(scriptFile.Name), true, sw4.Elapsed);
            }
            // The commit is reached only when every script was read and no
            // ExecutionFailureException was raised. Scripts skipped because no database matched
            // their key do not block the commit.
            server.ConnectionContext.CommitTransaction();
            sqlExt.SqlConnection_Close(upd_sqlConnection);
            sw.Stop();
            OnDatabaseEvent(operationName, "", true, sw.Elapsed);
            // The flag is set only on this commit path. Failure paths leave it as it was before
            // the call.
            packageInfo.DatabaseInfo.updateSuccess = true;
            return true;
        }

        /// <summary>
        /// Does not stop at the first failure: every database is checked, and backed up if
        /// requested, and the successes are counted. For example, with 3 databases of which one is
        /// in use, checkedWhoConnected_i is 2, which is not 3, so the result is false. An empty
        /// dictionary gives 0 == 0 and therefore true.
        /// </summary>
        private bool prepareDatabases()
        {
            string operationName = "Подготовка базы данных для обновления";

            int chosenToUpdate_SqlConnectionStringBuilders_Dictionary_Count = chosenToUpdate_SqlConnectionStringBuilders_Dictionary.Count;
            int chosenToUpdate_SqlConnectionStringBuilders_Dictionary_i = 0;
            int checkedWhoConnected_i = 0;
            int backuped_i = 0;
            foreach (string DB_Key in chosenToUpdate_SqlConnectionStringBuilders_Dictionary.Keys)
            {
                OnProgressStepEvent(chosenToUpdate_SqlConnectionStringBuilders_Dictionary_Count, ++chosenToUpdate_SqlConnectionStringBuilders_Dictionary_i);

                OnDatabaseEvent(operationName, "База данных " + MsgExtFunc.GetInBrackets(chosenToUpdate_SqlConnectionStringBuilders_Dictionary[DB_Key].InitialCatalog), null, null);
                if (checkWhoConnect(chosenToUpdate_SqlConnectionStringBuilders_Dictionary[DB_Key])) checkedWhoConnected_i++;
                // The backup runs whether or not the connection check for the same database
                // passed.
                if (backupBeforeUpdate) if (backupDB(chosenToUpdate_SqlConnectionStringBuilders_Dictionary[DB_Key])) backuped_i++;
            }
            if (checkedWhoConnected_i == chosenToUpdate_SqlConnectionStringBuilders_Dictionary.Keys.Count)
            {
                if (backupBeforeUpdate)
                {
                    if (backuped_i == chosenToUpdate_SqlConnectionStringBuilders_Dictionary.Keys.Count) return true;
                    else return false;
                }
                else return true;
            }
            else return false;
            
        }

        /// <summary>
        /// Fails both when the query itself fails and when any login is connected. In the second
        /// case, the connected login names are joined with commas into the failure message.
        /// </summary>
        private bool checkWhoConnect(SqlConnectionStringBuilder DB2check)
        {
            string operationName = "Проверка активных подключений к базе данных " + MsgExtFunc.GetInBrackets(DB2check.InitialCatalog);
            Stopwatch sw4 = new Stopwatch();
            sw4.Start();
            Database_WhoConnect dwc = new Database_WhoConnect();
            dwc.CurrentUserLogin = currentUserLogin;
            // A new Database_WhoConnect is created for each database, and its messages are routed
            // into this class's own handler lists.
            dwc.DatabaseWhoConnect_RegisterEvent(this.OnDatabaseEvent);
            dwc.SqlExt_RegisterEvent(this.OnSqlExtEvent);
            if (dwc.WhoNow(DB2check))
            {
                if (dwc.DB_loginnames.Count > 0)
                {
                    string s = string.Empty;
                    foreach (string s2 in dwc.DB_loginnames)
                    {
                        if (string.IsNullOrEmpty(s)) s = s2;
                        else s += ", " + s2;
                    }
                    sw4.Stop();
                    OnDatabaseEvent(operationName, "База данных в данный момент используется! Список активных подключений к базе данных (" + dwc.DB_loginnames.Count + "): " + s, false, sw4.Elapsed);
                    return false;
                }
                else
                {
                    sw4.Stop();
                    OnDatabaseEvent(operationName, "", true, sw4.Elapsed);
                    return true;
                }
            }
            else
            {
                sw4.Stop();
                OnDatabaseEvent(operationName, "", false, sw4.Elapsed);
                return false;
            }
        }

        /// <summary>
        /// On failure, each line of result_List is joined with a newline to form the event message.
        /// </summary>
        private bool backupDB(SqlConnectionStringBuilder DB2backup)
        {
            string operationName = "Резервное копирование базы данных " + MsgExtFunc.GetInBrackets(DB2backup.InitialCatalog);
            Stopwatch sw4 = new Stopwatch();
            sw4.Start();
            backupDatabase.Backup2FolderFullName = backup2FolderFullName;
            List<string> result_List;
            if (backupDatabase.backupDB(DB2backup, out result_List))
            {
                sw4.Stop();
                OnDatabaseEvent(operationName, "", true, sw4.Elapsed);
                return true;
            }
            else
            {
                string s = string.Empty;
                foreach (string ex in result_List)
                {
                    if (string.IsNullOrEmpty(s)) s = ex;
                    else s += "\n" + ex;
                }
                sw4.Stop();
                OnDatabaseEvent(operationName, s, false, sw4.Elapsed);
                return false;
            }
        }

        /// <summary>
        /// Извлечение команды sql из файла скрипта
        /// </summary>
        private string getScriptFromFile(string FileFullName)
        {
            // Returns null for a blank path, a missing file or an empty file, and Update treats
            // null as a failure. Content made only of whitespace is returned unchanged. A null
            // path throws at Trim.
            if (String.IsNullOrEmpty(FileFullName.Trim())) return null;
            if (!File.Exists(FileFullName)) return null;
            FileInfo fi = new FileInfo(FileFullName);
            string s;
            // FileInfo.OpenText reads the file as UTF-8.
            using (StreamReader sr = fi.OpenText())
                s = sr.ReadToEnd();
            if (String.IsNullOrEmpty(s)) return null;
            else return s;
        }

        /// <summary>
        /// Получение имен баз данных для обновления
        /// </summary>
        private List<string> getListDB4Update(string scriptKey)
        {
            List<string> result = new List<string>();
            if (String.IsNullOrEmpty(scriptKey)) return result;

            //Для основных баз данных
            if (scriptKey ==  "FOIS")
            {
                foreach (string DB_Key in chosenToUpdate_SqlConnectionStringBuilders_Dictionary.Keys)
                {
                    if (!DB_Key.StartsWith("BO_") && DB_Key != "UPDATE" && DB_Key != "NSI" && DB_Key != "NSI_BO")
                    {
                        result.Add(chosenToUpdate_SqlConnectionStringBuilders_Dictionary[DB_Key].InitialCatalog);
                    }
                }

            }
            else if (scriptKey == "FOIS_UPDATE")
            {
                if (chosenToUpdate_SqlConnectionStringBuilders_Dictionary.ContainsKey("UPDATE")) result.Add(chosenToUpdate_SqlConnectionStringBuilders_Dictionary["UPDATE"].InitialCatalog);
            }
            else if (scriptKey == "FOIS_NSI")
            {
                if (chosenToUpdate_SqlConnectionStringBuilders_Dictionary.ContainsKey("NSI")) result.Add(chosenToUpdate_SqlConnectionStringBuilders_Dictionary["NSI"].InitialCatalog);
            }
            else if (scriptKey == "FOIS_BO")
            {
                foreach (string DB_Key in chosenToUpdate_SqlConnectionStringBuilders_Dictionary.Keys)
                {
                    if (DB_Key.StartsWith("BO_"))
                    {
                        result.Add(chosenToUpdate_SqlConnectionStringBuilders_Dictionary[DB_Key].InitialCatalog);
                    }
                }
            }
            else if (scriptKey == "FOIS_NSI_BO")
            {
                if (chosenToUpdate_SqlConnectionStringBuilders_Dictionary.ContainsKey("NSI_BO")) result.Add(chosenToUpdate_SqlConnectionStringBuilders_Dictionary["NSI_BO"].InitialCatalog);
            }
            return result;
        }

        /// <summary>
        /// запрашиваем файлы в папке с указанной маской с отбрасыванием вложенных каталогов (TopDirectoryOnly)
        /// </summary>
        public bool GET_TopDirOnly(string Dir)
        {
            // Directory.GetFiles throws if Dir does not exist. The field is overwritten even when
            // no file is found.
            ScriptsFilesNames = Directory.GetFiles(Dir, ScriptFileMask, SearchOption.TopDirectoryOnly);
            if (ScriptsFilesNames.Length == 0) return false;
            else return true;
        }


        /// <summary>
        /// выбираем все файлы взодящие в каталог, вкл. в подкаталогах.AllDirectories
        /// выбираются все файлы, находящиеся в каталоге, в том числе и 
        /// во вложенных папках
        /// </summary>
        public bool GET_AllSubDir(string Dir)
        {
            // Same as GET_TopDirOnly, but subfolders are searched as well, so files with the same
            // name can appear several times. GET_uniqueList can remove those repeats.
            ScriptsFilesNames = Directory.GetFiles(Dir, ScriptFileMask, SearchOption.AllDirectories);
            if (ScriptsFilesNames.Length == 0) return false;
            else return true;
        }

        /// <summary>
        /// функция для получения списка с уникальными именами файлов
        /// </summary>
        public List<string> GET_uniqueList(string[] ParentArray)
        {
            List<string> uniqueList = new List<string>();
            bool exist;
            for (int i = 0; i < ParentArray.Length; i++)
            {
                exist = false;
                FileInfo fi_i = new FileInfo(ParentArray[i]);
                for (int n = 0; n < uniqueList.Count; n++)
                {
                    FileInfo fi_u = new FileInfo(uniqueList[n]);
                    if (fi_u.Name.ToUpper().Replace(" ", "") == fi_i.Name.ToUpper().Replace(" ", ""))
                    {
                        exist = true;
                        break;
                    }
                }
                if (!exist) uniqueList.Add(ParentArray[i]);
            }
            return uniqueList;
        }

        /// <summary>
        /// определяем дату/время последнего обновления базы
        /// </summary>
        public DateTime GET_DB_Version_DateTime()
        {
            // Falls back to the current time when no file name is set or when the file does not
            // exist.
            DateTime dt_Version_DateTime = DateTime.Now;
            if (String.IsNullOrEmpty(MAX_Script_FileName)) return dt_Version_DateTime;
            if (File.Exists(MAX_Script_FileName))
            {
                FileInfo fi = new FileInfo(MAX_Script_FileName);
                dt_Version_DateTime = fi.LastWriteTime;
            }
            return dt_Version_DateTime;
        }

        /// <summary>
        /// Проверяет имеется ли указанный файл скрипта и хэше на сервере
        /// </summary>
        private bool existsScriptFile(string FileName, string FileHash)
        {
            // Like the single-parameter overload, but the server function also receives the hash.
            // The result rules are the same: 1 gives true, other values and conversion errors give
            // false, and a null result gives true.
            SqlCommand sqlCommand = sqlExt.CreateSqlCommand(CommandType.Text, "SELECT dbo.F_existsScriptFileHash (@FileName,@FileHash)");

            sqlCommand.Parameters.Add("@FileName", SqlDbType.VarChar, -1);
            sqlCommand.Parameters.Add("@FileHash", SqlDbType.VarChar, -1);
            sqlCommand.Parameters["@FileName"].Value = FileName;
            sqlCommand.Parameters["@FileHash"].Value = FileHash;

            object result = sqlExt.ExecuteScalar_ControlConnection(sqlCommand);
            if (result != null)
            {
                try
                {
                    if (Convert.ToInt32(result) == 1) return true;
                    else return false;
                }
                catch
                {
                    return false;
                }
            }
            else
                return true;
        }

        /// <summary>
        /// Выгрузка файлов скриптов с сервера в указанный каталог
        /// </summary>
        /// <param name="TargetFullFolderName">Полный путь к папке для сохранения полученных файлов</param>
        public bool download(string TargetFullFolderName)
        {
            //Начало всей операции
            string operationName = "выгрузка файлов скриптов с сервера";

            //Если путь к папке для сохранения пуст
            if (String.IsNullOrEmpty(TargetFullFolderName))
            {
                OnDatabaseEvent(operationName, "не задан каталог для выгрузки", false, null);
                return false;
            }
            Stopwatch sw = new Stopwatch();
            sw.Start();
            //Если имеется папка для выгрузки - удалить
            if (Directory.Exists(TargetFullFolderName))
            {
                try
                {
                    // Everything inside the target folder is removed, not only earlier script
                    // files.
                    Directory.Delete(TargetFullFolderName, true);
                    if (!reportOnlyError)  OnDatabaseEvent(operationName, "удален имеющийся каталог для выгрузки " + MsgExtFunc.GetInBrackets(TargetFullFolderName), true, sw.Elapsed);
                }
                catch (System.Exception e)
                {
                    sw.Stop();
                    OnDatabaseEvent(operationName, "не удалось удалить каталог " + MsgExtFunc.GetInBrackets(TargetFullFolderName) + ": " + e.Message, false, sw.Elapsed);
                    return false;
                }
            }
            //Создаем папку для выгрузки
            try
            {
                Directory.CreateDirectory(TargetFullFolderName);
                if (!reportOnlyError) OnDatabaseEvent(operationName, "создан каталог для выгрузки " + MsgExtFunc.GetInBrackets(TargetFullFolderName), true, sw.Elapsed);
            }
            catch (System.Exception e)
            {
                
                sw.Stop();
                OnDatabaseEvent(operationName, "не удалось создать каталог " + MsgExtFunc.GetInBrackets(TargetFullFolderName) + ": " + e.Message, false, sw.Elapsed);
                return false;
            }

            //Получаем список наименований файлов скриптов
            List<string> file2get_List = getFiles_List();

            //Цикл выгрузки
            Stopwatch sw2 = new Stopwatch();
            sw2.Start();
            int getFileSuccessCount = 0;
            foreach (string file2get in file2get_List)
            {
                // Restart resets and starts the stopwatch, so each message shows the time for that
                // one file.
                sw2.Restart();
                //Процесс выгрузки одного файла
                if (getFile(file2get, TargetFullFolderName))
                {
                    getFileSuccessCount++;
                    if (!reportOnlyError) OnDatabaseEvent(operationName, MsgExtFunc.GetInBrackets(file2get), true, sw2.Elapsed);
                }
                else
                {
                    OnDatabaseEvent(operationName, MsgExtFunc.GetInBrackets(file2get), false, sw2.Elapsed);
                }
                sw2.Stop();
            }
            sw.Stop();
            if (getFileSuccessCount == file2get_List.Count)
            {
                OnDatabaseEvent(operationName, "выгружено " + getFileSuccessCount + " из " + file2get_List.Count, true, sw.Elapsed);
                return true;
            }
            else
            {
                OnDatabaseEvent(operationName, "выгружено " + getFileSuccessCount + " из " + file2get_List.Count, false, sw.Elapsed);
                return false;
            }
        }

        /// <summary>
        /// Формирование списка наименований файлов скриптов имеющихся на сервере
        /// </summary>
        /// <returns></returns>
        private List<string> getFiles_List()
        {
            //Начало всей операции
            string operationName = "Формирование списка наименований файлов скриптов имеющихся на сервере";

            //Запускаем таймер
            Stopwatch sw = new Stopwatch();
            sw.Start();

            //Создаем список 
            List<string> result_List = new List<string>();

            //Создание команды к базе
            SqlCommand sqlCommand = sqlExt.CreateSqlCommand(CommandType.StoredProcedure, @"SP_getScriptFiles");
            //Открытие подключения
            if (!sqlExt.SqlConnection_Open(sqlCommand.Connection))
            {
                //Останавливаем таймер
                sw.Stop();
                OnDatabaseEvent(operationName, "", false, sw.Elapsed);
                return result_List;
            }
            //Запуск выбоки
            SqlDataReader dr = sqlExt.ExecureReader(sqlCommand);
            if (dr != null)
            {
                while (dr.Read())
                {
                    // Only the FileName column is read, and database nulls become empty strings.
                    // getFile later rejects those empty names.
                    result_List.Add(dr["FileName"].ToString());
                }
                dr.Close();
                if (result_List.Count > 0) OnDatabaseEvent(operationName, "получено наименований файлов скриптов: " + result_List.Count, true, sw.Elapsed);
                else OnDatabaseEvent(operationName, "на сервере нет файлов скриптов", true, sw.Elapsed);
            }
            else
            {
                OnDatabaseEvent(operationName, "", false, sw.Elapsed);
            }
            // Closes the connection whether or not the reader was obtained.
            sqlExt.SqlConnection_Close(sqlCommand.Connection);
            //Останавливаем таймер
            sw.Stop();
            return result_List;
        }

        /// <summary>
        /// Запись одиного файла скрипта находящегося на сервере в указанную папку
        /// </summary>
        /// <param name="FileName">Наименование файла (с расширением)</param>
        /// <param name="TargetFullFolderName">Полный путь к папке для сохранения полученного файл</param>
        private bool getFile(string FileName, string TargetFullFolderName)
        {
            if (String.IsNullOrEmpty(FileName)) return false;
            if (String.IsNullOrEmpty(TargetFullFolderName)) return false;
            byte[] outPathContent = getFileBinary(FileName);
            if (outPathContent != null)
            {
                // FileMode.Create replaces any existing file of the same name. Any exception from
                // writing is turned into false.
                string TargetFullName = System.IO.Path.Combine(TargetFullFolderName, FileName);
                try
                {
                    using (FileStream fs = new FileStream(TargetFullName, FileMode.Create, FileAccess.Write))
                    using (BinaryWriter bw = new BinaryWriter(fs))
                    {
                        bw.Write(outPathContent);
                        bw.Flush();
                        fs.Flush();
                    }
                }
                catch
                {
                    return false;
                }
                // The write is confirmed by checking that the file now exists.
                if (File.Exists(TargetFullName))
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            else return false;
        }

        /// <summary>
        /// Чтение файла скрипта из базы
        /// </summary>
        private byte[] getFileBinary(string FileName)
        {
            if (String.IsNullOrEmpty(FileName)) return null;
            SqlCommand sqlCommand = sqlExt.CreateSqlCommand(CommandType.StoredProcedure, @"SP_getScriptFileBinary");
            //Параметры процедуры
            sqlCommand.Parameters.Add(@"@FileName", SqlDbType.VarChar, -1);
            sqlCommand.Parameters[@"@FileName"].Value = FileName;
            object outPathContent = sqlExt.ExecuteScalar_ControlConnection(sqlCommand);
            if (outPathContent != null)
            {
                try
                {
                    return (byte[])outPathContent;
                }
                catch
                {
                    return null;
                }
            }
            else
            {
                return null;
            }
        }

        #region Объявление Delegate
        /// <summary>
        /// A null isSuccess marks a start or information message. A null timeElapsed means that
        /// step was not timed.
        /// </summary>
        public delegate void Database_Handler(string operationName, string operationMessage, bool? isSuccess, TimeSpan? timeElapsed);

        public delegate void ProgressTotal_Handler(int maximum, int value);

        public delegate void ProgressStep_Handler(int maximum, int value);

        public delegate void SqlExt_Handler(string operationName, string operationMessage, bool? isSuccess, TimeSpan? timeElapsed);
        #endregion

        #region Объявление Event
        /// <summary>
        /// The events are private, so handlers can only be added through the matching RegisterEvent
        /// methods of this class.
        /// </summary>
        private event Database_Handler Database_ListOfHandlers;

        private event ProgressTotal_Handler ProgressTotal_ListOfHandlers;

        private event ProgressStep_Handler ProgressStep_ListOfHandlers;

        private event SqlExt_Handler SqlExt_ListOfHandlers;
        #endregion

        private int? sqlCommandTimeout;
        private SqlConnectionStringBuilder _UPDATE_SqlConnectionStringBuilder;

        #endregion
    }
}
