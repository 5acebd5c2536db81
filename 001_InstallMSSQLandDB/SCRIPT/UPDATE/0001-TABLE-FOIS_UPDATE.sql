-- Таблицы базы обновлений (BP_UPDATE). Таблица DB_UpdateHistory создается из CreateTable.sql.

-- Файлы скриптов пакета обновления. Живая строка файла - IS_DELETED = 0 (одна на имя файла).
CREATE TABLE dbo.ScriptFiles (
	ID bigint IDENTITY(1,1) NOT NULL PRIMARY KEY,
	FileName varchar(1000) NOT NULL,
	FileLastWriteTime datetime NULL,
	FileLength bigint NULL,
	FileHash varchar(256) NULL,
	FileBinary varbinary(max) NULL,
	ScriptNumber varchar(50) NULL,
	ScriptType varchar(50) NULL,
	ScriptForDatabase varchar(100) NULL,
	Update_GUID uniqueidentifier NULL,
	USER_MODIFY bigint NULL,
	DATE_MODIFY datetime NOT NULL DEFAULT GETDATE(),
	IS_DELETED bit NOT NULL DEFAULT 0
)
GO

-- Текущие каталоги программы (имена относительно папки программы).
CREATE TABLE dbo.SoftwareCurrentFolders (
	ID bigint IDENTITY(1,1) NOT NULL PRIMARY KEY,
	FolderName varchar(1000) NOT NULL,
	DATE_MODIFY datetime NOT NULL DEFAULT GETDATE(),
	IS_DELETED bit NOT NULL DEFAULT 0
)
GO

-- Текущие файлы программы. Живая строка файла - IS_DELETED = 0 (одна на имя файла).
CREATE TABLE dbo.SoftwareCurrentFiles (
	ID bigint IDENTITY(1,1) NOT NULL PRIMARY KEY,
	FileName varchar(1000) NOT NULL,
	FileLastWriteTime datetime NULL,
	FileLength bigint NULL,
	FileHash varchar(256) NULL,
	FileBinary varbinary(max) NULL,
	Update_GUID uniqueidentifier NULL,
	USER_MODIFY bigint NULL,
	DATE_MODIFY datetime NOT NULL DEFAULT GETDATE(),
	IS_DELETED bit NOT NULL DEFAULT 0
)
GO

-- Резервные копии текущих файлов и каталогов: один набор на вызов SP_backupCurrentFiles.
CREATE TABLE dbo.SoftwareBackupSets (
	ID bigint IDENTITY(1,1) NOT NULL PRIMARY KEY,
	BACKUP_DATETIME datetime NOT NULL DEFAULT GETDATE()
)
GO

CREATE TABLE dbo.SoftwareBackupFolders (
	ID bigint IDENTITY(1,1) NOT NULL PRIMARY KEY,
	BackupSet_ID bigint NOT NULL,
	FolderName varchar(1000) NOT NULL,
	DATE_MODIFY datetime NULL
)
GO

CREATE TABLE dbo.SoftwareBackupFiles (
	ID bigint IDENTITY(1,1) NOT NULL PRIMARY KEY,
	BackupSet_ID bigint NOT NULL,
	FileName varchar(1000) NOT NULL,
	FileLastWriteTime datetime NULL,
	FileLength bigint NULL,
	FileHash varchar(256) NULL,
	FileBinary varbinary(max) NULL,
	Update_GUID uniqueidentifier NULL,
	USER_MODIFY bigint NULL,
	DATE_MODIFY datetime NULL
)
GO

-- История установки обновлений (SP_setUpdateHistory).
CREATE TABLE dbo.UpdateHistory (
	ID bigint IDENTITY(1,1) NOT NULL PRIMARY KEY,
	Update_GUID uniqueidentifier NULL,
	updateDatabase bit NULL,
	DatabaseVersion varchar(100) NULL,
	DatabaseVersionDate datetime NULL,
	uploadScriptFiles bit NULL,
	uploadSoftware bit NULL,
	SoftwareVersion varchar(100) NULL,
	SoftwareVersionDateTime datetime NULL,
	removeSoftwareFolders bit NULL,
	removeSoftwareFiles bit NULL,
	ClearBeforeUpdate bit NULL,
	ModuleBuild bit NULL,
	updateLicense bit NULL,
	uploadComponents bit NULL,
	USER_MODIFY bigint NULL,
	SQL_UserName varchar(255) NULL,
	PC_Name varchar(255) NULL,
	Domain_Name varchar(255) NULL,
	WI_UserName varchar(255) NULL,
	PC_DATETIME datetime NULL,
	DATE_MODIFY datetime NOT NULL DEFAULT GETDATE(),
	IS_DELETED bit NOT NULL DEFAULT 0
)
GO

-- Виды качества пакета обновления.
CREATE TABLE dbo.UpdatePackageQualityTypes (
	ID bigint NOT NULL PRIMARY KEY,
	Text nvarchar(255) NOT NULL
)
GO

INSERT INTO dbo.UpdatePackageQualityTypes (ID, Text) VALUES (1, N'Тестируется')
GO

-- История создания пакетов обновления (SP_SET_UpdatePackage_History / SP_GET_Last_UpdatePackage).
CREATE TABLE dbo.UpdatePackage_History (
	ID bigint IDENTITY(1,1) NOT NULL PRIMARY KEY,
	Create_DATETIME datetime NOT NULL DEFAULT GETDATE(),
	updateDatabase bit NULL,
	DatabaseVersion varchar(100) NULL,
	DatabaseVersionDateTime datetime NULL,
	DatabaseLastSelectedFolder varchar(1000) NULL,
	uploadScriptFiles bit NULL,
	updateSoftware bit NULL,
	SoftwareVersion varchar(100) NULL,
	SoftwareVersionDateTime datetime NULL,
	SoftwareLastSelectedFolder varchar(1000) NULL,
	ClearBeforeUpdate bit NULL,
	ModuleBuild bit NULL,
	removeSoftwareFolders bit NULL,
	removeSoftwareFiles bit NULL,
	CollectionComponentsLastSelectedFolder varchar(1000) NULL,
	LicenseLastSelectedFolder varchar(1000) NULL,
	SavePackageSelectedFolder varchar(1000) NULL,
	PC_Name varchar(255) NULL,
	Domain_Name varchar(255) NULL,
	WI_UserName varchar(255) NULL,
	PC_DATETIME datetime NULL,
	UpdatePackageQualityTypes bigint NULL,
	IS_DELETED bit NOT NULL DEFAULT 0
)
GO

-- Списки исключений при сборке пакета обновления.
CREATE TABLE dbo.UpdatePackage_IgnoreFolders (
	ID bigint IDENTITY(1,1) NOT NULL PRIMARY KEY,
	FolderName varchar(1000) NOT NULL
)
GO

CREATE TABLE dbo.UpdatePackage_IgnoreFiles (
	ID bigint IDENTITY(1,1) NOT NULL PRIMARY KEY,
	FileName varchar(1000) NOT NULL
)
GO

CREATE TABLE dbo.UpdatePackage_IgnoreExtensions (
	ID bigint IDENTITY(1,1) NOT NULL PRIMARY KEY,
	Extension varchar(100) NOT NULL
)
GO
