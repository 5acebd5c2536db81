-- Пользователь @NAME для входа @NAME с ролью db_owner
CREATE USER [@NAME] FOR LOGIN [@NAME]
GO
EXEC sp_addrolemember N'db_owner', N'@NAME'
