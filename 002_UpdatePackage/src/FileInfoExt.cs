using System;

namespace UpdatePackage
{
    /// <summary>
    /// Details of one file in a package. Length is kept as a string, not a number, and the raw
    /// contents can be held in Binary.
    /// </summary>
    public class FileInfoExt
    {
        /// <summary>
        /// Имя файла
        /// </summary>
        public string Name;

        /// <summary>
        /// Полное имя файла
        /// </summary>
        public string FullName;

        /// <summary>
        /// Размер файла
        /// </summary>
        public string Length;

        /// <summary>
        /// Хэш файла
        /// </summary>
        public string Hash;

        /// <summary>
        /// Файл в бинарном формате
        /// </summary>
        public Byte[] Binary;

        /// <summary>
        /// Дата и время последнего обновления в системе
        /// </summary>
        public DateTime LastWriteTime;
    }
}
