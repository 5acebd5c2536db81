/*
 * Makes a full backup of the database named by the connection string's InitialCatalog into one of
 * two .bak files, chosen by whether the current month falls in quarters one and three or in
 * quarters two and four. Success is judged from the text of server messages, not from the call
 * itself. The Complete and Information handlers and the exception handler collect these messages
 * in a static list, which backupDB resets on each call. If overwriting is refused because an
 * existing set has not expired, the backup is repeated in append mode, and any failure text is
 * returned through SQL_ERRORS.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using Microsoft.SqlServer.Management.Common;
using Microsoft.SqlServer.Management.Smo;

namespace UpdatePackage
{
  class backupDatabase
  {
    #region Внутренние переменные
    /// <summary>
    /// Folder for the .bak file, which the caller sets before backupDB. If it is null or empty, the
    /// device gets only the bare file name.
    /// </summary>
    private static string backup2FolderFullName;

    /// <summary>
    /// Shared by backupDB and both event handlers. It holds every server message and inner
    /// exception message of the current call and is searched for success and expiry text.
    /// </summary>
    private static List<string> ServerMessagesEvent;
    #endregion

    #region Свойства
    public static string Backup2FolderFullName
    {
      get { return backup2FolderFullName; }
      set { backup2FolderFullName = value; }
    }
    #endregion

    public static bool backupDB(SqlConnectionStringBuilder DataSource_SqlConnectionStringBuilder, out List<string> SQL_ERRORS)
    {
      bool backupCompleted;

      SQL_ERRORS = new List<string>();
      ServerMessagesEvent = new List<string>();
      Server sqlServer = new Server(
                                    new ServerConnection(
                                                        new SqlConnection(DataSource_SqlConnectionStringBuilder.ConnectionString)
                                                        )
                                    );

      
      int month = DateTime.Now.Month;
      int retainDays = 91;
      string backup2FullPath = string.Empty;

      // A trailing backslash is added only when it is missing, so a folder given with or without
      // one gives the same prefix.
      if (!string.IsNullOrEmpty(backup2FolderFullName))
      {
        backup2FullPath += backup2FolderFullName;
        if (backup2FullPath.Substring(backup2FullPath.Length - 1) != @"\")
          backup2FullPath += @"\";
      }

      int[] NVA_FOIS_1and3_Quarters_Months =
      {
        1, 2, 3, 7, 8, 9
      };

      // Months 1-3 and 7-9 write the 1and3 file and the others write the 2and4 file, so each file
      // is written again six months later. For retention, April to June gives 92 days, October to
      // December gives 90 when the next year is not leap, and any other month keeps 91. For
      // example, May gives 92 and August gives 91.
      if (NVA_FOIS_1and3_Quarters_Months.Contains(month))
        backup2FullPath = backup2FullPath + "NVA_FOIS_1and3_Quarters_" + DataSource_SqlConnectionStringBuilder.InitialCatalog + ".bak";
      else
        backup2FullPath = backup2FullPath + "NVA_FOIS_2and4_Quarters_" + DataSource_SqlConnectionStringBuilder.InitialCatalog + ".bak";

      // Находим необходимое ядобавить количество дней для перезаписи
      if (month >= 4 && month <= 6)
        retainDays = 92;
      else if (!FindLeapYear(DateTime.Now.Year + 1) && month >= 10 && month <= 12)
        retainDays = 90;

      Backup bkpDatabase = new Backup();
      // Action Database with Incremental false produces a full backup, not a differential one.
      bkpDatabase.Action = BackupActionType.Database;
      bkpDatabase.FormatMedia = false; // надо было бы тру поставить, но тогда бэкапы будут без БД, поэтому ставим false
      bkpDatabase.Incremental = false;

      bkpDatabase.Database = DataSource_SqlConnectionStringBuilder.InitialCatalog;
      // RetainDays keeps the new set unexpired for that many days, and an overwrite attempted
      // before then is refused, which the retry below handles.
      bkpDatabase.RetainDays = retainDays;
      bkpDatabase.Devices.AddDevice(backup2FullPath, DeviceType.File);

      // The handlers are attached to a new Backup object on each call and write to the list reset
      // above.
      bkpDatabase.Complete += new ServerMessageEventHandler(BackupComplete);
      bkpDatabase.Information += new ServerMessageEventHandler(BackupInformation);
      // Initialize true overwrites the existing sets in the file instead of appending to them.
      bkpDatabase.Initialize = true;

      try
      {
        bkpDatabase.SqlBackup(sqlServer);
      }
      catch (SmoException e)
      {
        SQL_ERRORS.Add("<SmoException Microsoft.SqlServer.Management.Smo.Backup.Initialize=True>");
        SQL_ERRORS.Add(e.Message);
        SQL_ERRORS.Add("</SmoException>");
        // Ошибка сервера (в том числе отказ перезаписать неистекший набор) приходит во вложенных исключениях
        for (Exception inner = e.InnerException; inner != null; inner = inner.InnerException)
          ServerMessagesEvent.Add(inner.Message);
      }      

      // Messages are matched in both English and Russian so the check works with either server
      // language.
      if
        (
          ServerMessagesEvent.Exists(new Predicate<string>(s => s.Contains("BACKUP DATABASE successfully")))
          ||
          ServerMessagesEvent.Exists(new Predicate<string>(s => s.Contains("BACKUP DATABASE успешно")))
        )
      {
        backupCompleted = true;
      }
      else
      {
        // The overwrite was refused because a set in the file has not expired, so the same Backup
        // is run again with Initialize false and appends to the file.
        if
        (
          ServerMessagesEvent.Exists(new Predicate<string>(s => s.Contains("expires on") && s.Contains("and cannot be overwritten")))
          ||
          ServerMessagesEvent.Exists(new Predicate<string>(s => s.Contains("был отключен") && s.Contains("и не может быть перезаписан")))
        )
        {
          bkpDatabase.Initialize = false;

          try
          {
            bkpDatabase.SqlBackup(sqlServer);
          }
          catch (SmoException e)
          {
            SQL_ERRORS.Add("<SmoException Microsoft.SqlServer.Management.Smo.Backup.Initialize=False>");
            SQL_ERRORS.Add(e.Message);
            SQL_ERRORS.Add("</SmoException>");
          }

          // Проверим. Вдруг всё таки есть истина в первом варианте. Он ведь так не создаётся.
          // Но кто знает, что там в БД с RetainDays
          if
            (
              ServerMessagesEvent.Exists(new Predicate<string>(s => s.Contains("BACKUP DATABASE successfully")))
              ||
              ServerMessagesEvent.Exists(new Predicate<string>(s => s.Contains("BACKUP DATABASE успешно")))
            )
          {
            backupCompleted = true;
          }
          else
          {
            // All collected messages are copied between tags so the caller can see why no success
            // text appeared.
            SQL_ERRORS.Add("<ServerMessageEvent>");
            SQL_ERRORS.AddRange(ServerMessagesEvent.ToArray());
            SQL_ERRORS.Add("</ServerMessageEvent>");

            backupCompleted = false;
          }
        }
        else
        {
          // When there is no success and no expiry refusal, no retry is made and the messages are
          // reported the same way.
          SQL_ERRORS.Add("<ServerMessageEvent>");
          SQL_ERRORS.AddRange(ServerMessagesEvent.ToArray());
          SQL_ERRORS.Add("</ServerMessageEvent>");

          backupCompleted = false;
        }
      }
      return backupCompleted;
    }

    /// <summary>
    /// Both handlers store the text of the event arguments, so success text is found whichever
    /// event carries it.
    /// </summary>
    private static void BackupComplete(object sender, ServerMessageEventArgs ServerMessageEvent)
    {
      ServerMessagesEvent.Add(ServerMessageEvent.ToString());
    }

    private static void BackupInformation(object sender, ServerMessageEventArgs ServerMessageEvent)
    {
      ServerMessagesEvent.Add(ServerMessageEvent.ToString());
    }

    /// <summary>
    /// Called only for the year after the current one, to decide the 90-day case.
    /// </summary>
    private static bool FindLeapYear(int year)
    {
      // Год, номер которого кратен 400, — високосный.
      // Остальные годы, номер которых кратен 100, — невисокосные (например, годы 1700, 1800, 1900, 2100, 2200, 2300 — невисокосные, а годы 1600, 2000, 2400 — високосные).
      // Далее, год, номер которого кратен 4, — високосный.
      // Все остальные годы — невисокосные.

      if (year % 4 == 0 && year % 100 != 0 || year % 400 == 0)
        return true;

      return false;
    }
  }
}
