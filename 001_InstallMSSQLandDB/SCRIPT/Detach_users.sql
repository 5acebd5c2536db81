-- Отключение пользователей от базы данных @param1
ALTER DATABASE [@param1] SET SINGLE_USER WITH ROLLBACK IMMEDIATE
