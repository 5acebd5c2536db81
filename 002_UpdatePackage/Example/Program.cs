/*
 * Console run of the UpdatePackage library: it loads a package file and prints its program and
 * database descriptions. It then extracts the package and uploads its scripts and program files to
 * the update database given by a connection string. Library events print through Print, and the
 * exit code is 0 on success, 1 on a failed step and 2 on wrong arguments.
 */
using System;
using System.Data.SqlClient;
using UpdatePackage;

namespace Example
{
    /// <summary>
    /// Пример библиотеки: открывает пакет обновлений, печатает его описание и загружает скрипты и
    /// файлы программы в базу обновлений.
    /// Запуск: mono Example.exe файл.bpu "строка подключения к базе обновлений"
    /// </summary>
    static class Program
    {
        static void Print(string operationName, string operationMessage, bool? isSuccess, TimeSpan? timeElapsed)
        {
            // Errors, meaning isSuccess == false, are marked "***"; the elapsed time is not
            // printed.
            Console.WriteLine("{0}{1}: {2}", isSuccess == false ? "*** " : "", operationName, operationMessage);
        }

        static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.WriteLine("Использование: Example.exe файл.bpu \"строка подключения к базе обновлений\"");
                return 2;
            }

            UpdatePackage.UpdatePackage package = new UpdatePackage.UpdatePackage();
            package.UpdatePackage_RegisterEvent(Print);
            package.FileFullName = args[0];
            // The description is read before extraction, so it is printed even if Extract then
            // fails.
            if (!package.PrepareTempFolder() || !package.PackageInfo_Load())
                return 1;

            Package info = package.PackageInfo;
            Console.WriteLine("Программа: версия {0} от {1}, загрузка {2}, файлов {3}", info.SoftwareInfo.VersionNumber, info.SoftwareInfo.VersionDateTime, info.SoftwareInfo.upload, info.SoftwareInfo.AddFiles_List.Count);
            Console.WriteLine("База данных: версия {0} от {1}, обновление {2}, скриптов {3}", info.DatabaseInfo.VersionNumber, info.DatabaseInfo.VersionDateTime, info.DatabaseInfo.update, info.DatabaseInfo.ScriptFiles_List.Count);
            if (!package.Extract())
                return 1;

            // One builder and one identifier are shared by both uploads, as in the installer.
            SqlConnectionStringBuilder update = new SqlConnectionStringBuilder(args[1]);
            Guid guid = Guid.NewGuid();

            ScriptFiles scriptFiles = new ScriptFiles();
            scriptFiles.Database_RegisterEvent(Print);
            scriptFiles.SqlExt_RegisterEvent(Print);
            scriptFiles.PackageInfo = info;
            scriptFiles.Update_GUID = guid;
            scriptFiles.UPDATE_SqlConnectionStringBuilder = update;

            SoftwareFiles softwareFiles = new SoftwareFiles();
            softwareFiles.Software_RegisterEvent(Print);
            softwareFiles.SqlExt_RegisterEvent(Print);
            softwareFiles.PackageInfo = info;
            softwareFiles.Update_GUID = guid;
            softwareFiles.UPDATE_SqlConnectionStringBuilder = update;

            // With &&, program files are not uploaded if the script upload fails. Update() is not
            // called here, unlike in the installer.
            bool bRes = scriptFiles.Upload() && softwareFiles.Upload();
            Console.WriteLine(bRes ? "Пакет загружен в базу обновлений." : "*** Ошибка загрузки пакета.");
            return bRes ? 0 : 1;
        }
    }
}
