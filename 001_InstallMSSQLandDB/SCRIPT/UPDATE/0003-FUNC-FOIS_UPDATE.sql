-- Скалярные функции базы обновлений (BP_UPDATE): 1 - есть, 0 - нет.
-- COUNT(DISTINCT имя) при отборе по этому имени дает только 0 или 1.

-- Есть ли живой файл скрипта с этим именем.
CREATE FUNCTION dbo.F_existsScriptFile(@FileName varchar(max))
RETURNS int
AS
BEGIN
	RETURN (SELECT COUNT(DISTINCT FileName) FROM ScriptFiles WHERE IS_DELETED = 0 AND FileName = @FileName)
END
GO

-- Есть ли живой файл скрипта с этим именем и этим хэшем.
CREATE FUNCTION dbo.F_existsScriptFileHash(@FileName varchar(max), @FileHash varchar(max))
RETURNS int
AS
BEGIN
	RETURN (SELECT COUNT(DISTINCT FileName) FROM ScriptFiles WHERE IS_DELETED = 0 AND FileName = @FileName AND FileHash = @FileHash)
END
GO

-- Есть ли текущий каталог программы с этим именем.
CREATE FUNCTION dbo.F_existsFolder(@FolderName varchar(max))
RETURNS int
AS
BEGIN
	RETURN (SELECT COUNT(DISTINCT FolderName) FROM SoftwareCurrentFolders WHERE IS_DELETED = 0 AND FolderName = @FolderName)
END
GO

-- Есть ли текущий файл программы с этим именем.
CREATE FUNCTION dbo.F_existsCurrentFile(@FileName varchar(max))
RETURNS int
AS
BEGIN
	RETURN (SELECT COUNT(DISTINCT FileName) FROM SoftwareCurrentFiles WHERE IS_DELETED = 0 AND FileName = @FileName)
END
GO
