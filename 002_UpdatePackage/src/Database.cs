using System;
using System.Collections.Generic;

namespace UpdatePackage
{
    /// <summary>
    /// Holds the database part of an update package: version, chosen script folder, status flags
    /// and the update scripts found. Fields are public and set by callers, and no field is checked
    /// here.
    /// </summary>
    public class Database
    {
        /// <summary>
        /// Версия базы данных из файла [Current_Version.txt] (MAJOR.MINOR.DATE.TIME) 16.03.15732.HH:MM
        /// </summary>
        public string VersionNumber;

        /// <summary>
        /// Дата и время версии базы данных из файла [Current_Version.txt]
        /// </summary>
        public DateTime? VersionDateTime;

        /// <summary>
        /// Обновить БД
        /// </summary>
        public bool update;

        /// <summary>
        /// Пропустить обновление БД
        /// </summary>
        public bool skip;

        /// <summary>
        /// Успешное обновление БД
        /// </summary>
        public bool updateSuccess;

        /// <summary>
        /// Процесс закачки файлов обновления БД на сервер SQL
        /// </summary>
        public bool uploadScriptFiles;

        /// <summary>
        /// Успешная закачка файлов обновления БД на сервер SQL
        /// </summary>
        public bool uploadScriptFilesSuccess;

        /// <summary>
        /// Имя папки с файлами обновления БД
        /// </summary>
        public string FolderName;

        /// <summary>
        /// Полное имя папки с файлами обновления БД
        /// </summary>
        public string FullFolderName;

        /// <summary>
        /// Выполнить файлы обновления БД
        /// </summary>
        public bool ExecuteScriptFiles;

        /// <summary>
        /// Количество файлов обновления БД
        /// </summary>
        public int ScriptFilesCount;

        /// <summary>
        /// Список файлов обновления БД с приставкой [update_*]
        /// </summary>
        public List<ScriptFileInfoExt> ScriptFiles_List;

        /// <summary>
        /// Приставка к файлу обновления БД
        /// </summary>
        public readonly string Script_FilePrefix = @"update_";


        /// <summary>
        /// The script list is created empty so callers can add to it or count it without a null
        /// check. The version and folder strings stay null until set.
        /// </summary>
        public Database()
        {
            // An empty list, not null, means no update scripts were found.
            ScriptFiles_List = new List<ScriptFileInfoExt>();
        }
    }
}
