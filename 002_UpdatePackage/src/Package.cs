/*
 * Reads an update package description from an XML file in a package folder and fills in four info
 * objects: program, database, license and components. Load is the single entry point. It walks the
 * root's child sections in document order, checks required attributes, converts typed values and
 * keeps every derived path inside its base folder. It reports each step through registered
 * callbacks: text messages with elapsed time, plus two progress counters that grow as sections
 * declare their item counts. Missing required data or a failed conversion stops Load with false.
 * Missing optional data only raises a failure message and parsing goes on.
 */
using System;
using System.IO;
using System.Xml;
using System.Diagnostics;

namespace UpdatePackage
{
    /// <summary>Информация о пакете обновлении</summary>
    public class Package
    {
        /// <summary>Название файла с информацией о пакете</summary>
        public readonly string FileName = "updateInfo.xml";
        private const string XML_Encoding = "utf-8";

        #region Делегаты
        /// <summary>
        /// Signature for status messages: the operation title, a message text, whether the step
        /// succeeded and how long it took. Every call in this class passes a non-null success flag
        /// and a non-null elapsed time, even though both parameters are nullable.
        /// </summary>
        public delegate void PackageInfo_Handler(string operationName, string operationMessage, bool? isSuccess, TimeSpan? timeElapsed);
        /// <summary>
        /// Overall progress callback. Maximum is the running sum of all item counts declared so
        /// far, so it can grow between calls, and value is the number of items processed across all
        /// sections.
        /// </summary>
        public delegate void ProgressTotal_Handler(Int32 maximum, Int32 value);
        /// <summary>
        /// Per-subsection progress callback with the same shape as the overall one. Maximum is the
        /// declared count of the current subsection, and value restarts from zero whenever a new
        /// subsection begins.
        /// </summary>
        public delegate void ProgressStep_Handler(Int32 maximum, Int32 value);
        #endregion

        #region События
        /// <summary>
        /// Multicast delegate fields that hold every registered handler. They stay null until the
        /// first registration, which is why each raise method checks for null before invoking.
        /// </summary>
        private PackageInfo_Handler PackageInfo_ListOfHandlers;
        private ProgressTotal_Handler ProgressTotal_ListOfHandlers;
        private ProgressStep_Handler ProgressStep_ListOfHandlers;
        #endregion

        #region Открытые свойства
        /// <summary>База данных</summary>
        public Database DatabaseInfo;
        /// <summary>Программа</summary>
        public Software SoftwareInfo;
        /// <summary>Лицензия</summary>
        public License LicenseInfo;
        /// <summary>Компоненты</summary>
        public Components ComponentsInfo;
        /// <summary>Сообщать о прогрессе обработки XML'а только если возникли ошибки</summary>
        public bool ReportOnlyError { get; set; }
        #endregion

        #region Закрытые переменные
        /// <summary>
        /// Backing field for FileFullName. Only Load assigns it, and it does so before any
        /// validation, so after a failed Load it still names the file that was attempted.
        /// </summary>
        private string _FileFullName;
        #endregion

        /// <summary>
        /// Creates the four info objects up front so Load can assign their fields directly without
        /// null checks. It also sets message reporting to errors only.
        /// </summary>
        public Package()
        {
            // With the default true, Load raises only failure messages and the final summary. Set
            // it to false before calling Load to also receive one message for each value loaded
            // successfully.
            ReportOnlyError = true;//по умолчанию
            DatabaseInfo = new Database();
            SoftwareInfo = new Software();
            LicenseInfo = new License();
            ComponentsInfo = new Components();
        }

        #region Регистрация событий
        /// <summary>
        /// Adds a handler with delegate combination. Handlers run in the order they were
        /// registered, and nothing in this class removes them. Registering the same method twice
        /// makes it run twice per message.
        /// </summary>
        public void PackageInfo_RegisterEvent(PackageInfo_Handler methodToCall) { PackageInfo_ListOfHandlers += methodToCall; }
        /// <summary>
        /// Raises the message event if any handler is registered. An exception thrown by a handler
        /// is not caught here, so it escapes from Load at whatever point the message was raised.
        /// </summary>
        private void OnPackageInfoEvent(string operationName, string operationMessage, bool? isSuccess, TimeSpan? timeElapsed) { if (PackageInfo_ListOfHandlers != null)PackageInfo_ListOfHandlers(operationName, operationMessage, isSuccess, timeElapsed); }

        /// <summary>
        /// Registers a handler for overall progress. It works the same way as the message
        /// registration above.
        /// </summary>
        public void ProgressTotal_RegisterEvent(ProgressTotal_Handler methodToCall) { ProgressTotal_ListOfHandlers += methodToCall; }
        /// <summary>
        /// Invokes the overall progress handlers only when at least one is registered, so progress
        /// updates cost nothing when no one is listening.
        /// </summary>
        private void OnProgressTotalEvent(int maximum, int value) { if (ProgressTotal_ListOfHandlers != null)ProgressTotal_ListOfHandlers(maximum, value); }

        /// <summary>
        /// Registers a handler for per-subsection progress, which is reset at the start of each
        /// counted subsection.
        /// </summary>
        public void ProgressStep_RegisterEvent(ProgressStep_Handler methodToCall) { ProgressStep_ListOfHandlers += methodToCall; }
        /// <summary>
        /// Invokes the per-subsection progress handlers only when at least one is registered.
        /// </summary>
        private void OnProgressStepEvent(int maximum, int value) { if (ProgressStep_ListOfHandlers != null)ProgressStep_ListOfHandlers(maximum, value); }
        #endregion

        #region Свойства
        /// <summary>Полное имя файла с информацией о пакете</summary>
        public string FileFullName
        {
            get { return _FileFullName; }
            // The setter is private, so the path can only be set by Load, which combines the
            // package folder with FileName.
            private set { _FileFullName = value; }
        }
        #endregion

        /// <summary>Загрузить информацию о пакете обновления из XML файла</summary>
        public bool Load(string UpdatePackage_TempFolderFullName)
        {
            // Returns false right away on a null or empty folder and raises no event, so callers
            // get no message text for this case.
            if (string.IsNullOrEmpty(UpdatePackage_TempFolderFullName)) return false;

            // The info file is always looked up under the fixed name in FileName, directly inside
            // the given folder. Path.Combine also adds the separator when the folder string lacks
            // one.
            FileFullName = Path.Combine(UpdatePackage_TempFolderFullName, FileName);

            string operationName = "Загрузка из XML файла информации о пакете обновления";
            // Times the whole load. Every early exit stops it before reporting, so the elapsed
            // time in the failure message covers the work done up to that exit.
            Stopwatch sw = new Stopwatch();
            
            sw.Start();

            // Progress state shared by all sections. totalValue grows by each declared Count, and
            // by 1 for License and Components. totalValueCurrent grows by one per child node
            // processed. stepValue and stepValueCurrent restart for each subsection. Example:
            // RemoveFolders Count=3 then AddFiles Count=2 gives overall events
            // (3,1),(3,2),(3,3),(5,4),(5,5) and step events (3,1..3) then (2,1),(2,2).
            Int32 totalValue = 0;
            Int32 totalValueCurrent = 0;
            Int32 stepValue = 0;
            Int32 stepValueCurrent = 0;

            // Checks for the file before parsing so that a missing file gets its own message
            // instead of a generic load exception text.
            if (!File.Exists(FileFullName))
            {
                sw.Stop();
                this.OnPackageInfoEvent(operationName, "Файл " + MsgExtFunc.GetInBrackets(FileFullName) + " не найден", false, sw.Elapsed); return false;
            }

            XmlDocument _XmlDocument = new XmlDocument();
            // A null resolver stops XmlDocument from fetching external resources, such as DTDs or
            // external entities, that the file refers to. Only the file's own content is parsed.
            _XmlDocument.XmlResolver = null;

            try
            {
                // Any load failure, whether malformed XML or an I/O error, is caught below and
                // turned into a failure message that includes the exception text, followed by a
                // false return.
                _XmlDocument.Load(FileFullName);
            }
            catch (Exception e)
            {
                sw.Stop();
                this.OnPackageInfoEvent(operationName, "Ошибка открытия XML документа из файла " + MsgExtFunc.GetInBrackets(FileFullName) + ": " + e.Message, false, sw.Elapsed); return false;
            }

            // The root element must be named exactly updateInfo (case-sensitive) and must have at
            // least one child. Otherwise Load stops before any section is read, leaving all four
            // info objects untouched.
            if (_XmlDocument.DocumentElement.Name != "updateInfo")
            {
                sw.Stop();
                this.OnPackageInfoEvent(operationName, "отсутствует основной раздел <updateInfo>", false, sw.Elapsed); return false;
            }
            else if (_XmlDocument.DocumentElement.HasChildNodes == false)
            {
                sw.Stop();
                this.OnPackageInfoEvent(operationName, "отсутствуют дочернии разделы", false, sw.Elapsed); return false;
            }

            // Per-section timer. It is reset and restarted when each known section begins, so the
            // elapsed time in that section's messages counts from the section start. Warnings do
            // not stop it; only failures and section completion do.
            Stopwatch sw_Params = new Stopwatch();

            // Sections are handled in document order, and children with other names, including
            // comment nodes, are skipped. Nothing is reset before the loop. A repeated section, or
            // a second Load on the same instance, overwrites single values and appends to the
            // lists already filled.
            foreach (XmlNode node in _XmlDocument.DocumentElement.ChildNodes)
            {
                // Program section. VersionNumber is required. VersionDateTime, FolderName,
                // ClearBeforeUpdate and ModuleBuild are optional, yet an unparseable optional
                // value still stops the load. Attributes are read before child subsections, so
                // FolderName is already known when AddFile paths are built.
                if (node.Name == "Software")
                {
                    sw_Params.Reset();
                    sw_Params.Start();

                    // Absent and empty attributes are treated as separate cases with separate
                    // messages. Both are fatal here because the version number is required.
                    if (node.Attributes["VersionNumber"] != null)
                    {
                        if (string.IsNullOrEmpty(node.Attributes["VersionNumber"].Value) == false)
                        {
                            SoftwareInfo.VersionNumber = node.Attributes["VersionNumber"].Value;
                            if (this.ReportOnlyError == false) this.OnPackageInfoEvent(operationName, "загружено значение обязательного параметра <VersionNumber> из раздела <Software>: " + SoftwareInfo.VersionNumber, true, sw_Params.Elapsed);
                        }
                        else
                        {
                            sw_Params.Stop();
                            // Every fatal branch stops the section timer, reports and returns
                            // false. Values already assigned to the info objects earlier in this
                            // call are left as they are.
                            this.OnPackageInfoEvent(operationName, "в разделе <Software> не определено значение обязательного параметра <VersionNumber>", false, sw_Params.Elapsed); return false;
                        }
                    }
                    else
                    {
                        sw_Params.Stop();
                        this.OnPackageInfoEvent(operationName, "в разделе <Software> отсутствует обязательный параметр <VersionNumber>", false, sw_Params.Elapsed); return false;
                    }

                    // Optional date attribute, converted with Convert.ToDateTime, which parses
                    // using the current culture. The same text can therefore parse differently, or
                    // fail, on machines with different regional settings.
                    if (node.Attributes["VersionDateTime"] != null)
                    {
                        if (string.IsNullOrEmpty(node.Attributes["VersionDateTime"].Value) == false)
                        {
                            try
                            {
                                SoftwareInfo.VersionDateTime = Convert.ToDateTime(node.Attributes["VersionDateTime"].Value);
                                if (this.ReportOnlyError == false) this.OnPackageInfoEvent(operationName, "загружено значение параметра <VersionDateTime> из раздела <Software>: " + SoftwareInfo.VersionDateTime.ToString(), true, sw_Params.Elapsed);
                            }
                            catch (Exception e)
                            {
                                sw_Params.Stop();
                                this.OnPackageInfoEvent(operationName, "ошибка конвертации в DateTime значения параметра <VersionDateTime> из раздела <Software>: " + e.Message, false, sw_Params.Elapsed); return false;
                            }
                        }
                        else
                        {
                            // Optional-value warnings are raised with isSuccess false regardless
                            // of ReportOnlyError, but they do not stop the load. Handlers cannot
                            // tell a warning from a fatal error by the flag alone; only a fatal
                            // error is followed by a false return.
                            this.OnPackageInfoEvent(operationName, "в разделе <Software> не определено значение параметра <VersionDateTime>", false, sw_Params.Elapsed);
                        }
                    }
                    else
                    {
                        this.OnPackageInfoEvent(operationName, "в разделе <Software> отсутствует параметр <VersionDateTime>", false, sw_Params.Elapsed);
                    }

                    // Optional subfolder of the package folder that holds the program files. When
                    // it is present, the full folder path is computed and checked before any child
                    // subsection uses it.
                    if (node.Attributes["FolderName"] != null)
                    {
                        if (string.IsNullOrEmpty(node.Attributes["FolderName"].Value) == false)
                        {
                            SoftwareInfo.FolderName = node.Attributes["FolderName"].Value;
                            // Path.Combine returns the second argument unchanged when it is
                            // rooted, so an absolute FolderName replaces the package folder. The
                            // containment check on the next line catches that case as well as
                            // "..".
                            SoftwareInfo.FullFolderName = Path.Combine(UpdatePackage_TempFolderFullName, SoftwareInfo.FolderName);
                            // Rejects a folder that resolves outside the package folder. Example:
                            // folder C:\pkg with FolderName ..\other resolves to C:\other, which
                            // is outside, so Load returns false. FolderName "." resolves to the
                            // package folder itself and is accepted.
                            if (!IsPathInsideFolder(UpdatePackage_TempFolderFullName, SoftwareInfo.FullFolderName))
                            {
                                sw_Params.Stop();
                                this.OnPackageInfoEvent(operationName, "значение параметра <FolderName> из раздела <Software> выходит за пределы каталога пакета обновления: " + SoftwareInfo.FolderName, false, sw_Params.Elapsed); return false;
                            }
                            if (this.ReportOnlyError == false) this.OnPackageInfoEvent(operationName, "загружено значение параметра <FolderName> из раздела <Software>: " + SoftwareInfo.FolderName, true, sw_Params.Elapsed);
                        }
                        else
                        {
                            this.OnPackageInfoEvent(operationName, "в разделе <Software> не определено значение параметра <FolderName>", false, sw_Params.Elapsed);
                        }
                    }
                    else
                    {
                        this.OnPackageInfoEvent(operationName, "в разделе <Software> отсутствует параметр <FolderName>", false, sw_Params.Elapsed);
                    }

                    // Convert.ToBoolean accepts only "True" or "False", in any letter case and
                    // with surrounding spaces. Values such as "1" or "yes" throw, and the catch
                    // turns that into a fatal error.
                    if (node.Attributes["ClearBeforeUpdate"] != null)
                    {
                        if (string.IsNullOrEmpty(node.Attributes["ClearBeforeUpdate"].Value) == false)
                        {
                            try
                            {
                                SoftwareInfo.ClearBeforeUpdate = Convert.ToBoolean(node.Attributes["ClearBeforeUpdate"].Value);
                                if (this.ReportOnlyError == false) this.OnPackageInfoEvent(operationName, "загружено значение параметра <ClearBeforeUpdate> из раздела <Software>: " + SoftwareInfo.ClearBeforeUpdate.ToString(), true, sw_Params.Elapsed);
                            }
                            catch (Exception e)
                            {
                                sw_Params.Stop();
                                this.OnPackageInfoEvent(operationName, "ошибка конвертации в Boolean значения параметра <ClearBeforeUpdate> из раздела <Software>: " + e.Message, false, sw_Params.Elapsed); return false;
                            }
                        }
                        else
                        {
                            this.OnPackageInfoEvent(operationName, "в разделе <Software> не определено значение параметра <ClearBeforeUpdate>", false, sw_Params.Elapsed);
                        }
                    }
                    else
                    {
                        this.OnPackageInfoEvent(operationName, "в разделе <Software> отсутствует параметр <ClearBeforeUpdate>", false, sw_Params.Elapsed);
                    }

                    // Parsed with the same Boolean rules as ClearBeforeUpdate: an absent or empty
                    // value only warns, while unparseable text fails the load.
                    if (node.Attributes["ModuleBuild"] != null)
                    {
                        if (string.IsNullOrEmpty(node.Attributes["ModuleBuild"].Value) == false)
                        {
                            try
                            {
                                SoftwareInfo.ModuleBuild = Convert.ToBoolean(node.Attributes["ModuleBuild"].Value);
                                if (this.ReportOnlyError == false) this.OnPackageInfoEvent(operationName, "загружено значение параметра <ModuleBuild> из раздела <Software>: " + SoftwareInfo.ModuleBuild.ToString(), true, sw_Params.Elapsed);
                            }
                            catch (Exception e)
                            {
                                sw_Params.Stop();
                                this.OnPackageInfoEvent(operationName, "ошибка конвертации в Boolean значения параметра <ModuleBuild> из раздела <Software>: " + e.Message, false, sw_Params.Elapsed); return false;
                            }
                        }
                        else
                        {
                            this.OnPackageInfoEvent(operationName, "в разделе <Software> не определено значение параметра <ModuleBuild>", false, sw_Params.Elapsed);
                        }
                    }
                    else
                    {
                        this.OnPackageInfoEvent(operationName, "в разделе <Software> отсутствует параметр <ModuleBuild>", false, sw_Params.Elapsed);
                    }

                    // Subsections are read, and the flags derived from them set, only when the
                    // program element has children. A program element with no children skips both
                    // the count checks and the "nothing to update" warning, so SoftwareInfo.upload
                    // is not set in this call.
                    if (node.HasChildNodes == true)
                    {
                        XmlNodeList xmlNodeList_Software = node.ChildNodes;

                        foreach (XmlNode xmlNode_Software in xmlNodeList_Software)
                        {
                            // A RemoveFolders element with no children is skipped entirely: its
                            // Count is not read and it adds nothing to progress. When the element
                            // does have children, Count becomes required.
                            if ((xmlNode_Software.Name == "RemoveFolders") && (xmlNode_Software.HasChildNodes == true))
                            {
                                if (xmlNode_Software.Attributes["Count"] != null)
                                {
                                    if (string.IsNullOrEmpty(xmlNode_Software.Attributes["Count"].Value) == false)
                                    {
                                        try
                                        {
                                            // Convert.ToInt32 throws on non-numeric text, decimals
                                            // or values beyond Int32, and these become fatal
                                            // errors. A zero or negative count is accepted as is
                                            // and only later fails to match the number of loaded
                                            // entries.
                                            SoftwareInfo.RemoveFoldersCount = Convert.ToInt32(xmlNode_Software.Attributes["Count"].Value);
                                            if (this.ReportOnlyError == false) this.OnPackageInfoEvent(operationName, "загружено значение обязательного параметра <Count> из подраздела <RemoveFolders> раздела <Software>: " + SoftwareInfo.RemoveFoldersCount.ToString(), true, sw_Params.Elapsed);
                                            // Adds this subsection's declared size to the overall
                                            // maximum and starts a fresh step range of that size.
                                            // Reported maxima come from the declared Count, not
                                            // from the number of children actually present.
                                            totalValue += SoftwareInfo.RemoveFoldersCount;
                                            stepValue = SoftwareInfo.RemoveFoldersCount;
                                            stepValueCurrent = 0;
                                        }
                                        catch (Exception e)
                                        {
                                            sw_Params.Stop();
                                            this.OnPackageInfoEvent(operationName, "ошибка конвертации в Int значения обязательного параметра <Count> из подраздела <RemoveFolders> раздела <Software>: " + e.Message, false, sw_Params.Elapsed); return false;
                                        }
                                    }
                                    else
                                    {
                                        sw_Params.Stop();
                                        this.OnPackageInfoEvent(operationName, "в подразделе <RemoveFolders> раздела <Software> не определено значение обязательного параметра <Count>", false, sw_Params.Elapsed); return false;
                                    }
                                }
                                else
                                {
                                    sw_Params.Stop();
                                    this.OnPackageInfoEvent(operationName, "в подразделе <RemoveFolders> раздела <Software> отсутствует обязательный параметр <Count>", false, sw_Params.Elapsed); return false;
                                }

                                XmlNodeList xmlNodeList_RemoveFolders = xmlNode_Software.ChildNodes;
                                // Counts every child node, whatever its name, so the ordinal in
                                // messages is the node's position inside the subsection rather
                                // than the number of matching elements.
                                Int32 count_RemoveFolders = 0;//счетчик дочерних элементов

                                foreach (XmlNode xmlNode_RemoveFolders in xmlNodeList_RemoveFolders)
                                {
                                    count_RemoveFolders++;

                                    // Only elements named RemoveFolder are validated and stored.
                                    // Other child nodes are passed over silently but still advance
                                    // the counter and the progress below.
                                    if (xmlNode_RemoveFolders.Name == "RemoveFolder")
                                    {
                                        if (xmlNode_RemoveFolders.Attributes["Name"] != null)
                                        {
                                            if (string.IsNullOrEmpty(xmlNode_RemoveFolders.Attributes["Name"].Value) == false)
                                            {
                                                // The folder name is kept exactly as written in the
                                                // file. The list's final size is compared with Count
                                                // after all subsections have been read.
                                                SoftwareInfo.RemoveFolders_List.Add(xmlNode_RemoveFolders.Attributes["Name"].Value);
                                                if (this.ReportOnlyError == false) this.OnPackageInfoEvent(operationName, "дочерний элемент " + count_RemoveFolders.ToString() + ". загружено значение обязательного параметра <Name> из дочернего раздела <RemoveFolder> подраздела <RemoveFolders> раздела <Software>: " + xmlNode_RemoveFolders.Attributes["Name"].Value, true, sw_Params.Elapsed);
                                            }
                                            else
                                            {
                                                sw_Params.Stop();
                                                this.OnPackageInfoEvent(operationName, "дочерний элемент " + count_RemoveFolders.ToString() + ". в дочернем разделе <RemoveFolder> подраздела <RemoveFolders> раздела <Software> не определено значение обязательного параметра <Name>", false, sw_Params.Elapsed); return false;
                                            }
                                        }
                                        else
                                        {
                                            sw_Params.Stop();
                                            this.OnPackageInfoEvent(operationName, "дочерний элемент " + count_RemoveFolders.ToString() + ". в дочернем разделе <RemoveFolder> подраздела <RemoveFolders> раздела <Software> отсутствует обязательный параметр <Name>", false, sw_Params.Elapsed); return false;
                                        }
                                    }

                                    // Progress advances once per child node of any kind, so a
                                    // subsection with comments or stray elements can push the
                                    // current value past the declared maximum. Example: Count=2
                                    // with three child nodes gives step events (2,1),(2,2),(2,3).
                                    this.OnProgressTotalEvent(totalValue, ++totalValueCurrent);
                                    this.OnProgressStepEvent(stepValue, ++stepValueCurrent);
                                }
                            }
                            // File removal list. It follows the same pattern as RemoveFolders: it
                            // is skipped when empty, Count is required when it has children, and
                            // each RemoveFile needs a non-empty Name that is stored as written.
                            if ((xmlNode_Software.Name == "RemoveFiles") && (xmlNode_Software.HasChildNodes == true))
                            {
                                if (xmlNode_Software.Attributes["Count"] != null)
                                {
                                    if (string.IsNullOrEmpty(xmlNode_Software.Attributes["Count"].Value) == false)
                                    {
                                        try
                                        {
                                            // Overwrites the previous declared count. totalValue
                                            // accumulates across subsections while stepValue and
                                            // stepValueCurrent start over for this one.
                                            SoftwareInfo.RemoveFilesCount = Convert.ToInt32(xmlNode_Software.Attributes["Count"].Value);
                                            if (this.ReportOnlyError == false) this.OnPackageInfoEvent(operationName, "загружено значение обязательного параметра <Count> из подраздела <RemoveFiles> раздела <Software>: " + SoftwareInfo.RemoveFilesCount.ToString(), true, sw_Params.Elapsed);
                                            totalValue += SoftwareInfo.RemoveFilesCount;
                                            stepValue = SoftwareInfo.RemoveFilesCount;
                                            stepValueCurrent = 0;
                                        }
                                        catch (Exception e)
                                        {
                                            sw_Params.Stop();
                                            this.OnPackageInfoEvent(operationName, "ошибка конвертации в Int значения параметра <Count> из подраздела <RemoveFiles> раздела <Software>: " + e.Message, false, sw_Params.Elapsed); return false;
                                        }
                                    }
                                    else
                                    {
                                        sw_Params.Stop();
                                        this.OnPackageInfoEvent(operationName, "в подразделе <RemoveFiles> раздела <Software> не определено значение обязательного параметра <Count>", false, sw_Params.Elapsed); return false;
                                    }
                                }
                                else
                                {
                                    sw_Params.Stop();
                                    this.OnPackageInfoEvent(operationName, "в подразделе <RemoveFiles> раздела <Software> отсутствует обязательный параметр <Count>", false, sw_Params.Elapsed); return false;
                                }

                                XmlNodeList xmlNodeList_RemoveFiles = xmlNode_Software.ChildNodes;
                                Int32 count_RemoveFiles = 0;//счетчик дочерних элементов

                                foreach (XmlNode xmlNode_RemoveFiles in xmlNodeList_RemoveFiles)
                                {
                                    count_RemoveFiles++;
                                    
                                    // Only RemoveFile elements add to RemoveFiles_List. The node
                                    // counter and progress still move for every child node.
                                    if (xmlNode_RemoveFiles.Name == "RemoveFile")
                                    {
                                        if (xmlNode_RemoveFiles.Attributes["Name"] != null)
                                        {
                                            if (string.IsNullOrEmpty(xmlNode_RemoveFiles.Attributes["Name"].Value) == false)
                                            {
                                                SoftwareInfo.RemoveFiles_List.Add(xmlNode_RemoveFiles.Attributes["Name"].Value);
                                                if (this.ReportOnlyError == false) this.OnPackageInfoEvent(operationName, "дочерний элемент " + count_RemoveFiles.ToString() + ". загружено значение обязательного параметра <Name> из дочернего раздела <RemoveFile> подраздела <RemoveFiles> раздела <Software>: " + xmlNode_RemoveFiles.Attributes["Name"].Value, true, sw_Params.Elapsed);
                                            }
                                            else
                                            {
                                                sw_Params.Stop();
                                                this.OnPackageInfoEvent(operationName, "дочерний элемент " + count_RemoveFiles.ToString() + ". в дочернем разделе <RemoveFile> подраздела <RemoveFiles> раздела <Software> не определено значение обязательного параметра <Name>", false, sw_Params.Elapsed); return false;
                                            }
                                        }
                                        else
                                        {
                                            sw_Params.Stop();
                                            this.OnPackageInfoEvent(operationName, "дочерний элемент " + count_RemoveFiles.ToString() + ". в дочернем разделе <RemoveFile> подраздела <RemoveFiles> раздела <Software> отсутствует обязательный параметр <Name>", false, sw_Params.Elapsed); return false;
                                        }
                                    }

                                    this.OnProgressTotalEvent(totalValue, ++totalValueCurrent);
                                    this.OnProgressStepEvent(stepValue, ++stepValueCurrent);
                                }
                            }
                            // Folder add list. It follows the same required-Count and per-element
                            // Name rules as the removal lists. Its entries later decide, together
                            // with AddFiles, whether the program part counts as something to
                            // upload.
                            if ((xmlNode_Software.Name == "AddFolders") && (xmlNode_Software.HasChildNodes == true))
                            {
                                if (xmlNode_Software.Attributes["Count"] != null)
                                {
                                    if (string.IsNullOrEmpty(xmlNode_Software.Attributes["Count"].Value) == false)
                                    {
                                        try
                                        {
                                            // Declared folder count, later compared with the
                                            // number of AddFolder names actually stored.
                                            SoftwareInfo.AddFoldersCount = Convert.ToInt32(xmlNode_Software.Attributes["Count"].Value);
                                            if (this.ReportOnlyError == false) this.OnPackageInfoEvent(operationName, "загружено значение обязательного параметра <Count> из подраздела <AddFolders> раздела <Software>: " + SoftwareInfo.AddFoldersCount.ToString(), true, sw_Params.Elapsed);
                                            totalValue += SoftwareInfo.AddFoldersCount;
                                            stepValue = SoftwareInfo.AddFoldersCount;
                                            stepValueCurrent = 0;
                                        }
                                        catch (Exception e)
                                        {
                                            sw_Params.Stop();
                                            this.OnPackageInfoEvent(operationName, "ошибка конвертации в Int значения параметра <Count> из подраздела <AddFolders> раздела <Software>: " + e.Message, false, sw_Params.Elapsed); return false;
                                        }
                                    }
                                    else
                                    {
                                        sw_Params.Stop();
                                        this.OnPackageInfoEvent(operationName, "в подразделе <AddFolders> раздела <Software> не определено значение обязательного параметра <Count>", false, sw_Params.Elapsed); return false;
                                    }
                                }
                                else
                                {
                                    sw_Params.Stop();
                                    this.OnPackageInfoEvent(operationName, "в подразделе <AddFolders> раздела <Software> отсутствует обязательный параметр <Count>", false, sw_Params.Elapsed); return false;
                                }

                                XmlNodeList xmlNodeList_AddFolders = xmlNode_Software.ChildNodes;
                                Int32 count_AddFolders = 0;//счетчика дочерних элементов

                                foreach (XmlNode xmlNode_AddFolders in xmlNodeList_AddFolders)
                                {
                                    count_AddFolders++;

                                    if (xmlNode_AddFolders.Name == "AddFolder")
                                    {
                                        if (xmlNode_AddFolders.Attributes["Name"] != null)
                                        {
                                            if (string.IsNullOrEmpty(xmlNode_AddFolders.Attributes["Name"].Value) == false)
                                            {
                                                SoftwareInfo.AddFolders_List.Add(xmlNode_AddFolders.Attributes["Name"].Value);
                                                if (this.ReportOnlyError == false) this.OnPackageInfoEvent(operationName, "дочерний элемент " + count_AddFolders.ToString() + ". загружено значение обязательного параметра <Name> из дочернего раздела <AddFolder> подраздела <AddFolders> раздела <Software>: " + xmlNode_AddFolders.Attributes["Name"].Value, true, sw_Params.Elapsed);
                                            }
                                            else
                                            {
                                                sw_Params.Stop();
                                                this.OnPackageInfoEvent(operationName, "дочерний элемент " + count_AddFolders.ToString() + ". в дочернем разделе <AddFolder> подраздела <AddFolders> раздела <Software> не определено значение обязательного параметра <Name>", false, sw_Params.Elapsed); return false;
                                            }
                                        }
                                        else
                                        {
                                            sw_Params.Stop();
                                            this.OnPackageInfoEvent(operationName, "дочерний элемент " + count_AddFolders.ToString() + ". в дочернем разделе <AddFolder> подраздела <AddFolders> раздела <Software> отсутствует обязательный параметр <Name>", false, sw_Params.Elapsed); return false;
                                        }
                                    }

                                    this.OnProgressTotalEvent(totalValue, ++totalValueCurrent);
                                    this.OnProgressStepEvent(stepValue, ++stepValueCurrent);
                                }
                            }
                            // File add list. Unlike the other three lists, each entry is a record
                            // with a name, resolved path, timestamp, length and hash, and every
                            // one of these attributes is required.
                            if ((xmlNode_Software.Name == "AddFiles") && (xmlNode_Software.HasChildNodes == true))
                            {
                                if (xmlNode_Software.Attributes["Count"] != null)
                                {
                                    if (string.IsNullOrEmpty(xmlNode_Software.Attributes["Count"].Value) == false)
                                    {
                                        try
                                        {
                                            SoftwareInfo.AddFilesCount = Convert.ToInt32(xmlNode_Software.Attributes["Count"].Value);
                                            if (this.ReportOnlyError == false) this.OnPackageInfoEvent(operationName, "загружено значение обязательного параметра <Count> из подраздела <AddFiles> раздела <Software>: " + SoftwareInfo.AddFilesCount.ToString(), true, sw_Params.Elapsed);
                                            totalValue += SoftwareInfo.AddFilesCount;
                                            stepValue = SoftwareInfo.AddFilesCount;
                                            stepValueCurrent = 0;
                                        }
                                        catch (Exception e)
                                        {
                                            sw_Params.Stop();
                                            this.OnPackageInfoEvent(operationName, "ошибка конвертации в Int значения параметра <Count> из подраздела <AddFiles> раздела <Software>: " + e.Message, false, sw_Params.Elapsed); return false;
                                        }
                                    }
                                    else
                                    {
                                        sw_Params.Stop();
                                        this.OnPackageInfoEvent(operationName, "в подразделе <AddFiles> раздела <Software> не определено значение обязательного параметра <Count>", false, sw_Params.Elapsed); return false;
                                    }
                                }
                                else
                                {
                                    sw_Params.Stop();
                                    this.OnPackageInfoEvent(operationName, "в подразделе <AddFiles> раздела <Software> отсутствует обязательный параметр <Count>", false, sw_Params.Elapsed); return false;
                                }

                                XmlNodeList xmlNodeList_AddFiles = xmlNode_Software.ChildNodes;
                                Int32 count_AddFiles = 0;//счетчик дочерних элементов

                                foreach (XmlNode xmlNode_AddFiles in xmlNodeList_AddFiles)
                                {
                                    count_AddFiles++;
                                    
                                    if (xmlNode_AddFiles.Name == "AddFile")
                                    {
                                        // A fresh record for each AddFile element. It reaches the
                                        // list only after all of its attributes pass, so a failing
                                        // element leaves no partial entry behind.
                                        FileInfoExt fileInfo = new FileInfoExt();

                                        if (xmlNode_AddFiles.Attributes["Name"] != null)
                                        {
                                            if (string.IsNullOrEmpty(xmlNode_AddFiles.Attributes["Name"].Value) == false)
                                            {
                                                fileInfo.Name = xmlNode_AddFiles.Attributes["Name"].Value;
                                                // The full path is built only when the program
                                                // folder was resolved from FolderName earlier in
                                                // this section. Otherwise FullName is not assigned
                                                // here and keeps whatever value the record starts
                                                // with.
                                                if (string.IsNullOrEmpty(SoftwareInfo.FullFolderName) == false)
                                                {
                                                    fileInfo.FullName = Path.Combine(SoftwareInfo.FullFolderName, fileInfo.Name);
                                                    // The file must stay inside the program folder, not
                                                    // merely inside the package folder. Example: folder
                                                    // C:\pkg\app with Name ..\x.dll resolves to
                                                    // C:\pkg\x.dll, which is outside C:\pkg\app, so Load
                                                    // fails.
                                                    if (!IsPathInsideFolder(SoftwareInfo.FullFolderName, fileInfo.FullName))
                                                    {
                                                        sw_Params.Stop();
                                                        this.OnPackageInfoEvent(operationName, "дочерний элемент " + count_AddFiles.ToString() + ". значение параметра <Name> в дочернем разделе <AddFile> подраздела <AddFiles> раздела <Software> выходит за пределы каталога: " + fileInfo.Name, false, sw_Params.Elapsed); return false;
                                                    }
                                                }
                                                if (this.ReportOnlyError == false) this.OnPackageInfoEvent(operationName, "дочерний элемент " + count_AddFiles.ToString() + ". загружено значение обязательного параметра <Name> из дочернего раздела <AddFile> подраздела <AddFiles> раздела <Software>: " + fileInfo.Name, true, sw_Params.Elapsed);
                                            }
                                            else
                                            {
                                                sw_Params.Stop();
                                                this.OnPackageInfoEvent(operationName, "дочерний элемент " + count_AddFiles.ToString() + ". в дочернем разделе <AddFile> подраздела <AddFiles> раздела <Software> не определено значение обязательного параметра <Name>", false, sw_Params.Elapsed); return false;
                                            }
                                        }
                                        else
                                        {
                                            sw_Params.Stop();
                                            this.OnPackageInfoEvent(operationName, "дочерний элемент " + count_AddFiles.ToString() + ". в дочернем разделе <AddFile> подраздела <AddFiles> раздела <Software> отсутствует обязательный параметр <Name>", false, sw_Params.Elapsed); return false;
                                        }

                                        // The file timestamp is required here, unlike the optional
                                        // VersionDateTime. It uses the same culture-dependent
                                        // parsing, and any conversion failure stops the load.
                                        if (xmlNode_AddFiles.Attributes["LastWriteTime"] != null)
                                        {
                                            if (string.IsNullOrEmpty(xmlNode_AddFiles.Attributes["LastWriteTime"].Value) == false)
                                            {
                                                try
                                                {
                                                    fileInfo.LastWriteTime = Convert.ToDateTime(xmlNode_AddFiles.Attributes["LastWriteTime"].Value);
                                                    if (this.ReportOnlyError == false) this.OnPackageInfoEvent(operationName, "дочерний элемент " + count_AddFiles.ToString() + ". загружено значение обязательного параметра <LastWriteTime> из дочернего раздела <AddFile> подраздела <AddFiles> раздела <Software>: " + fileInfo.LastWriteTime.ToString(), true, sw_Params.Elapsed);
                                                }
                                                catch (Exception e)
                                                {
                                                    sw_Params.Stop();
                                                    this.OnPackageInfoEvent(operationName, "дочерний элемент " + count_AddFiles.ToString() + ". ошибка конвертации в DateTime значения параметра <LastWriteTime> в дочернем разделе <AddFile> подраздела <AddFiles> раздела <Software>: " + e.Message, false, sw_Params.Elapsed); return false;
                                                }
                                            }
                                            else
                                            {
                                                sw_Params.Stop();
                                                this.OnPackageInfoEvent(operationName, "дочерний элемент " + count_AddFiles.ToString() + ". в дочернем разделе <AddFile> подраздела <AddFiles> раздела <Software> не определено значение обязательного параметра <LastWriteTime>", false, sw_Params.Elapsed); return false;
                                            }
                                        }
                                        else
                                        {
                                            sw_Params.Stop();
                                            this.OnPackageInfoEvent(operationName, "дочерний элемент " + count_AddFiles.ToString() + ". в дочернем разделе <AddFile> подраздела <AddFiles> раздела <Software> отсутствует обязательный параметр <LastWriteTime>", false, sw_Params.Elapsed); return false;
                                        }

                                        if (xmlNode_AddFiles.Attributes["Length"] != null)
                                        {
                                            if (string.IsNullOrEmpty(xmlNode_AddFiles.Attributes["Length"].Value) == false)
                                            {
                                                // Length is stored as the raw attribute text with no
                                                // numeric conversion, so any non-empty string is
                                                // accepted here.
                                                fileInfo.Length = xmlNode_AddFiles.Attributes["Length"].Value;
                                                if (this.ReportOnlyError == false) this.OnPackageInfoEvent(operationName, "дочерний элемент " + count_AddFiles.ToString() + ". загружено значение обязательного параметра <Length> из дочернего раздела <AddFile> подраздела <AddFiles> раздела <Software>: " + fileInfo.Length, true, sw_Params.Elapsed);
                                            }
                                            else
                                            {
                                                sw_Params.Stop();
                                                this.OnPackageInfoEvent(operationName, "дочерний элемент " + count_AddFiles.ToString() + ". в дочернем разделе <AddFile> подраздела <AddFiles> раздела <Software> не определено значение обязательного параметра <Length>", false, sw_Params.Elapsed); return false;
                                            }
                                        }
                                        else
                                        {
                                            sw_Params.Stop();
                                            this.OnPackageInfoEvent(operationName, "дочерний элемент " + count_AddFiles.ToString() + ". в дочернем разделе <AddFile> подраздела <AddFiles> раздела <Software> отсутствует обязательный параметр <Length>", false, sw_Params.Elapsed); return false;
                                        }

                                        if (xmlNode_AddFiles.Attributes["Hash"] != null)
                                        {
                                            if (string.IsNullOrEmpty(xmlNode_AddFiles.Attributes["Hash"].Value) == false)
                                            {
                                                fileInfo.Hash = xmlNode_AddFiles.Attributes["Hash"].Value;
                                                // The success message for Hash names the attribute
                                                // but leaves out its value, unlike the other
                                                // attributes.
                                                if (this.ReportOnlyError == false) this.OnPackageInfoEvent(operationName, "дочерний элемент " + count_AddFiles.ToString() + ". загружено значение обязательного параметра <Hash> из дочернего раздела <AddFile> подраздела <AddFiles> раздела <Software>", true, sw_Params.Elapsed);
                                            }
                                            else
                                            {
                                                sw_Params.Stop();
                                                this.OnPackageInfoEvent(operationName, "дочерний элемент " + count_AddFiles.ToString() + ". в дочернем разделе <AddFile> подраздела <AddFiles> раздела <Software> не определено значение обязательного параметра <Hash>", false, sw_Params.Elapsed); return false;
                                            }
                                        }
                                        else
                                        {
                                            sw_Params.Stop();
                                            this.OnPackageInfoEvent(operationName, "дочерний элемент " + count_AddFiles.ToString() + ". в дочернем разделе <AddFile> подраздела <AddFiles> раздела <Software> отсутствует обязательный параметр <Hash>", false, sw_Params.Elapsed); return false;
                                        }

                                        // Added only after Name, LastWriteTime, Length and Hash
                                        // have all been accepted.
                                        SoftwareInfo.AddFiles_List.Add(fileInfo);
                                    }

                                    this.OnProgressTotalEvent(totalValue, ++totalValueCurrent);
                                    this.OnProgressStepEvent(stepValue, ++stepValueCurrent);
                                }
                            }                            
                        }

                        // Reconciles each list with its declared Count once all subsections have
                        // been read. A flag is set only when the list is non-empty and its size
                        // equals Count exactly. Example: Count=3 with two RemoveFolder elements
                        // raises a mismatch warning, leaves RemoveFolders unset and lets the load
                        // continue.
                        if (SoftwareInfo.RemoveFolders_List.Count > 0)
                        {
                            if (SoftwareInfo.RemoveFolders_List.Count == SoftwareInfo.RemoveFoldersCount)
                            {
                                SoftwareInfo.RemoveFolders = true;
                            }
                            else
                            {
                                this.OnPackageInfoEvent(operationName, "количество значений = " + SoftwareInfo.RemoveFolders_List.Count.ToString() + " загруженных из дочерних разделов <RemoveFolder> подраздела <RemoveFolders> раздела <Software> не соответствует значению = " + SoftwareInfo.RemoveFoldersCount.ToString() + " параметра <Count> подраздела <RemoveFolders> раздела <Software>", false, sw_Params.Elapsed);
                            }
                        }

                        // Same rule for file removals: a non-empty list whose size matches Count
                        // sets RemoveFiles, and a mismatch only warns.
                        if (SoftwareInfo.RemoveFiles_List.Count > 0)
                        {
                            if (SoftwareInfo.RemoveFiles_List.Count == SoftwareInfo.RemoveFilesCount)
                            {
                                SoftwareInfo.RemoveFiles = true;
                            }
                            else
                            {
                                this.OnPackageInfoEvent(operationName, "количество значений = " + SoftwareInfo.RemoveFiles_List.Count.ToString() + " загруженных из дочерних разделов <RemoveFile> подраздела <RemoveFiles> раздела <Software> не соответствует значению = " + SoftwareInfo.RemoveFilesCount.ToString() + " параметра <Count> подраздела <RemoveFiles> раздела <Software>", false, sw_Params.Elapsed);
                            }
                        }

                        // Same rule for folder additions. The resulting AddFolders flag feeds the
                        // upload decision below.
                        if (SoftwareInfo.AddFolders_List.Count > 0)
                        {
                            if (SoftwareInfo.AddFolders_List.Count == SoftwareInfo.AddFoldersCount)
                            {
                                SoftwareInfo.AddFolders = true;
                            }
                            else
                            {
                                this.OnPackageInfoEvent(operationName, "количество значений = " + SoftwareInfo.AddFolders_List.Count.ToString() + " загруженных из дочерних разделов <AddFolder> подраздела <AddFolders> раздела <Software> не соответствует значению = " + SoftwareInfo.AddFoldersCount.ToString() + " параметра <Count> подраздела <AddFolders> раздела <Software>", false, sw_Params.Elapsed);
                            }
                        }

                        // Same rule for file additions. The resulting AddFiles flag feeds the
                        // upload decision below.
                        if (SoftwareInfo.AddFiles_List.Count > 0)
                        {
                            if (SoftwareInfo.AddFiles_List.Count == SoftwareInfo.AddFilesCount)
                            {
                                SoftwareInfo.AddFiles = true;
                            }
                            else
                            {
                                this.OnPackageInfoEvent(operationName, "количество значений = " + SoftwareInfo.AddFiles_List.Count.ToString() + " загруженных из дочерних разделов <AddFile> подраздела <AddFiles> раздела <Software> не соответствует значению = " + SoftwareInfo.AddFilesCount.ToString() + " параметра <Count> подраздела <AddFiles> раздела <Software>", false, sw_Params.Elapsed);
                            }
                        }

                        // The program part is marked for upload only when at least one add list
                        // passed reconciliation. A package that only removes folders or files gets
                        // the "nothing to update" warning and leaves upload unset, even though its
                        // removal flags may be set.
                        if (SoftwareInfo.AddFolders || SoftwareInfo.AddFiles)
                        {
                            SoftwareInfo.upload = true;
                        }
                        else
                        {
                            this.OnPackageInfoEvent(operationName, "Нет каталогов или файлов для обновления", false, sw_Params.Elapsed);
                        }
                    }

                    // Stops the section timer and, when success messages are enabled, reports the
                    // total time spent on the program section.
                    sw_Params.Stop();
                    if (this.ReportOnlyError == false) this.OnPackageInfoEvent(operationName, "загрузка раздела <Software>", true, sw_Params.Elapsed);
                }
                // Database section. VersionNumber is required. The date, FolderName and
                // uploadScriptFiles are optional, and an unparseable optional value still fails
                // the load. The ScriptsFiles subsection supplies the scripts, which are sorted by
                // their Number.
                if (node.Name == "Database")
                {
                    sw_Params.Reset();
                    sw_Params.Start();

                    if (node.Attributes["VersionNumber"] != null)
                    {
                        if (string.IsNullOrEmpty(node.Attributes["VersionNumber"].Value) == false)
                        {
                            DatabaseInfo.VersionNumber = node.Attributes["VersionNumber"].Value;
                            if (this.ReportOnlyError == false) this.OnPackageInfoEvent(operationName, "загружено значение обязательного параметра <VersionNumber> из раздела <Database>: " + DatabaseInfo.VersionNumber, true, sw_Params.Elapsed);
                        }
                        else
                        {
                            sw_Params.Stop();
                            this.OnPackageInfoEvent(operationName, "в разделе <Database> не определено значение обязательного параметра <VersionNumber>", false, sw_Params.Elapsed); return false;
                        }
                    }
                    else
                    {
                        sw_Params.Stop();
                        this.OnPackageInfoEvent(operationName, "в разделе <Database> отсутствует обязательный параметр <VersionNumber>", false, sw_Params.Elapsed); return false;
                    }

                    // The date is read from the attribute named VersionDate and stored in
                    // VersionDateTime. Culture-dependent parsing applies here too.
                    if (node.Attributes["VersionDate"] != null)
                    {
                        if (string.IsNullOrEmpty(node.Attributes["VersionDate"].Value) == false)
                        {
                            try
                            {
                                DatabaseInfo.VersionDateTime = Convert.ToDateTime(node.Attributes["VersionDate"].Value);
                                if (this.ReportOnlyError == false) this.OnPackageInfoEvent(operationName, "загружено значение параметра <VersionDate> из раздела <Database>: " + DatabaseInfo.VersionDateTime.ToString(), true, sw_Params.Elapsed);
                            }
                            catch (Exception e)
                            {
                                sw_Params.Stop();
                                this.OnPackageInfoEvent(operationName, "ошибка конвертации в DateTime значения параметра <VersionDate> из раздела <Database>: " + e.Message, false, sw_Params.Elapsed); return false;
                            }
                        }
                        else
                        {
                            this.OnPackageInfoEvent(operationName, "в разделе <Database> не определено значение параметра <VersionDate>", false, sw_Params.Elapsed);
                        }
                    }
                    else
                    {
                        this.OnPackageInfoEvent(operationName, "в разделе <Database> отсутствует параметр <VersionDate>", false, sw_Params.Elapsed);
                    }

                    // Optional scripts folder. It must resolve inside the package folder by the
                    // same containment rule used for the program folder.
                    if (node.Attributes["FolderName"] != null)
                    {
                        if (string.IsNullOrEmpty(node.Attributes["FolderName"].Value) == false)
                        {
                            DatabaseInfo.FolderName = node.Attributes["FolderName"].Value;
                            DatabaseInfo.FullFolderName = Path.Combine(UpdatePackage_TempFolderFullName, DatabaseInfo.FolderName);
                            if (!IsPathInsideFolder(UpdatePackage_TempFolderFullName, DatabaseInfo.FullFolderName))
                            {
                                sw_Params.Stop();
                                this.OnPackageInfoEvent(operationName, "значение параметра <FolderName> из раздела <Database> выходит за пределы каталога пакета обновления: " + DatabaseInfo.FolderName, false, sw_Params.Elapsed); return false;
                            }
                            if (this.ReportOnlyError == false) this.OnPackageInfoEvent(operationName, "загружено значение параметра <FolderName> из раздела <Database>: " + DatabaseInfo.FolderName, true, sw_Params.Elapsed);
                        }
                        else
                        {
                            this.OnPackageInfoEvent(operationName, "в разделе <Database> не определено значение параметра <FolderName>", false, sw_Params.Elapsed);
                        }
                    }
                    else
                    {
                        this.OnPackageInfoEvent(operationName, "в разделе <Database> отсутствует параметр <FolderName>", false, sw_Params.Elapsed);
                    }

                    // Optional Boolean, parsed with Convert.ToBoolean rules: only True or False in
                    // any case is accepted, and anything else is fatal.
                    if (node.Attributes["uploadScriptFiles"] != null)
                    {
                        if (string.IsNullOrEmpty(node.Attributes["uploadScriptFiles"].Value) == false)
                        {
                            try
                            {
                                DatabaseInfo.uploadScriptFiles = Convert.ToBoolean(node.Attributes["uploadScriptFiles"].Value);
                                if (this.ReportOnlyError == false) this.OnPackageInfoEvent(operationName, "загружено значение параметра <uploadScriptFiles> из раздела <Database>: " + DatabaseInfo.uploadScriptFiles.ToString(), true, sw_Params.Elapsed);
                            }
                            catch (Exception e)
                            {
                                sw_Params.Stop();
                                this.OnPackageInfoEvent(operationName, "ошибка конвертации в Boolean значения параметра <uploadScriptFiles> из раздела <Database>: " + e.Message, false, sw_Params.Elapsed); return false;
                            }
                        }
                        else
                        {
                            this.OnPackageInfoEvent(operationName, "в разделе <Database> не определено значение параметра <uploadScriptFiles>", false, sw_Params.Elapsed);
                        }
                    }
                    else
                    {
                        this.OnPackageInfoEvent(operationName, "в разделе <Database> отсутствует параметр <uploadScriptFiles>", false, sw_Params.Elapsed);
                    }

                    if (node.HasChildNodes == true)
                    {
                        XmlNodeList xmlNodeList_Database = node.ChildNodes;

                        foreach (XmlNode xmlNode_Database in xmlNodeList_Database)
                        {
                            // The subsection element is matched by the name ScriptsFiles and must
                            // have children. Its Count is required and feeds progress like the
                            // program lists.
                            if ((xmlNode_Database.Name == "ScriptsFiles") && (xmlNode_Database.HasChildNodes == true))
                            {
                                if (xmlNode_Database.Attributes["Count"] != null)
                                {
                                    if (string.IsNullOrEmpty(xmlNode_Database.Attributes["Count"].Value) == false)
                                    {
                                        try
                                        {
                                            DatabaseInfo.ScriptFilesCount = Convert.ToInt32(xmlNode_Database.Attributes["Count"].Value);
                                            if (this.ReportOnlyError == false) this.OnPackageInfoEvent(operationName, "загружено значение обязательного параметра <Count> из подраздела <ScriptsFiles> раздела <Database>: " + DatabaseInfo.ScriptFilesCount.ToString(), true, sw_Params.Elapsed);
                                            totalValue += DatabaseInfo.ScriptFilesCount;
                                            stepValue = DatabaseInfo.ScriptFilesCount;
                                            stepValueCurrent = 0;
                                        }
                                        catch (Exception e)
                                        {
                                            sw_Params.Stop();
                                            this.OnPackageInfoEvent(operationName, "ошибка конвертации в Int значения обязательного параметра <Count> из подраздела <ScriptsFiles> раздела <Database>: " + e.Message, false, sw_Params.Elapsed); return false;
                                        }
                                    }
                                    else
                                    {
                                        sw_Params.Stop();
                                        this.OnPackageInfoEvent(operationName, "в подразделе <ScriptsFiles> раздела <Database> не определено значение обязательного параметра <Count>", false, sw_Params.Elapsed); return false;
                                    }
                                }
                                else
                                {
                                    sw_Params.Stop();
                                    this.OnPackageInfoEvent(operationName, "в подразделе <ScriptsFiles> раздела <Database> отсутствует обязательный параметр <Count>", false, sw_Params.Elapsed); return false;
                                }

                                XmlNodeList xmlNodeList_ScriptsFiles = xmlNode_Database.ChildNodes;
                                Int32 count_ScriptsFiles = 0;//счетчик дочерних элементов
                                
                                foreach (XmlNode xmlNode_ScriptsFiles in xmlNodeList_ScriptsFiles)
                                {
                                    count_ScriptsFiles++;
                                    
                                    if (xmlNode_ScriptsFiles.Name == "ScriptFile")
                                    {
                                        // A new script record for each ScriptFile element. It is
                                        // added only after all seven attributes pass validation.
                                        ScriptFileInfoExt scriptFileInfo = new ScriptFileInfoExt();

                                        if (xmlNode_ScriptsFiles.Attributes["Name"] != null)
                                        {
                                            if (string.IsNullOrEmpty(xmlNode_ScriptsFiles.Attributes["Name"].Value) == false)
                                            {
                                                scriptFileInfo.Name = xmlNode_ScriptsFiles.Attributes["Name"].Value;
                                                // As with AddFile, the path is resolved and checked
                                                // only when the scripts folder was set from
                                                // FolderName earlier in this section.
                                                if (string.IsNullOrEmpty(DatabaseInfo.FullFolderName) == false)
                                                {
                                                    scriptFileInfo.FullName = Path.Combine(DatabaseInfo.FullFolderName, scriptFileInfo.Name);
                                                    if (!IsPathInsideFolder(DatabaseInfo.FullFolderName, scriptFileInfo.FullName))
                                                    {
                                                        sw_Params.Stop();
                                                        this.OnPackageInfoEvent(operationName, "дочерний элемент " + count_ScriptsFiles.ToString() + ". значение параметра <Name> в дочернем разделе <ScriptFile> подраздела <ScriptFiles> раздела <Database> выходит за пределы каталога: " + scriptFileInfo.Name, false, sw_Params.Elapsed); return false;
                                                    }
                                                }
                                                if (this.ReportOnlyError == false) this.OnPackageInfoEvent(operationName, "дочерний элемент " + count_ScriptsFiles.ToString() + ". загружено значение обязательного параметра <Name> из дочернего раздела <ScriptFile> подраздела <ScriptFiles> раздела <Database>: " + scriptFileInfo.Name, true, sw_Params.Elapsed);
                                            }
                                            else
                                            {
                                                sw_Params.Stop();
                                                this.OnPackageInfoEvent(operationName, "дочерний элемент " + count_ScriptsFiles.ToString() + ". в дочернем разделе <ScriptFile> подраздела <ScriptFiles> раздела <Database> не определено значение обязательного параметра <Name>", false, sw_Params.Elapsed); return false;
                                            }
                                        }
                                        else
                                        {
                                            sw_Params.Stop();
                                            this.OnPackageInfoEvent(operationName, "дочерний элемент " + count_ScriptsFiles.ToString() + ". в дочернем разделе <ScriptFile> подраздела <ScriptFiles> раздела <Database> отсутствует обязательный параметр <Name>", false, sw_Params.Elapsed); return false;
                                        }

                                        if (xmlNode_ScriptsFiles.Attributes["Number"] != null)
                                        {
                                            if (string.IsNullOrEmpty(xmlNode_ScriptsFiles.Attributes["Number"].Value) == false)
                                            {
                                                try
                                                {
                                                    // The script's number is the sort key for execution
                                                    // order. Non-integer text fails the load.
                                                    scriptFileInfo.Number = Convert.ToInt32(xmlNode_ScriptsFiles.Attributes["Number"].Value);
                                                    if (this.ReportOnlyError == false) this.OnPackageInfoEvent(operationName, "дочерний элемент " + count_ScriptsFiles.ToString() + ". загружено значение обязательного параметра <Number> из дочернего раздела <ScriptFile> подраздела <ScriptFiles> раздела <Database>: " + scriptFileInfo.Number, true, sw_Params.Elapsed);
                                                }
                                                catch (Exception e)
                                                {
                                                    sw_Params.Stop();
                                                    this.OnPackageInfoEvent(operationName, "дочерний элемент " + count_ScriptsFiles.ToString() + ". ошибка конвертации в Int значения параметра <Number> в дочернем разделе <ScriptFile> подраздела <ScriptFiles> раздела <Database>: " + e.Message, false, sw_Params.Elapsed); return false;
                                                }
                                            }
                                            else
                                            {
                                                sw_Params.Stop();
                                                this.OnPackageInfoEvent(operationName, "дочерний элемент " + count_ScriptsFiles.ToString() + ". в дочернем разделе <ScriptFile> подраздела <ScriptFiles> раздела <Database> не определено значение обязательного параметра <Number>", false, sw_Params.Elapsed); return false;
                                            }
                                        }
                                        else
                                        {
                                            sw_Params.Stop();
                                            this.OnPackageInfoEvent(operationName, "дочерний элемент " + count_ScriptsFiles.ToString() + ". в дочернем разделе <ScriptFile> подраздела <ScriptFiles> раздела <Database> отсутствует обязательный параметр <Number>", false, sw_Params.Elapsed); return false;
                                        }

                                        if (xmlNode_ScriptsFiles.Attributes["Type"] != null)
                                        {
                                            if (string.IsNullOrEmpty(xmlNode_ScriptsFiles.Attributes["Type"].Value) == false)
                                            {
                                                scriptFileInfo.Type = xmlNode_ScriptsFiles.Attributes["Type"].Value;
                                                if (this.ReportOnlyError == false) this.OnPackageInfoEvent(operationName, "дочерний элемент " + count_ScriptsFiles.ToString() + ". загружено значение обязательного параметра <Type> из дочернего раздела <ScriptFile> подраздела <ScriptFiles> раздела <Database>: " + scriptFileInfo.Type, true, sw_Params.Elapsed);
                                            }
                                            else
                                            {
                                                sw_Params.Stop();
                                                this.OnPackageInfoEvent(operationName, "дочерний элемент " + count_ScriptsFiles.ToString() + ". в дочернем разделе <ScriptFile> подраздела <ScriptFiles> раздела <Database> не определено значение обязательного параметра <Type>", false, sw_Params.Elapsed); return false;
                                            }
                                        }
                                        else
                                        {
                                            sw_Params.Stop();
                                            this.OnPackageInfoEvent(operationName, "дочерний элемент " + count_ScriptsFiles.ToString() + ". в дочернем разделе <ScriptFile> подраздела <ScriptFiles> раздела <Database> отсутствует обязательный параметр <Type>", false, sw_Params.Elapsed); return false;
                                        }

                                        // The Database attribute is stored in ForDatabaseName. It
                                        // is required and kept as written.
                                        if (xmlNode_ScriptsFiles.Attributes["Database"] != null)
                                        {
                                            if (string.IsNullOrEmpty(xmlNode_ScriptsFiles.Attributes["Database"].Value) == false)
                                            {
                                                scriptFileInfo.ForDatabaseName = xmlNode_ScriptsFiles.Attributes["Database"].Value;
                                                if (this.ReportOnlyError == false) this.OnPackageInfoEvent(operationName, "дочерний элемент " + count_ScriptsFiles.ToString() + ". загружено значение обязательного параметра <Database> из дочернего раздела <ScriptFile> подраздела <ScriptFiles> раздела <Database>: " + scriptFileInfo.ForDatabaseName, true, sw_Params.Elapsed);
                                            }
                                            else
                                            {
                                                sw_Params.Stop();
                                                this.OnPackageInfoEvent(operationName, "дочерний элемент " + count_ScriptsFiles.ToString() + ". в дочернем разделе <ScriptFile> подраздела <ScriptFiles> раздела <Database> не определено значение обязательного параметра <Database>", false, sw_Params.Elapsed); return false;
                                            }
                                        }
                                        else
                                        {
                                            sw_Params.Stop();
                                            this.OnPackageInfoEvent(operationName, "дочерний элемент " + count_ScriptsFiles.ToString() + ". в дочернем разделе <ScriptFile> подраздела <ScriptFiles> раздела <Database> отсутствует обязательный параметр <Database>", false, sw_Params.Elapsed); return false;
                                        }

                                        if (xmlNode_ScriptsFiles.Attributes["LastWriteTime"] != null)
                                        {
                                            if (string.IsNullOrEmpty(xmlNode_ScriptsFiles.Attributes["LastWriteTime"].Value) == false)
                                            {
                                                try
                                                {
                                                    scriptFileInfo.LastWriteTime = Convert.ToDateTime(xmlNode_ScriptsFiles.Attributes["LastWriteTime"].Value);
                                                    if (this.ReportOnlyError == false) this.OnPackageInfoEvent(operationName, "дочерний элемент " + count_ScriptsFiles.ToString() + ". загружено значение обязательного параметра <LastWriteTime> из дочернего раздела <ScriptFile> подраздела <ScriptFiles> раздела <Database>: " + scriptFileInfo.LastWriteTime.ToString(), true, sw_Params.Elapsed);
                                                }
                                                catch (Exception e)
                                                {
                                                    sw_Params.Stop();
                                                    this.OnPackageInfoEvent(operationName, "дочерний элемент " + count_ScriptsFiles.ToString() + ". ошибка конвертации в DateTime значения параметра <LastWriteTime> в дочернем разделе <ScriptFile> подраздела <ScriptFiles> раздела <Database>: " + e.Message, false, sw_Params.Elapsed); return false;
                                                }
                                            }
                                            else
                                            {
                                                sw_Params.Stop();
                                                this.OnPackageInfoEvent(operationName, "дочерний элемент " + count_ScriptsFiles.ToString() + ". в дочернем разделе <ScriptFile> подраздела <ScriptFiles> раздела <Database> не определено значение обязательного параметра <LastWriteTime>", false, sw_Params.Elapsed); return false;
                                            }
                                        }
                                        else
                                        {
                                            sw_Params.Stop();
                                            this.OnPackageInfoEvent(operationName, "в дочернем разделе <ScriptFile> подраздела <ScriptFiles> раздела <Database> отсутствует обязательный параметр <LastWriteTime>", false, sw_Params.Elapsed); return false;
                                        }

                                        if (xmlNode_ScriptsFiles.Attributes["Length"] != null)
                                        {
                                            if (string.IsNullOrEmpty(xmlNode_ScriptsFiles.Attributes["Length"].Value) == false)
                                            {
                                                scriptFileInfo.Length = xmlNode_ScriptsFiles.Attributes["Length"].Value;
                                                if (this.ReportOnlyError == false) this.OnPackageInfoEvent(operationName, "дочерний элемент " + count_ScriptsFiles.ToString() + ". загружено значение обязательного параметра <Length> из дочернего раздела <ScriptFile> подраздела <ScriptFiles> раздела <Database>: " + scriptFileInfo.Length, true, sw_Params.Elapsed);
                                            }
                                            else
                                            {
                                                sw_Params.Stop();
                                                this.OnPackageInfoEvent(operationName, "дочерний элемент " + count_ScriptsFiles.ToString() + ". в дочернем разделе <ScriptFile> подраздела <ScriptFiles> раздела <Database> не определено значение обязательного параметра <Length>", false, sw_Params.Elapsed); return false;
                                            }
                                        }
                                        else
                                        {
                                            sw_Params.Stop();
                                            this.OnPackageInfoEvent(operationName, "дочерний элемент " + count_ScriptsFiles.ToString() + ". в дочернем разделе <ScriptFile> подраздела <ScriptFiles> раздела <Database> отсутствует обязательный параметр <Length>", false, sw_Params.Elapsed); return false;
                                        }

                                        if (xmlNode_ScriptsFiles.Attributes["Hash"] != null)
                                        {
                                            if (string.IsNullOrEmpty(xmlNode_ScriptsFiles.Attributes["Hash"].Value) == false)
                                            {
                                                scriptFileInfo.Hash = xmlNode_ScriptsFiles.Attributes["Hash"].Value;
                                                if (this.ReportOnlyError == false) this.OnPackageInfoEvent(operationName, "дочерний элемент " + count_ScriptsFiles.ToString() + ". загружено значение обязательного параметра <Hash> из дочернего раздела <ScriptFile> подраздела <ScriptFiles> раздела <Database>", true, sw_Params.Elapsed);
                                            }
                                            else
                                            {
                                                sw_Params.Stop();
                                                this.OnPackageInfoEvent(operationName, "дочерний элемент " + count_ScriptsFiles.ToString() + ". в дочернем разделе <ScriptFile> подраздела <ScriptFiles> раздела <Database> не определено значение обязательного параметра <Hash>", false, sw_Params.Elapsed); return false;
                                            }
                                        }
                                        else
                                        {
                                            sw_Params.Stop();
                                            this.OnPackageInfoEvent(operationName, "дочерний элемент " + count_ScriptsFiles.ToString() + ". в дочернем разделе <ScriptFile> подраздела <ScriptFiles> раздела <Database> отсутствует обязательный параметр <Hash>", false, sw_Params.Elapsed); return false;
                                        }

                                        // Added only after Name, Number, Type, Database,
                                        // LastWriteTime, Length and Hash have all been accepted.
                                        DatabaseInfo.ScriptFiles_List.Add(scriptFileInfo);
                                    }

                                    this.OnProgressTotalEvent(totalValue, ++totalValueCurrent);
                                    this.OnProgressStepEvent(stepValue, ++stepValueCurrent);
                                }

                                // Sorts the accumulated script list by Number after each
                                // ScriptsFiles subsection. List.Sort is not a stable sort, so
                                // scripts that share the same Number may come out in any relative
                                // order.
                                DatabaseInfo.ScriptFiles_List.Sort(CompareListScriptFileInfoExtByScriptNum);
                            }
                        }

                        // A matching count sets two flags at once: the scripts are to be executed
                        // and the database counts as needing an update. A mismatch only warns and
                        // leaves both flags unset.
                        if (DatabaseInfo.ScriptFiles_List.Count > 0)
                        {
                            if (DatabaseInfo.ScriptFilesCount == DatabaseInfo.ScriptFiles_List.Count)
                            {
                                DatabaseInfo.ExecuteScriptFiles = true;
                                DatabaseInfo.update = true;
                            }
                            else
                            {
                                this.OnPackageInfoEvent(operationName, "количество значений = " + DatabaseInfo.ScriptFiles_List.Count.ToString() + " загруженных из дочерних разделов <ScriptFile> подраздела <ScriptFiles> раздела <Database> не соответствует значению = " + DatabaseInfo.ScriptFilesCount.ToString() + " параметра <Count> подраздела <ScriptFiles> раздела <Database>", false, sw_Params.Elapsed);
                            }
                        }
                    }

                    sw_Params.Stop();
                    if (this.ReportOnlyError == false) this.OnPackageInfoEvent(operationName, "загрузка раздела <Database>", true, sw_Params.Elapsed);
                }
                // License section. It counts as a single progress item: totalValue grows by one
                // and the step range becomes 1. FolderName is optional, FileName is required, and
                // progress fires once at the end only if the section passes.
                if (node.Name == "License")
                {
                    sw_Params.Reset();
                    sw_Params.Start();
                    totalValue++;
                    stepValue = 1;
                    stepValueCurrent = 0;

                    if (node.Attributes["FolderName"] != null)
                    {
                        if (string.IsNullOrEmpty(node.Attributes["FolderName"].Value) == false)
                        {
                            // The folder is stored before its containment check. If the check
                            // fails, the value stays assigned even though Load returns false.
                            LicenseInfo.FolderName = node.Attributes["FolderName"].Value;
                            LicenseInfo.FullFolderName = Path.Combine(UpdatePackage_TempFolderFullName, LicenseInfo.FolderName);
                            if (!IsPathInsideFolder(UpdatePackage_TempFolderFullName, LicenseInfo.FullFolderName))
                            {
                                sw_Params.Stop();
                                this.OnPackageInfoEvent(operationName, "значение параметра <FolderName> из раздела <License> выходит за пределы каталога пакета обновления: " + LicenseInfo.FolderName, false, sw_Params.Elapsed); return false;
                            }
                            if (this.ReportOnlyError == false) this.OnPackageInfoEvent(operationName, "загружено значение параметра <FolderName> из раздела <License>: " + LicenseInfo.FolderName, true, sw_Params.Elapsed);
                        }
                        else
                        {
                            this.OnPackageInfoEvent(operationName, "в разделе <License> не определено значение параметра <FolderName>", false, sw_Params.Elapsed);
                        }
                    }
                    else
                    {
                        this.OnPackageInfoEvent(operationName, "в разделе <License> отсутствует параметр <FolderName>", false, sw_Params.Elapsed);
                    }

                    // The required license file name. Its full path is resolved against the
                    // license folder when FolderName was given, and against the package folder
                    // otherwise.
                    if (node.Attributes["FileName"] != null)
                    {
                        if (string.IsNullOrEmpty(node.Attributes["FileName"].Value) == false)
                        {
                            LicenseInfo.FileName = node.Attributes["FileName"].Value;

                            // The base folder is chosen from whether LicenseInfo.FolderName is
                            // empty. Example: with FolderName "lic" and FileName "key.dat" the
                            // path is <package>\lic\key.dat; with no FolderName it is
                            // <package>\key.dat.
                            if (string.IsNullOrEmpty(LicenseInfo.FolderName))
                                LicenseInfo.FullFileName = Path.Combine(UpdatePackage_TempFolderFullName, LicenseInfo.FileName);
                            else
                                LicenseInfo.FullFileName = Path.Combine(LicenseInfo.FullFolderName, LicenseInfo.FileName);

                            // The containment check uses the same base folder that was chosen for
                            // building the path, so the file cannot escape the license folder when
                            // one is given.
                            if (!IsPathInsideFolder(string.IsNullOrEmpty(LicenseInfo.FolderName) ? UpdatePackage_TempFolderFullName : LicenseInfo.FullFolderName, LicenseInfo.FullFileName))
                            {
                                sw_Params.Stop();
                                this.OnPackageInfoEvent(operationName, "значение параметра <FileName> из раздела <License> выходит за пределы каталога пакета обновления: " + LicenseInfo.FileName, false, sw_Params.Elapsed); return false;
                            }

                            // Marks the license for update only after the file name has passed
                            // containment, and this happens in no other branch.
                            LicenseInfo.update = true;
                            if (this.ReportOnlyError == false) this.OnPackageInfoEvent(operationName, "загружено значение обязательного параметра <FileName> из раздела <License>: " + LicenseInfo.FileName, true, sw_Params.Elapsed);
                        }
                        else
                        {
                            sw_Params.Stop();
                            this.OnPackageInfoEvent(operationName, "в разделе <License> не определено значение обязательного параметра <FileName>", false, sw_Params.Elapsed); return false;
                        }
                    }
                    else
                    {
                        sw_Params.Stop();
                        this.OnPackageInfoEvent(operationName, "в разделе <License> отсутствует обязательный параметр <FileName>", false, sw_Params.Elapsed); return false;
                    }

                    sw_Params.Stop();
                    if (this.ReportOnlyError == false) this.OnPackageInfoEvent(operationName, "загрузка раздела <License>", true, sw_Params.Elapsed);
                    // The single progress step for this section, reported after success. A failed
                    // section returns before this point, so no progress event is raised for it.
                    this.OnProgressTotalEvent(totalValue, ++totalValueCurrent);
                    this.OnProgressStepEvent(stepValue, ++stepValueCurrent);
                }
                // Components section. It mirrors the license section: one progress unit, an
                // optional FolderName, a required FileName resolved against the folder or the
                // package root, and the upload flag set on success.
                if (node.Name == "Components")
                {
                    sw_Params.Reset();
                    sw_Params.Start();
                    totalValue++;
                    stepValue = 1;
                    stepValueCurrent = 0;

                    if (node.Attributes["FolderName"] != null)
                    {
                        if (string.IsNullOrEmpty(node.Attributes["FolderName"].Value) == false)
                        {
                            ComponentsInfo.FolderName = node.Attributes["FolderName"].Value;
                            // Combines the package folder with the components folder name. The
                            // next line rejects any result that lands outside the package folder.
                            ComponentsInfo.FullFolderName = Path.Combine(UpdatePackage_TempFolderFullName, ComponentsInfo.FolderName);
                            if (!IsPathInsideFolder(UpdatePackage_TempFolderFullName, ComponentsInfo.FullFolderName))
                            {
                                sw_Params.Stop();
                                this.OnPackageInfoEvent(operationName, "значение параметра <FolderName> из раздела <Components> выходит за пределы каталога пакета обновления: " + ComponentsInfo.FolderName, false, sw_Params.Elapsed); return false;
                            }
                            if (this.ReportOnlyError == false) this.OnPackageInfoEvent(operationName, "загружено значение параметра <FolderName> из раздела <Components>: " + ComponentsInfo.FolderName, true, sw_Params.Elapsed);
                        }
                        else
                        {
                            this.OnPackageInfoEvent(operationName, "в разделе <Components> не определено значение параметра <FolderName>", false, sw_Params.Elapsed);
                        }
                    }
                    else
                    {
                        this.OnPackageInfoEvent(operationName, "в разделе <Components> отсутствует параметр <FolderName>", false, sw_Params.Elapsed);
                    }

                    if (node.Attributes["FileName"] != null)
                    {
                        if (string.IsNullOrEmpty(node.Attributes["FileName"].Value) == false)
                        {
                            ComponentsInfo.FileName = node.Attributes["FileName"].Value;

                            // Chooses the base for the file path: the components folder when
                            // FolderName was given, otherwise the package folder itself.
                            if (string.IsNullOrEmpty(ComponentsInfo.FolderName))
                                ComponentsInfo.FullFileName = Path.Combine(UpdatePackage_TempFolderFullName, ComponentsInfo.FileName);
                            else
                                ComponentsInfo.FullFileName = Path.Combine(ComponentsInfo.FullFolderName, ComponentsInfo.FileName);

                            // Checks the file path against the same base chosen above, so a name
                            // such as ..\x is rejected whichever base applies.
                            if (!IsPathInsideFolder(string.IsNullOrEmpty(ComponentsInfo.FolderName) ? UpdatePackage_TempFolderFullName : ComponentsInfo.FullFolderName, ComponentsInfo.FullFileName))
                            {
                                sw_Params.Stop();
                                this.OnPackageInfoEvent(operationName, "значение параметра <FileName> из раздела <Components> выходит за пределы каталога пакета обновления: " + ComponentsInfo.FileName, false, sw_Params.Elapsed); return false;
                            }

                            // Marks the components file for upload. This is the only place in Load
                            // that sets this flag.
                            ComponentsInfo.upload = true;
                            if (this.ReportOnlyError == false) this.OnPackageInfoEvent(operationName, "загружено значение обязательного параметра <FileName> из раздела <Components>: " + ComponentsInfo.FileName, true, sw_Params.Elapsed);
                        }
                        else
                        {
                            sw_Params.Stop();
                            this.OnPackageInfoEvent(operationName, "в разделе <Components> не определено значение обязательного параметра <FileName>", false, sw_Params.Elapsed); return false;
                        }
                    }
                    else
                    {
                        sw_Params.Stop();
                        this.OnPackageInfoEvent(operationName, "в разделе <Components> отсутствует обязательный параметр <FileName>", false, sw_Params.Elapsed); return false;
                    }

                    sw_Params.Stop();
                    if (this.ReportOnlyError == false) this.OnPackageInfoEvent(operationName, "загрузка раздела <Components>", true, sw_Params.Elapsed);
                    this.OnProgressTotalEvent(totalValue, ++totalValueCurrent);
                    this.OnProgressStepEvent(stepValue, ++stepValueCurrent);
                }
            }

            // The result depends only on the four action flags. Warnings and count mismatches do
            // not turn a load false, as long as at least one of program upload, database update,
            // license update or components upload was set.
            sw.Stop();
            if (this.SoftwareInfo.upload || this.DatabaseInfo.update || this.LicenseInfo.update || this.ComponentsInfo.upload)
            {
                // The final success message carries an empty text; its elapsed time is the
                // duration of the whole load.
                this.OnPackageInfoEvent(operationName, "", true, sw.Elapsed);
                return true;
            }
            else
            {
                // Returns false when the file was well-formed but produced nothing to act on, for
                // example when every list failed reconciliation or when no known section was
                // present.
                this.OnPackageInfoEvent(operationName, "информация отсутствует", false, sw.Elapsed); 
                return false;
            }
        }

        /// <summary>Проверка, что путь находится внутри указанного каталога</summary>
        private static bool IsPathInsideFolder(string folder, string path)
        {
            // Used by every derived path in Load. It returns true when path resolves to folder
            // itself or to anything beneath it, and false otherwise, including when either path
            // cannot be resolved.
            try
            {
                // GetFullPath resolves "." and ".." segments and makes relative paths absolute
                // against the current directory. Trimming trailing separators and then adding
                // exactly one keeps the prefix test on whole folder names. Example: C:\pkg becomes
                // C:\pkg\, and C:\pkg2\a becomes C:\pkg2\a\, which does not start with C:\pkg\.
                string fullFolder = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
                string fullPath = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
                // Ordinal, case-insensitive prefix test, so C:\PKG\a is treated as inside C:\pkg.
                // The folder itself passes because both sides end in the same separator.
                return fullPath.StartsWith(fullFolder, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                // Any exception from path resolution, such as invalid characters or an over-long
                // path, counts as "not inside". Load then reports the value as outside the package
                // folder and fails.
                return false;
            }
        }

        #region Сравнение ScriptFileInfoExt по Number
        /// <summary>
        /// Comparison used to sort script records in ascending Number order. A Number of -1 is
        /// handled separately and sorts before every other value. Example: numbers 3, -1 and 1 sort
        /// to -1, 1, 3.
        /// </summary>
        private int CompareListScriptFileInfoExtByScriptNum(ScriptFileInfoExt x, ScriptFileInfoExt y)
        {
            //compare null
            if (x.Number == -1)
            {
                // When both numbers are -1 the records are equal, and when only x is -1, x sorts
                // first.
                if (y.Number == -1) return 0; else return -1;
            }
            else
            {
                // When only y is -1, y sorts first, so x is greater.
                if (y.Number == -1) return 1;
                else
                {
                    // Both numbers are ordinary values and are compared numerically, which gives
                    // ascending order.
                    return x.Number.CompareTo(y.Number);
                }
            }
        }
        #endregion
    }
}
