namespace UpdatePackage
{
    /// <summary>
    /// Settings for the collection file in a package. GET fills FolderName and FullFolderName from
    /// the column CollectionComponentsLastSelectedFolder, and SAVE writes them back to it.
    /// </summary>
    public class Components
    {
        /// <summary>
        /// Обновить коллекцию
        /// </summary>
        public bool upload;

        /// <summary>
        /// Пропустить обновление коллекции
        /// </summary>
        public bool skip;

        /// <summary>
        /// Успешное обновление коллекции
        /// </summary>
        public bool uploadSuccess;

        /// <summary>
        /// Имя папки с файлом коллекции
        /// </summary>
        public string FolderName;

        /// <summary>
        /// Полное имя папки с файлом коллекции
        /// </summary>
        public string FullFolderName;

        /// <summary>
        /// Имя файла коллекции
        /// </summary>
        public string FileName;

        /// <summary>
        /// Полное имя файла коллекции
        /// </summary>
        public string FullFileName;
    }
}
