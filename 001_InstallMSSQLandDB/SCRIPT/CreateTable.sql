-- Таблица истории выполнения скриптов в базе данных @param
CREATE TABLE [@param].[dbo].[DB_UpdateHistory] (
	[ID] bigint IDENTITY(1,1) NOT NULL PRIMARY KEY,
	[ScriptFileName] varchar(255) NOT NULL,
	[ScriptFileLastWriteTime] datetime NULL,
	[ScriptNumber] varchar(50) NULL,
	[ScriptType] varchar(50) NULL,
	[ScriptForDatabase] varchar(100) NULL,
	[USER_MODIFY] bigint NULL,
	[DATE_MODIFY] datetime NOT NULL DEFAULT GETDATE(),
	[IS_DELETED] bit NOT NULL DEFAULT 0
)
