namespace UpdatePackage
{
    /// <summary>
    /// Settings for the license file in a package. The folder names are the only fields filled from
    /// history, by CreateUpdatePackageHistory.GET, and only when the saved folder still exists on
    /// disk.
    /// </summary>
    public class License
    {
        /// <summary>
        /// Обновить файл 'license.txt'
        /// </summary>
        public bool update;

        /// <summary>
        /// Пропустить обновление файла 'license.txt'
        /// </summary>
        public bool skip;

        /// <summary>
        /// Успешное обновление файла 'license.txt'
        /// </summary>
        public bool updateSuccess;

        /// <summary>
        /// Имя папки с файлом 'license.txt'
        /// </summary>
        public string FolderName;

        /// <summary>
        /// Полное имя папки с файлом 'license.txt'
        /// </summary>
        public string FullFolderName;

        /// <summary>
        /// Имя файла 'license.txt'
        /// </summary>
        public string FileName;

        /// <summary>
        /// Полное имя файла 'license.txt'
        /// </summary>
        public string FullFileName;
    }
}
