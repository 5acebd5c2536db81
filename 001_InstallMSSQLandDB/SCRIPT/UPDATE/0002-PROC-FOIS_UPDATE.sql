-- Хранимые процедуры базы обновлений (BP_UPDATE).

-- Загрузка файла скрипта: живая строка с тем же именем помечается удаленной, добавляется новая.
CREATE PROCEDURE dbo.SP_uploadScriptFile
	@FileName varchar(max),
	@FileLastWriteTime datetime,
	@FileLength bigint,
	@FileHash varchar(max),
	@FileBinary varbinary(max),
	@USER_MODIFY bigint,
	@Update_GUID uniqueidentifier,
	@ScriptNumber varchar(max),
	@ScriptType varchar(max),
	@ScriptForDatabase varchar(max)
AS
BEGIN
	SET NOCOUNT ON;
	UPDATE ScriptFiles SET IS_DELETED = 1, DATE_MODIFY = GETDATE()
		WHERE IS_DELETED = 0 AND FileName = @FileName;
	INSERT INTO ScriptFiles (FileName, FileLastWriteTime, FileLength, FileHash, FileBinary,
		ScriptNumber, ScriptType, ScriptForDatabase, Update_GUID, USER_MODIFY)
		VALUES (@FileName, @FileLastWriteTime, @FileLength, @FileHash, @FileBinary,
		@ScriptNumber, @ScriptType, @ScriptForDatabase, @Update_GUID, @USER_MODIFY);
END
GO

-- Имена живых файлов скриптов.
CREATE PROCEDURE dbo.SP_getScriptFiles
AS
BEGIN
	SET NOCOUNT ON;
	SELECT FileName FROM ScriptFiles WHERE IS_DELETED = 0 ORDER BY FileName;
END
GO

-- Содержимое живого файла скрипта (одна строка, один столбец).
CREATE PROCEDURE dbo.SP_getScriptFileBinary
	@FileName varchar(max)
AS
BEGIN
	SET NOCOUNT ON;
	SELECT TOP 1 FileBinary FROM ScriptFiles
		WHERE IS_DELETED = 0 AND FileName = @FileName ORDER BY ID DESC;
END
GO

-- Добавление текущего каталога программы, если его еще нет.
CREATE PROCEDURE dbo.SP_uploadFolder
	@FolderName varchar(max)
AS
BEGIN
	SET NOCOUNT ON;
	IF NOT EXISTS (SELECT 1 FROM SoftwareCurrentFolders WHERE IS_DELETED = 0 AND FolderName = @FolderName)
		INSERT INTO SoftwareCurrentFolders (FolderName) VALUES (@FolderName);
END
GO

-- Загрузка текущего файла программы: живая строка с тем же именем помечается удаленной, добавляется новая.
CREATE PROCEDURE dbo.SP_uploadFile
	@FileName varchar(max),
	@FileLastWriteTime datetime,
	@FileLength bigint,
	@FileHash varchar(max),
	@FileBinary varbinary(max),
	@USER_MODIFY bigint,
	@Update_GUID uniqueidentifier
AS
BEGIN
	SET NOCOUNT ON;
	UPDATE SoftwareCurrentFiles SET IS_DELETED = 1, DATE_MODIFY = GETDATE()
		WHERE IS_DELETED = 0 AND FileName = @FileName;
	INSERT INTO SoftwareCurrentFiles (FileName, FileLastWriteTime, FileLength, FileHash, FileBinary,
		Update_GUID, USER_MODIFY)
		VALUES (@FileName, @FileLastWriteTime, @FileLength, @FileHash, @FileBinary,
		@Update_GUID, @USER_MODIFY);
END
GO

-- Удаление текущего каталога программы (пометка IS_DELETED).
CREATE PROCEDURE dbo.SP_deleteFolder
	@FolderName varchar(max)
AS
BEGIN
	SET NOCOUNT ON;
	UPDATE SoftwareCurrentFolders SET IS_DELETED = 1, DATE_MODIFY = GETDATE()
		WHERE IS_DELETED = 0 AND FolderName = @FolderName;
END
GO

-- Удаление текущего файла программы (пометка IS_DELETED).
CREATE PROCEDURE dbo.SP_deleteFile
	@FileName varchar(max)
AS
BEGIN
	SET NOCOUNT ON;
	UPDATE SoftwareCurrentFiles SET IS_DELETED = 1, DATE_MODIFY = GETDATE()
		WHERE IS_DELETED = 0 AND FileName = @FileName;
END
GO

-- Имена текущих каталогов программы.
CREATE PROCEDURE dbo.SP_getFolders
AS
BEGIN
	SET NOCOUNT ON;
	SELECT FolderName FROM SoftwareCurrentFolders WHERE IS_DELETED = 0 ORDER BY FolderName;
END
GO

-- Содержимое текущего файла программы (одна строка, один столбец).
CREATE PROCEDURE dbo.SP_getCurrentFileBinary
	@FileName varchar(max)
AS
BEGIN
	SET NOCOUNT ON;
	SELECT TOP 1 FileBinary FROM SoftwareCurrentFiles
		WHERE IS_DELETED = 0 AND FileName = @FileName ORDER BY ID DESC;
END
GO

-- Новый набор резервной копии: копии живых текущих каталогов и файлов.
CREATE PROCEDURE dbo.SP_backupCurrentFiles
AS
BEGIN
	SET NOCOUNT ON;
	INSERT INTO SoftwareBackupSets (BACKUP_DATETIME) VALUES (GETDATE());
	INSERT INTO SoftwareBackupFolders (BackupSet_ID, FolderName, DATE_MODIFY)
		SELECT (SELECT MAX(ID) FROM SoftwareBackupSets), FolderName, DATE_MODIFY
		FROM SoftwareCurrentFolders WHERE IS_DELETED = 0;
	INSERT INTO SoftwareBackupFiles (BackupSet_ID, FileName, FileLastWriteTime, FileLength, FileHash,
		FileBinary, Update_GUID, USER_MODIFY, DATE_MODIFY)
		SELECT (SELECT MAX(ID) FROM SoftwareBackupSets), FileName, FileLastWriteTime, FileLength, FileHash,
		FileBinary, Update_GUID, USER_MODIFY, DATE_MODIFY
		FROM SoftwareCurrentFiles WHERE IS_DELETED = 0;
END
GO

-- Остается только последний набор резервной копии.
CREATE PROCEDURE dbo.SP_excessSoftwareFilesControl
AS
BEGIN
	SET NOCOUNT ON;
	DELETE FROM SoftwareBackupFiles WHERE BackupSet_ID < (SELECT MAX(ID) FROM SoftwareBackupSets);
	DELETE FROM SoftwareBackupFolders WHERE BackupSet_ID < (SELECT MAX(ID) FROM SoftwareBackupSets);
	DELETE FROM SoftwareBackupSets WHERE ID < (SELECT MAX(ID) FROM SoftwareBackupSets);
END
GO

-- Очистка перед обновлением: все текущие файлы и каталоги помечаются удаленными.
CREATE PROCEDURE dbo.SP_clearBeforeUpdate
AS
BEGIN
	SET NOCOUNT ON;
	UPDATE SoftwareCurrentFiles SET IS_DELETED = 1, DATE_MODIFY = GETDATE() WHERE IS_DELETED = 0;
	UPDATE SoftwareCurrentFolders SET IS_DELETED = 1, DATE_MODIFY = GETDATE() WHERE IS_DELETED = 0;
END
GO

-- Запись истории установки обновления. Вызывается и без @USER_MODIFY (установщик);
-- у остальных параметров тоже значение по умолчанию, т.к. строка C# null не передается вовсе.
CREATE PROCEDURE dbo.SP_setUpdateHistory
	@Update_GUID uniqueidentifier = NULL,
	@updateDatabase bit = NULL,
	@DatabaseVersion varchar(max) = NULL,
	@DatabaseVersionDate datetime = NULL,
	@uploadScriptFiles bit = NULL,
	@uploadSoftware bit = NULL,
	@SoftwareVersion varchar(max) = NULL,
	@SoftwareVersionDateTime datetime = NULL,
	@removeSoftwareFolders bit = NULL,
	@removeSoftwareFiles bit = NULL,
	@ClearBeforeUpdate bit = NULL,
	@ModuleBuild bit = NULL,
	@updateLicense bit = NULL,
	@uploadComponents bit = NULL,
	@USER_MODIFY bigint = 0,
	@SQL_UserName varchar(max) = NULL,
	@PC_Name varchar(max) = NULL,
	@Domain_Name varchar(max) = NULL,
	@WI_UserName varchar(max) = NULL,
	@PC_DATETIME datetime = NULL
AS
BEGIN
	SET NOCOUNT ON;
	INSERT INTO UpdateHistory (Update_GUID, updateDatabase, DatabaseVersion, DatabaseVersionDate,
		uploadScriptFiles, uploadSoftware, SoftwareVersion, SoftwareVersionDateTime,
		removeSoftwareFolders, removeSoftwareFiles, ClearBeforeUpdate, ModuleBuild,
		updateLicense, uploadComponents, USER_MODIFY, SQL_UserName, PC_Name, Domain_Name,
		WI_UserName, PC_DATETIME)
		VALUES (@Update_GUID, @updateDatabase, @DatabaseVersion, @DatabaseVersionDate,
		@uploadScriptFiles, @uploadSoftware, @SoftwareVersion, @SoftwareVersionDateTime,
		@removeSoftwareFolders, @removeSoftwareFiles, @ClearBeforeUpdate, @ModuleBuild,
		@updateLicense, @uploadComponents, @USER_MODIFY, @SQL_UserName, @PC_Name, @Domain_Name,
		@WI_UserName, @PC_DATETIME);
END
GO

-- Запись истории создания пакета обновления.
CREATE PROCEDURE dbo.SP_SET_UpdatePackage_History
	@updateDatabase bit = NULL,
	@DatabaseVersion varchar(max) = NULL,
	@DatabaseVersionDateTime datetime = NULL,
	@DatabaseLastSelectedFolder varchar(max) = NULL,
	@uploadScriptFiles bit = NULL,
	@updateSoftware bit = NULL,
	@SoftwareVersion varchar(max) = NULL,
	@SoftwareVersionDateTime datetime = NULL,
	@SoftwareLastSelectedFolder varchar(max) = NULL,
	@ClearBeforeUpdate bit = NULL,
	@ModuleBuild bit = NULL,
	@removeSoftwareFolders bit = NULL,
	@removeSoftwareFiles bit = NULL,
	@CollectionComponentsLastSelectedFolder varchar(max) = NULL,
	@LicenseLastSelectedFolder varchar(max) = NULL,
	@SavePackageSelectedFolder varchar(max) = NULL,
	@PC_Name varchar(max) = NULL,
	@Domain_Name varchar(max) = NULL,
	@WI_UserName varchar(max) = NULL,
	@PC_DATETIME datetime = NULL,
	@UpdatePackageQualityTypes bigint = 1
AS
BEGIN
	SET NOCOUNT ON;
	INSERT INTO UpdatePackage_History (updateDatabase, DatabaseVersion, DatabaseVersionDateTime,
		DatabaseLastSelectedFolder, uploadScriptFiles, updateSoftware, SoftwareVersion,
		SoftwareVersionDateTime, SoftwareLastSelectedFolder, ClearBeforeUpdate, ModuleBuild,
		removeSoftwareFolders, removeSoftwareFiles, CollectionComponentsLastSelectedFolder,
		LicenseLastSelectedFolder, SavePackageSelectedFolder, PC_Name, Domain_Name, WI_UserName,
		PC_DATETIME, UpdatePackageQualityTypes)
		VALUES (@updateDatabase, @DatabaseVersion, @DatabaseVersionDateTime,
		@DatabaseLastSelectedFolder, @uploadScriptFiles, @updateSoftware, @SoftwareVersion,
		@SoftwareVersionDateTime, @SoftwareLastSelectedFolder, @ClearBeforeUpdate, @ModuleBuild,
		@removeSoftwareFolders, @removeSoftwareFiles, @CollectionComponentsLastSelectedFolder,
		@LicenseLastSelectedFolder, @SavePackageSelectedFolder, @PC_Name, @Domain_Name, @WI_UserName,
		@PC_DATETIME, @UpdatePackageQualityTypes);
END
GO

-- Последний созданный пакет обновления (одна строка или ни одной).
CREATE PROCEDURE dbo.SP_GET_Last_UpdatePackage
AS
BEGIN
	SET NOCOUNT ON;
	SELECT TOP 1 Create_DATETIME AS LastPackageCreate_DATETIME, DatabaseVersion, DatabaseVersionDateTime,
		DatabaseLastSelectedFolder, SoftwareVersion, SoftwareVersionDateTime, SoftwareLastSelectedFolder,
		CollectionComponentsLastSelectedFolder, LicenseLastSelectedFolder, SavePackageSelectedFolder
		FROM UpdatePackage_History WHERE IS_DELETED = 0 ORDER BY ID DESC;
END
GO
