using System;
using System.Collections.Generic;

namespace UpdatePackage
{
    /// <summary>
    /// Holds the software part of an update package: version, source folder, build options and the
    /// folders and files to add or remove.
    /// </summary>
    public class Software
    {
        /// <summary>
        /// Версия обновления ПО из файла ([MAJOR.MINOR.DATE.TIME] 16.03.15732.HH:MM) 
        /// </summary>
        public string VersionNumber;

        /// <summary>
        /// Дата и время версии обновления ПО из файла
        /// </summary>
        public DateTime? VersionDateTime;

        /// <summary>
        /// Обновить ПО
        /// </summary>
        public bool upload;

        /// <summary>
        /// Пропустить обновление ПО
        /// </summary>
        public bool skip;

        /// <summary>
        /// Успешное обновление ПО
        /// </summary>
        public bool uploadSuccess;

        /// <summary>
        /// Имя папки с файлами обновления ПО
        /// </summary>
        public string FolderName;

        /// <summary>
        /// Полное имя папки с файлами обновления ПО
        /// </summary>
        public string FullFolderName;

        /// <summary>
        /// НЕ АКТУАЛЬНО. Очистить папку перед обновлением. Удалить файлы и каталоги
        /// </summary>
        public bool ClearBeforeUpdate;

        /// <summary>
        /// Модульная сборка. Да/Нет
        /// </summary>
        public bool ModuleBuild;

        /// <summary>
        /// Удалить папки
        /// </summary>
        public bool RemoveFolders;

        /// <summary>
        /// Удалить файлы
        /// </summary>
        public bool RemoveFiles;

        /// <summary>
        /// Количество папок для удаления
        /// </summary>
        public int RemoveFoldersCount;

        /// <summary>
        /// Количество файлов для удаления
        /// </summary>
        public int RemoveFilesCount;

        /// <summary>
        /// Список папок для удаления
        /// </summary>
        public List<string> RemoveFolders_List;

        /// <summary>
        /// Список файлов для удаления
        /// </summary>
        public List<string> RemoveFiles_List;

        /// <summary>
        /// Добавить папки
        /// </summary>
        public bool AddFolders;

        /// <summary>
        /// Добавить файлы
        /// </summary>
        public bool AddFiles;

        /// <summary>
        /// Количество папок для обновления
        /// </summary>
        public int AddFoldersCount;

        /// <summary>
        /// Количество файлов для обновления
        /// </summary>
        public int AddFilesCount;

        /// <summary>
        /// Список папок для обновления
        /// </summary>
        public List<string> AddFolders_List;

        /// <summary>
        /// Список файлов для обновления
        /// </summary>
        public List<FileInfoExt> AddFiles_List;


        /// <summary>
        /// All four lists start empty so callers can add to them and count them at once. The count
        /// fields are separate from the lists, and nothing here keeps them equal.
        /// </summary>
        public Software()
        {
            // Only the lists are set up here. Versions, folders and flags keep their default
            // values of null and false.
            RemoveFolders_List = new List<string>();
            RemoveFiles_List = new List<string>();
            AddFolders_List = new List<string>();
            AddFiles_List = new List<FileInfoExt>();
        }
    }
}
