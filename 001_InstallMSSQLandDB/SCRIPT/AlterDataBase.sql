-- Переименование базы данных @param1 в @param2
ALTER DATABASE [@param1] MODIFY NAME = [@param2]
GO
ALTER DATABASE [@param2] SET MULTI_USER
