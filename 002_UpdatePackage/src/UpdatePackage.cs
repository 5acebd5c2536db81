/*
 * Opens an encrypted ZIP update package, clears a temporary folder, extracts the file named by the
 * package description, and then extracts the content folders that description selects. Calls go in
 * this order: set FileFullName, which derives the archive password from the file name;
 * PrepareTempFolder; PackageInfo_Load, which builds a Package, routes its messages and progress
 * through this object's handlers, and loads it from the temp folder; then Extract, which checks
 * each entry against that Package. Each step returns true or false, and the details go to
 * registered delegates as operation name, message, success flag and elapsed time.
 */
using System;
using System.Text;

using System.IO;
using System.Diagnostics;

using Ionic.Zip;
using Ionic.Zlib;

namespace UpdatePackage
{
    public class UpdatePackage
    {
        /// <summary>
        /// Every call made by this class passes a success flag and an elapsed time. The nullable
        /// parameters leave room for messages forwarded from the Package.
        /// </summary>
        public delegate void UpdatePackage_Handler   (String operationName, String operationMessage, Boolean? isSuccess, TimeSpan? timeElapsed);
        private UpdatePackage_Handler UpdatePackage_ListOfHandlers;
        private void OnUpdatePackageEvent(String operationName, String operationMessage, Boolean? isSuccess, TimeSpan? timeElapsed)
        {
            if (UpdatePackage_ListOfHandlers != null) UpdatePackage_ListOfHandlers(operationName, operationMessage, isSuccess, timeElapsed);
        }
        /// <summary>
        /// Handlers are combined with +=, so registering the same method twice makes it run twice.
        /// Nothing removes a handler, and handlers run synchronously on the calling thread.
        /// </summary>
        public void UpdatePackage_RegisterEvent(UpdatePackage_Handler methodToCall)
        {
            UpdatePackage_ListOfHandlers += methodToCall;
        }

        /// <summary>
        /// Given to the Package in PackageInfo_Load, so its messages reach the same handler list as
        /// this class's own.
        /// </summary>
        private void OnPackageInfoEvent(String operationName, String operationMessage, Boolean? isSuccess, TimeSpan? timeElapsed)
        {
            if (UpdatePackage_ListOfHandlers != null) UpdatePackage_ListOfHandlers(operationName, operationMessage, isSuccess, timeElapsed);
        }    

        public delegate void ExtractPackage_Handler (Object sender, ExtractProgressEventArgs e);
        private ExtractPackage_Handler ExtractPackage_ListOfHandlers;
        /// <summary>
        /// Attached to each opened archive's ExtractProgress, so callers get the library's
        /// per-entry progress without needing the archive object.
        /// </summary>
        private void OnExtractProgressEvent(Object sender, ExtractProgressEventArgs e)
        {
            if (ExtractPackage_ListOfHandlers != null) ExtractPackage_ListOfHandlers(sender, e);
        }
        public void ExtractPackage_RegisterEvent(ExtractPackage_Handler methodToCall)
        {
            ExtractPackage_ListOfHandlers += methodToCall;
        }

        public delegate void ProgressTotal_Handler(int maximum, int value);
        private ProgressTotal_Handler ProgressTotal_ListOfHandlers;
        /// <summary>
        /// Extract reports the entry count as the maximum and the 1-based entry index as the value.
        /// Extract_UpdateInfo reports 1 of 1.
        /// </summary>
        private void OnProgressTotalEvent(int maximum, int value)
        {
            if (ProgressTotal_ListOfHandlers != null) ProgressTotal_ListOfHandlers(maximum, value);
        }
        public void ProgressTotal_RegisterEvent(ProgressTotal_Handler methodToCall)
        {
            ProgressTotal_ListOfHandlers += methodToCall;
        }

        /// <summary>
        /// Only forwarded from the Package. This class never reports step progress itself.
        /// </summary>
        public delegate void ProgressStep_Handler(int maximum, int value);
        private ProgressStep_Handler ProgressStep_ListOfHandlers;
        private void OnProgressStepEvent(int maximum, int value)
        {
            if (ProgressStep_ListOfHandlers != null) ProgressStep_ListOfHandlers(maximum, value);
        }
        public void ProgressStep_RegisterEvent(ProgressStep_Handler methodToCall)
        {
            ProgressStep_ListOfHandlers += methodToCall;
        }

        /// <summary>
        /// The same code page is used when reading the archive and as AlternateEncoding, so entry
        /// names are decoded the same way in both places.
        /// </summary>
        private const Int32 codePage = 866;

        /// <summary>
        /// These settings affect entries added or saved to an archive. Extraction uses each entry's
        /// stored method and the password.
        /// </summary>
        private readonly EncryptionAlgorithm package_EncryptionAlgorithm  = EncryptionAlgorithm.WinZipAes256;
        private readonly CompressionMethod   package_CompressionMethod    = CompressionMethod.Deflate;
        private readonly CompressionLevel    package_CompressionLevel     = CompressionLevel.Level9;

        /// <summary>
        /// The default extraction folder under the user's temp path, used when PrepareTempFolder is
        /// called with no argument.
        /// </summary>
        private readonly String tempFolderFullName_Template = Path.Combine(Path.GetTempPath(), "FOIS_UpdatePackage");

        /// <summary>
        /// The first part of the archive password. The rest comes from the version numbers in the
        /// file name.
        /// </summary>
        private const String passwordPrefix = @"PASSWORD_PREFIX_PLACEHOLDER";
        private String fileName;
        private String fileFullName;
        private String softwareVersionNumberFromFileName;
        private String databaseVersionNumberFromFileName;

        /// <summary>
        /// The file name is split on '-'. Part 1 is the software version and part 2 the database
        /// version, and each has its dots removed before it goes into the password.
        /// </summary>
        private const Char separatorInFileName = '-';
        private const Int32 softwareVersionNumberPosition = 1;
        private const Int32 databaseVersionNumberPosition = 2;
        private const String separatorInVersionNumber = ".";

        public Ionic.Zip.ZipFile UpdatePackage_ZipFile;

        /// <summary>
        /// Set to true in the constructor, which hides the per-item deletion messages in
        /// prepareTempFolder. Failures and the final result are always reported.
        /// </summary>
        private Boolean reportOnlyError;
        public UpdatePackage()
        {
            reportOnlyError = true;
        }

        private Package packageInfo;
        public Package PackageInfo
        {
            get { return packageInfo; }
            private set { packageInfo = value; }
        }

        private String tempFolderFullName;
        public String TempFolderFullName
        {
            get { return tempFolderFullName; }
            private set { tempFolderFullName = value; }
        }

        /// <summary>
        /// The setter derives the password's version parts, so it must run before any extraction. A
        /// null value makes SetFileName throw, because Split is called on a null name.
        /// </summary>
        public String FileFullName
        {
            get
            {
                return fileFullName;
            }
            set
            {
                fileFullName = value;
                SetFileName(); 
            }
        }

        public Boolean ReportOnlyError
        {
            get
            {
                return reportOnlyError;
            }
            set
            {
                reportOnlyError = value;
            }
        }
        
        /// <summary>
        /// For example, 'Pkg-1.2.3-4.5-x.zip' splits into 'Pkg', '1.2.3', '4.5' and 'x.zip', which
        /// gives '123' and '45'. With only two parts, as in 'Pkg-1.2.zip', the software part
        /// becomes '12zip', and the database part is not assigned, so it keeps its earlier value
        /// (null on a new object).
        /// </summary>
        private void SetFileName()
        {
            fileName = Path.GetFileName(fileFullName);

            String[] filePoints = fileName.Split(separatorInFileName);
            
            if (filePoints.Length > softwareVersionNumberPosition) softwareVersionNumberFromFileName = filePoints[softwareVersionNumberPosition].Replace(separatorInVersionNumber, String.Empty);
            if (filePoints.Length > databaseVersionNumberPosition) databaseVersionNumberFromFileName = filePoints[databaseVersionNumberPosition].Replace(separatorInVersionNumber, String.Empty);
        }
        
        /// <summary>
        /// Both overloads set TempFolderFullName first, because prepareTempFolder and every
        /// extraction read it.
        /// </summary>
        public Boolean PrepareTempFolder()
        {
            TempFolderFullName = tempFolderFullName_Template;
            
            return prepareTempFolder();
        }
        public Boolean PrepareTempFolder(String TempFolderFullName)
        {
            this.TempFolderFullName = TempFolderFullName;
            
            return prepareTempFolder();
        }
        /// <summary>
        /// Creates the folder when it is missing. Otherwise it empties the folder: subfolders are
        /// deleted recursively, then top-level files are deleted. The first failure is reported and
        /// returns false, and any remaining items stay in place. Exceptions from listing the folder
        /// or setting its attributes are not caught and reach the caller.
        /// </summary>
        private Boolean prepareTempFolder()
        {
            const string operationName = "Подготовка каталога для распаковки";

            Stopwatch sw = new Stopwatch();
            sw.Start();

            if (Directory.Exists(TempFolderFullName) == false)
            {
                try
                {
                    Directory.CreateDirectory(TempFolderFullName);

                    sw.Stop();
                    OnUpdatePackageEvent(operationName, @"Создан каталог " + MsgExtFunc.GetInBrackets(TempFolderFullName), true, sw.Elapsed);
                    return true;
                }
                catch (Exception ex)
                {
                    sw.Stop();
                    OnUpdatePackageEvent(operationName, @"Создание каталога " + MsgExtFunc.GetInBrackets(TempFolderFullName) + @": " + ex.Message, false, sw.Elapsed);
                    return false;
                }
            }
            else
            {
                // Only the folder's own attributes are reset. Files and subfolders inside keep
                // theirs.
                DirectoryInfo di = new DirectoryInfo(TempFolderFullName); di.Attributes = System.IO.FileAttributes.Normal;

                String[] directoryList = Directory.GetDirectories(TempFolderFullName, "*.*", SearchOption.TopDirectoryOnly);
                foreach (String currentDirectoryFullName in directoryList)
                {
                    try
                    {
                        Directory.Delete(currentDirectoryFullName, true);
                        // Per-item messages carry the time elapsed so far, because the stopwatch
                        // is still running.
                        if (reportOnlyError == false) OnUpdatePackageEvent(operationName, @"Удален каталог " + MsgExtFunc.GetInBrackets(currentDirectoryFullName), true, sw.Elapsed);
                    }
                    catch (Exception ex)
                    {
                        sw.Stop();
                        OnUpdatePackageEvent(operationName, @"Удаление каталога " + MsgExtFunc.GetInBrackets(currentDirectoryFullName) + @": " + ex.Message, false, sw.Elapsed);
                        return false;
                    }
                }

                String[] fileList = Directory.GetFiles(TempFolderFullName, "*.*", SearchOption.TopDirectoryOnly);
                foreach (String currentFileFullName in fileList)
                {
                    // A file named update.log survives the cleanup. The == comparison is exact and
                    // case-sensitive.
                    FileInfo currentFile = new FileInfo(currentFileFullName); if (currentFile.Name == "update.log") continue;

                    try
                    {
                        File.Delete(currentFileFullName);
                        if (reportOnlyError == false) OnUpdatePackageEvent(operationName, @"Удален файл " + MsgExtFunc.GetInBrackets(currentFileFullName), true, sw.Elapsed);
                    }
                    catch (Exception ex)
                    {
                        sw.Stop();
                        OnUpdatePackageEvent(operationName, @"Удаление файла " + MsgExtFunc.GetInBrackets(currentFileFullName) + @": " + ex.Message, false, sw.Elapsed);
                        return false;
                    }
                }

                sw.Stop();
                OnUpdatePackageEvent(operationName, TempFolderFullName, true, sw.Elapsed);
                return true;
            }
        }
        
        /// <summary>
        /// Creates a fresh Package on each call, registers this object's forwarders on it, extracts
        /// the description file, and then loads it. A failed extraction returns false before Load
        /// runs. Extract_UpdateInfo and Extract both read PackageInfo, so this must run before
        /// either of them.
        /// </summary>
        public Boolean PackageInfo_Load()
        {
            PackageInfo = new Package();

            PackageInfo.PackageInfo_RegisterEvent(OnPackageInfoEvent);
            PackageInfo.ProgressTotal_RegisterEvent(OnProgressTotalEvent);
            PackageInfo.ProgressStep_RegisterEvent(OnProgressStepEvent);

            if (Extract_UpdateInfo() == false) return false;

            return PackageInfo.Load(TempFolderFullName);
        }
        
        /// <summary>
        /// Extracts only the entries selected by PackageInfo.FileName, passed to
        /// ExtractSelectedEntries as the selection criterion, into the temp folder. Exceptions from
        /// ZipFile.Read occur outside the try and reach the caller. Extraction errors are reported
        /// and return false.
        /// </summary>
        public Boolean Extract_UpdateInfo()
        {
            const string operationName = "Распаковка";

            Stopwatch sw = new Stopwatch();
            sw.Start();

            ReadOptions readOptions = new ReadOptions();
            readOptions.Encoding = Encoding.GetEncoding(codePage);

            using (ZipFile UpdatePackage_ZipFile = ZipFile.Read(fileFullName, readOptions))
            {
                // The password is the prefix followed by both version strings. For
                // 'Pkg-1.2.3-4.5-x.zip' the prefix is followed by '12345'. A null version part
                // adds nothing to the concatenation.
                UpdatePackage_ZipFile.Password = passwordPrefix + softwareVersionNumberFromFileName + databaseVersionNumberFromFileName;
                UpdatePackage_ZipFile.Encryption = package_EncryptionAlgorithm;
                UpdatePackage_ZipFile.AlternateEncoding = Encoding.GetEncoding(codePage); // обработка ошибки “A file name or a file comment in the archive contains unicode” на машине пользователя 
                UpdatePackage_ZipFile.AlternateEncodingUsage = ZipOption.Always;          // обработка ошибки “A file name or a file comment in the archive contains unicode” на машине пользователя          
                UpdatePackage_ZipFile.CompressionMethod = package_CompressionMethod;
                UpdatePackage_ZipFile.CompressionLevel = package_CompressionLevel;

                // The handler is attached to this local archive, which is disposed at the end of
                // the using block, so the subscription ends with the call.
                UpdatePackage_ZipFile.ExtractProgress += OnExtractProgressEvent;

                int total = 1; int step = 0;

                try
                {
                    UpdatePackage_ZipFile.ExtractSelectedEntries(PackageInfo.FileName, string.Empty, TempFolderFullName);

                    sw.Stop();

                    OnProgressTotalEvent(total, step = step + 1);

                    return true;
                }
                catch (Exception ex)
                {
                    sw.Stop();
                    OnUpdatePackageEvent(operationName, MsgExtFunc.GetInBrackets(PackageInfo.FileName) + @": " + ex.Message, false, sw.Elapsed);
                    return false;
                }
            }
        }
        
        /// <summary>
        /// Walks every entry and extracts those NeedExtract selects, after checking that each
        /// target path stays inside the temp folder. The first out-of-folder path or extraction
        /// error stops the loop and returns false, and files already extracted stay on disk. Total
        /// progress advances for every entry, whether skipped or not, so its last value equals the
        /// entry count.
        /// </summary>
        public Boolean Extract()
        {
            const string operationName = "Распаковка";

            ReadOptions readOptions = new ReadOptions();
            readOptions.Encoding = Encoding.GetEncoding(codePage);

            using (ZipFile UpdatePackage_ZipFile = ZipFile.Read(fileFullName, readOptions))
            {
                UpdatePackage_ZipFile.Password = passwordPrefix + softwareVersionNumberFromFileName + databaseVersionNumberFromFileName;
                UpdatePackage_ZipFile.Encryption = package_EncryptionAlgorithm;
                UpdatePackage_ZipFile.AlternateEncoding = Encoding.GetEncoding(codePage); // обработка ошибки “A file name or a file comment in the archive contains unicode” на машине пользователя 
                UpdatePackage_ZipFile.AlternateEncodingUsage = ZipOption.Always;          // обработка ошибки “A file name or a file comment in the archive contains unicode” на машине пользователя          
                UpdatePackage_ZipFile.CompressionMethod = package_CompressionMethod;
                UpdatePackage_ZipFile.CompressionLevel = package_CompressionLevel;
                
                UpdatePackage_ZipFile.ExtractProgress += OnExtractProgressEvent;
                
                // For example, 200 entries give progress calls from 1 of 200 through 200 of 200
                // even if only 30 are extracted, and the summary then reads 30 of 200.
                int total = UpdatePackage_ZipFile.Entries.Count; int step = 0;
                int count = 0;

                Stopwatch sw = new Stopwatch();
                sw.Start();

                foreach (ZipEntry currentZipEntry in UpdatePackage_ZipFile)
                {
                    if (NeedExtract(currentZipEntry.FileName) == true)
                    {
                        // The check runs before extraction, so an entry whose name climbs out with
                        // '..' is refused before anything is written for it.
                        if (IsInsideTempFolder(currentZipEntry.FileName) == false)
                        {
                            sw.Stop();
                            OnUpdatePackageEvent(operationName, MsgExtFunc.GetInBrackets(currentZipEntry.FileName) + @": путь вне каталога распаковки", false, sw.Elapsed);
                            return false;
                        }
                        try
                        {
                            currentZipEntry.Extract(TempFolderFullName, ExtractExistingFileAction.OverwriteSilently);
                            count++;
                        }
                        catch (Exception ex)
                        {
                            sw.Stop();
                            OnUpdatePackageEvent(operationName, MsgExtFunc.GetInBrackets(PackageInfo.FileName) + @": " + ex.Message, false, sw.Elapsed);
                            return false;
                        }
                    }
                    OnProgressTotalEvent(total, step = step + 1);
                }

                sw.Stop();

                OnUpdatePackageEvent(operationName, @"распаковано " + count.ToString() + @" из " + UpdatePackage_ZipFile.Entries.Count.ToString(), true, sw.Elapsed);
            }
            return true;
        }
        /// <summary>
        /// Resolves the entry path against the temp folder and accepts it only if the full result
        /// still starts with the folder path plus a trailing separator. The separator keeps a
        /// sibling such as 'C:\Temp2' from passing as inside 'C:\Temp'. An empty folder name falls
        /// back to the current directory, and any path error counts as outside. For example, base
        /// 'C:\T\' with entry 'a/../../x' resolves to 'C:\x', which is refused.
        /// </summary>
        private Boolean IsInsideTempFolder(string ZipEntryFileName)
        {
            try
            {
                String baseFullName = Path.GetFullPath(String.IsNullOrEmpty(TempFolderFullName) ? "." : TempFolderFullName);
                if (baseFullName.EndsWith(Path.DirectorySeparatorChar.ToString()) == false) baseFullName += Path.DirectorySeparatorChar;

                String entryFullName = Path.GetFullPath(Path.Combine(baseFullName, ZipEntryFileName.Replace('/', Path.DirectorySeparatorChar)));
                return entryFullName.StartsWith(baseFullName, StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Decides by the entry's top folder, comparing its name against each Package folder name
        /// plus '/', the separator that ZIP entry names use; the comparison is case-sensitive.
        /// Prefixes are tried in the order database, software, components, license, and the first
        /// match decides. Entries under none of them, including files at the root, are skipped.
        /// Database entries are taken when an update is wanted and not skipped, or whenever script
        /// files are to be uploaded, even if skip is set.
        /// </summary>
        private Boolean NeedExtract(string ZipEntryFileName)
        {
            if (ZipEntryFileName.StartsWith(PackageInfo.DatabaseInfo.FolderName + @"/") == true)
            {
                if ((PackageInfo.DatabaseInfo.update == true && PackageInfo.DatabaseInfo.skip == false) || PackageInfo.DatabaseInfo.uploadScriptFiles)
                {
                    return true;
                }
            }
            else if (ZipEntryFileName.StartsWith(PackageInfo.SoftwareInfo.FolderName + @"/") == true)
            {
                if (PackageInfo.SoftwareInfo.upload == true && PackageInfo.SoftwareInfo.skip == false)
                {
                    return true;
                }
            }
            else if (ZipEntryFileName.StartsWith(PackageInfo.ComponentsInfo.FolderName + @"/") == true)
            {
                if (PackageInfo.ComponentsInfo.upload == true && PackageInfo.ComponentsInfo.skip == false)
                {
                    return true;
                }
            }
            else if (ZipEntryFileName.StartsWith(PackageInfo.LicenseInfo.FolderName + @"/") == true)
            {
                if (PackageInfo.LicenseInfo.update == true && PackageInfo.LicenseInfo.skip == false)
                {
                    return true;
                }
            }
            return false;
        }
    }
}
