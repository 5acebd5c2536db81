/*
 * Runs SQL script files against SQL Server databases in the order given by a ';'-separated list,
 * reporting progress through an event and stopping on cancel or the first error. DoWork parses
 * each database-and-scripts block, opens the shared connection for each script, switches to the
 * block's database and executes the script's GO-separated batches one by one. After a script
 * finishes without cancellation, RegScriptTable records it in DB_UpdateHistory on the same
 * command, with fields parsed from the file name. Another thread can set CancelRequested, which is
 * checked after every batch. GetListScript separately collects numbered script files from a
 * folder.
 */
using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Collections.Generic;  
using System.Data.SqlClient;
using log4net;
namespace InstallMSSQLandDB
{
  internal class ClassWork
  {
    private static readonly ILog logger = LogManager.GetLogger(typeof(Form32));
    #region Members...
    public delegate void ProgressHandler(string stext, int progress);
    /// <summary>
    /// Volatile because CancelRequested may be written from another thread while DoWork loops;
    /// DoWork resets it at start and also sets it itself on errors.
    /// </summary>
    private volatile bool cancelRequested;


    string sList;
    string sNameDB;
    string connectString;
    System.Data.SqlClient.SqlConnection sqlConn;
    string catCurrUser;
    bool bgr;

    //Регулярные выражения
    //Регулярное выражение для отфильтровывания пустых строк    
    public static Regex _NonWhiteRegex = new Regex(@"\S+", RegexOptions.Multiline | RegexOptions.ExplicitCapture | RegexOptions.Compiled);
    //Регулярное выражение для отфильтровывания "Go"    
    public static Regex _GoRegex = new Regex(@"^\s*(g|G)(o|O)\s*$", RegexOptions.Multiline | RegexOptions.ExplicitCapture | RegexOptions.Compiled);
    /// <summary>
    /// Filled by GetListScript: full script path mapped to the number parsed from its file name.
    /// </summary>
    Dictionary<string, int> dict;

    #endregion

    #region Properties
    /// <summary>
    /// Handlers get the block label and the count of batches run so far; final or stop messages
    /// come with 0.
    /// </summary>
    public event ClassWork.ProgressHandler Progress;//вызывается на каждом скрипте

    public bool CancelRequested
    {
      set
      {
        cancelRequested = value;
      }
    }
    #endregion

    public ClassWork(string _sNameDB,string    _sList,
      System.Data.SqlClient.SqlConnection _sqlConn,
      string    _connectString,string  _catCurrUser, bool _bgr)
    {

      sNameDB = _sNameDB;
      sList = _sList;
      connectString = _connectString;
      sqlConn = _sqlConn;
      catCurrUser = _catCurrUser;
      bgr = _bgr;
      cancelRequested = false;
    }
    #region Methodes

    public void DoWork()//процедура запуска
    {


      string sRes = "";
      string sCatchErr = "";

      cancelRequested = false;
      //разбивка списка на БД с файлами
      string[] aList = sList.Split(';');//блоки БД и скриптов
      foreach ( string s in aList )
      {
        // Skips empty entries, such as one after a trailing ';', and a block named FOIS.
        if ((s.Length == 0) || (string.Compare(s, "FOIS", true) == 0))
          continue;

        // Each block must contain '^': the database name before it, comma-separated script paths
        // after, e.g. "Main^a.sql,b.sql" runs a.sql then b.sql on Main. sNameDB is overwritten so
        // RegScriptTable inserts into this block's database.
        sNameDB = s.Split('^')[0];
        string shbNameScript = s.Split('^')[1];
        //разбивка на файлы если надо
        string[] aNameScript = shbNameScript.Split(',');

        logger.InfoFormat("Исполнение скриптов БД {0}.", sNameDB);

        foreach ( string sNameScript in aNameScript )
        {
          string sName = System.IO.Path.GetFileName(sNameScript);

          string text = File.ReadAllText(sNameScript, Encoding.GetEncoding(1251));

          // Splits on lines holding only GO in any letter case; ExplicitCapture keeps the (g|G)
          // groups out of the result, so the array holds only batch text. rec counts blank pieces
          // too, so pos may end below rec.
          string[] nonEmptyStatements = _GoRegex.Split(text);
          string commandText = "";

          // Opened per script and closed in finally, so the connection must be closed when DoWork
          // starts.
          sqlConn.Open();
             SqlCommand Command = sqlConn.CreateCommand();
             Command.Connection = sqlConn;
             // Timeout in seconds.
             Command.CommandTimeout = 10000;
              try
              {
                Command.Connection.ChangeDatabase(sNameDB);
                int pos = 0;
                int rec = nonEmptyStatements.Length;
                string sText = string.Format("БД - {0}:  Скрипт :{1} -{2}-", sNameDB, sName, rec);
                foreach (string s1 in nonEmptyStatements)
                {
                  if (!_NonWhiteRegex.IsMatch(s1))
                    continue;

                  // Kept so the error report shows the failing batch; after the loop it holds the
                  // last batch.
                  commandText = s1;
                  Command.CommandText = s1;
                  Command.ExecuteNonQuery();
                  System.Threading.Thread.Sleep(10);
                  pos++;
                  // Cancellation is checked only after a batch completes, so a running batch is
                  // never interrupted.
                  if (!cancelRequested)
                  {
                    if (Progress != null)
                      Progress(sText, pos);
                  }
                  else
                  {
                    sRes = "Исполнение прервано пользователем!";
                    break;
                  }
                }
                if (!cancelRequested)
                {
                  // These two scripts run but are not registered; continue also skips the log
                  // line, while finally still closes the connection.
                  if ((string.Compare("UPDATE_BP_BP1.sql", sName, true) == 0) || (string.Compare("UPDATE_SETTINGS_PO1.sql", sName, true) == 0))
                    continue;
                  if (!RegScriptTable(sNameScript, commandText, ref Command, ref sRes))
                  {
                    logger.Info("Ошибка регистрации скрипта в таблице БД. " + sRes);
                    // A failed registration stops the run like a script error.
                    cancelRequested = true;
                  }
                }
              }
              catch ( System.Exception ex )
              {
                sCatchErr += String.Format("Ошибка выполнения скрипта {0}/\r\nНе выполнен фрагмент:\r\n***{1}***" +
                  "\r\nИсключение:{2}\r\n", sNameScript, commandText, ex.Message);
                logger.InfoFormat("Ошибка выполнения скрипта {0}. Исключение :{1}", sNameScript, ex.Message);
                MessBox mb = new MessBox("Ошибка. Скрипт - " + System.IO.Path.GetFileName(sNameScript),
                  sCatchErr, true);
                // OK appends the report to error.txt in the working directory; the run then stops.
                if (mb.ShowDialog() == DialogResult.OK)
                  File.AppendAllText("error.txt", sCatchErr, Encoding.Default);

                cancelRequested = true;
                sCatchErr = "";
                sRes = "Остановлено из-за ошибки в скрипте!";
              }
              finally
              {
                Command.Connection.Close();
                sqlConn.Close();

              }
              // Breaking out of the script loop lets the check below report sRes and return,
              // skipping remaining blocks.
              if (cancelRequested)
              {
                break;
              }
              else
                logger.InfoFormat("    --- {0} ---", System.IO.Path.GetFileName(sNameScript));
        }
        if (cancelRequested)
        {
          Progress(sRes,0);
          return;
        }
      }
      // Completion messages are reached only when every block ran without cancel.
      System.Threading.Thread.Sleep(1000);
      Progress("Выполнение скриптов завершено!",0);
      Progress("Установка БД успешно завершена!",0);
      return;
    }

    private bool RegScriptTable(string sNameScript, string sSql, ref SqlCommand Command, ref string sMess)
    {
      bool bRes = false;
      string sf = System.IO.Path.GetFileName(sNameScript);
      // The file name needs at least three '-'-separated parts: "0105-PROC-Main.sql" gives
      // ScriptNumber "0105", ScriptType "PROC" and, after cutting four characters for ".sql",
      // ScriptForDatabase "Main". ScriptFileName is stored lowercased.
      string[] arr = sf.Split('-');

      // Brackets with ']' doubled keep the database name one identifier; the other values go in as
      // parameters.
      string sql = "INSERT [" + sNameDB.Replace("]", "]]") + "].[dbo].[DB_UpdateHistory] ([ScriptFileName], ";
      sql += " [ScriptFileLastWriteTime], [ScriptNumber]" ;
      sql += ", [ScriptType], [ScriptForDatabase], [USER_MODIFY]) VALUES (";

      string n =  System.IO.Path.GetFileName(sNameScript).ToLower();

      sql = sql + "@ScriptFileName, GETDATE(), @ScriptNumber, @ScriptType, ";
      sql = sql + "@ScriptForDatabase, 0)";
      string sForDatabase = arr[2].Substring(0, arr[2].Length - 4);

      try
      {
        Command.CommandText = sql;
        // Cleared because the same command is reused for every registration.
        Command.Parameters.Clear();
        Command.Parameters.AddWithValue("@ScriptFileName", n);
        Command.Parameters.AddWithValue("@ScriptNumber", arr[0]);
        Command.Parameters.AddWithValue("@ScriptType", arr[1]);
        Command.Parameters.AddWithValue("@ScriptForDatabase", sForDatabase);
        Command.ExecuteNonQuery();
        bRes = true;
      }
      catch ( System.Exception ex )
      {
        // The exception text reaches DoWork through sMess for its log; the method then returns
        // false.
        sMess = ex.Message;
        string shbMess = string.Format("Ошибка регистрации скрипта {0}/\r\n в таблице базы данных." +
          "\r\nИсключение:{1}\r\n", sql, sMess);
        MessBox mb = new MessBox("Ошибка регистрации скрипта", shbMess, true);
        if (mb.ShowDialog() == DialogResult.OK)
          File.AppendAllText("error.txt", shbMess, Encoding.Default);
      }

      return bRes;
    }

    /// <summary>
    /// Case-insensitive prefix match, then the rest of the name must be digits; the dictionary is
    /// replaced on each call.
    /// </summary>
    bool GetListScript(string shbScript, int nTypeDb,string connectionString, string sPath, ref string sMess)
    {
      bool bRes = false;
      string sText = "";
      int len = shbScript.Length;
      dict = new Dictionary<string, int>();
      string[] Links = System.IO.Directory.GetFiles(sPath, @"*.sql");
      for ( int i = 0; i < Links.Length; i++ )
      {
        string text = Links[i];
        string FileName = System.IO.Path.GetFileNameWithoutExtension(text);
        if ( FileName.Length >= len && string.Compare(FileName.Substring(0, len), shbScript, true) == 0 )
        {
          int lenLast = FileName.Length - len;
          FileName = FileName.Substring(FileName.Length - lenLast, lenLast);
          // Requiring lenLast digits inside a remainder of lenLast characters means the whole
          // remainder is digits: prefix "upd_" and file "UPD_0042.sql" give remainder "0042",
          // stored as 42.
          string sRegEx = "\\d{" + lenLast.ToString() + "," + lenLast.ToString() + "}";
          if ( System.Text.RegularExpressions.Regex.Match(FileName, sRegEx, System.Text.RegularExpressions.RegexOptions.IgnoreCase).Success )
          {
            int num2 = System.Convert.ToInt32(FileName);
            dict.Add(text, num2);
          }
        }
      }

      // True when at least one file matched.
      if (dict.Count > 0)
        bRes = true;

      if (sText.Length > 0)
        sMess = sText;

      return bRes;
    }
    #endregion
  }
}
