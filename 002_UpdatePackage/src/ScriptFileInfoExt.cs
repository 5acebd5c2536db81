using System;

namespace UpdatePackage
{
    /// <summary>
    /// A file info with a number, a type and a target database name added. It is used for the
    /// update scripts listed in Database.ScriptFiles_List.
    /// </summary>
    public class ScriptFileInfoExt : FileInfoExt
    {
        /// <summary>
        /// Номер файла обновления
        /// </summary>
        public int Number;

        /// <summary>
        /// Тип файла обновления
        /// </summary>
        public string Type;

        /// <summary>
        /// Имя базы данных для файла обновления
        /// </summary>
        public string ForDatabaseName;
    }
}
