-- Строка, если вход @param существует
SELECT name FROM sys.server_principals WHERE name = N'@param'
