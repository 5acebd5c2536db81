/*
 * Loads folder, file and extension ignore lists from three database tables and answers whether a
 * path or extension is on them. GET_IgnoreLists must run before any is* check, because the
 * constructor only stores connection settings and leaves the lists empty, and empty lists make
 * every check return false. Every check compares without regard to case, after trimming both sides
 * and removing all spaces from them, so 'My Folder' matches 'myfolder'. Folder matching relies on
 * backslash separators in the given path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Data;
using System.Data.SqlClient;

namespace UpdatePackage
{
    public class IgnoreList
    {
        /// <summary>
        /// Parsed once in the constructor, so a malformed connection string throws there rather
        /// than at load time.
        /// </summary>
        private SqlConnectionStringBuilder SQL_SqlConnectionStringBuilder;

        /// <summary>
        /// Only GET_IgnoreLists fills these, but callers can also edit them directly, and the is*
        /// methods treat a null list as empty.
        /// </summary>
        public List<String> IgnoreFolders;
        public List<String> IgnoreFiles;
        public List<String> IgnoreExtension;

        public IgnoreList(string SQL_ConnectionString)
        {
            SQL_SqlConnectionStringBuilder = new SqlConnectionStringBuilder(SQL_ConnectionString);

            IgnoreFolders = new List<String>();
            IgnoreFiles = new List<String>();
            IgnoreExtension = new List<String>();
        }
        /// <summary>
        /// Replaces all three lists with fresh rows. The three readers run one after another on one
        /// connection, and each is closed before the next ExecuteReader, because a connection
        /// allows only one open reader unless multiple active result sets are enabled. An exception
        /// while opening or reading propagates after the connection closes, and the lists are left
        /// partly filled and unsorted.
        /// </summary>
        public void GET_IgnoreLists()
        {
            // Clearing first makes a reload replace the earlier values instead of appending to
            // them.
            IgnoreFolders.Clear();
            IgnoreFiles.Clear();
            IgnoreExtension.Clear();

            SqlConnection conn = new SqlConnection(SQL_SqlConnectionStringBuilder.ConnectionString);

            SqlCommand Command_IgnoreFolders = new SqlCommand();
            Command_IgnoreFolders.Connection = conn;
            Command_IgnoreFolders.CommandType = CommandType.Text;
            Command_IgnoreFolders.CommandText = "SELECT * FROM UpdatePackage_IgnoreFolders ORDER BY FolderName";

            SqlCommand Command_IgnoreFiles = new SqlCommand();
            Command_IgnoreFiles.Connection = conn;
            Command_IgnoreFiles.CommandType = CommandType.Text;
            Command_IgnoreFiles.CommandText = "SELECT * FROM UpdatePackage_IgnoreFiles ORDER BY FileName";

            SqlCommand Command_IgnoreExtension = new SqlCommand();
            Command_IgnoreExtension.Connection = conn;
            Command_IgnoreExtension.CommandType = CommandType.Text;
            Command_IgnoreExtension.CommandText = "SELECT * FROM UpdatePackage_IgnoreExtensions ORDER BY Extension";

            try
            {
                conn.Open();

                SqlDataReader sd_IgnoreFolders = Command_IgnoreFolders.ExecuteReader();
                while (sd_IgnoreFolders.Read())
                {
                    object obj = null;
                    string Str = String.Empty;

                    obj = sd_IgnoreFolders["FolderName"];

                    // A database NULL arrives as DBNull, not null. Its ToString gives an empty
                    // string, so the empty check below drops it instead.
                    if (obj == null)
                    {
                        continue;
                    }
                    try { Str = obj.ToString(); }
                    catch
                    {
                        continue;
                    }

                    if (String.IsNullOrEmpty(Str))
                    {
                        continue;
                    }
                    // Values made only of whitespace are skipped as well. Other values are stored
                    // untrimmed, and trimming happens at compare time.
                    if (Str.Trim().Length == 0)
                    {
                        continue;
                    }

                    IgnoreFolders.Add(Str);
                }
                sd_IgnoreFolders.Close();

                SqlDataReader sd_IgnoreFiles = Command_IgnoreFiles.ExecuteReader();
                while (sd_IgnoreFiles.Read())
                {
                    object obj = null;
                    string Str = String.Empty;

                    obj = sd_IgnoreFiles["FileName"];

                    if (obj == null)
                    {
                        continue;
                    }
                    try { Str = obj.ToString(); }
                    catch
                    {
                        continue;
                    }

                    if (String.IsNullOrEmpty(Str))
                    {
                        continue;
                    }
                    if (Str.Trim().Length == 0)
                    {
                        continue;
                    }

                    IgnoreFiles.Add(Str);
                }
                sd_IgnoreFiles.Close();

                SqlDataReader sd_IgnoreExtension = Command_IgnoreExtension.ExecuteReader();
                while (sd_IgnoreExtension.Read())
                {
                    object obj = null;
                    string Str = String.Empty;

                    obj = sd_IgnoreExtension["Extension"];

                    if (obj == null)
                    {
                        continue;
                    }
                    try { Str = obj.ToString(); }
                    catch
                    {
                        continue;
                    }

                    if (String.IsNullOrEmpty(Str))
                    {
                        continue;
                    }
                    if (Str.Trim().Length == 0)
                    {
                        continue;
                    }

                    IgnoreExtension.Add(Str);
                }
                sd_IgnoreExtension.Close();
            }
            finally
            {
                // Closing the connection also closes a reader left open by a failed read.
                conn.Close();
            }

            // These are sorted again with the default .NET string comparer, whose order can differ
            // from the server's ORDER BY collation. The checks scan linearly, so the order does
            // not change any result.
            IgnoreFolders.Sort();
            IgnoreFiles.Sort();
            IgnoreExtension.Sort();
        }
        /// <summary>
        /// Returns true when the folder's own name equals a listed name, or when a listed name
        /// appears as a whole backslash-delimited segment inside the path. With 'bin' listed,
        /// 'C:\App\Bin' matches by name and 'C:\App\Bin\Debug' matches through '\BIN\'.
        /// 'C:\App\Binaries' matches neither.
        /// </summary>
        public Boolean isIgnoreFolder(string FullFolderName)
        {
            if (String.IsNullOrEmpty(FullFolderName)) return false;
            if (FullFolderName.Trim().Length == 0) return false;

            if (IgnoreFolders != null)
            {
                if (IgnoreFolders.Count > 0)
                {
                    // DirectoryInfo is used only to parse out the last path segment, so the folder
                    // does not need to exist.
                    DirectoryInfo di_Folder = new DirectoryInfo(FullFolderName);

                    for (int i = 0; i < IgnoreFolders.Count; i++)
                    {
                        if (IgnoreFolders[i].Trim().ToUpper().Replace(" ", "") == di_Folder.Name.Trim().ToUpper().Replace(" ", ""))
                        {
                            return true;
                        }
                        if (FullFolderName.Trim().ToUpper().Replace(" ", "").Contains(@"\" + IgnoreFolders[i].Trim().ToUpper().Replace(" ", "") + @"\"))
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
        }
        /// <summary>
        /// Matches on the file's own name, or on the full path ending with the listed text, so an
        /// entry may carry a partial path such as 'sub\x.dll'. The end check has no separator
        /// boundary, so a listed 'app.config' also matches 'C:\Site\web.app.config'.
        /// </summary>
        public Boolean isIgnoreFile(string FullFileName)
        {
            if (String.IsNullOrEmpty(FullFileName)) return false;
            if (FullFileName.Trim().Length == 0) return false;

            if (IgnoreFiles != null)
            {
                if (IgnoreFiles.Count > 0)
                {
                    FileInfo fi_File = new FileInfo(FullFileName);

                    for (int i = 0; i < IgnoreFiles.Count; i++)
                    {
                        if (IgnoreFiles[i].Trim().ToUpper().Replace(" ", "") == fi_File.Name.Trim().ToUpper().Replace(" ", ""))
                        {
                            return true;
                        }

                        if (FullFileName.Trim().ToUpper().Replace(" ", "").EndsWith(IgnoreFiles[i].Trim().ToUpper().Replace(" ", "")))
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
        }
        /// <summary>
        /// Unlike isIgnoreFolder, only the segment test is used. A listed folder therefore counts
        /// when it is the file's parent, because its name is followed by a backslash: 'bin' matches
        /// 'C:\App\Bin\a.dll'.
        /// </summary>
        public Boolean isIgnoreFileInIgnoreFolder(string FullFileName)
        {
            if (String.IsNullOrEmpty(FullFileName)) return false;
            if (FullFileName.Trim().Length == 0) return false;

            if (IgnoreFolders != null)
            {
                if (IgnoreFolders.Count > 0)
                {
                    for (int i = 0; i < IgnoreFolders.Count; i++)
                    {
                        if (FullFileName.Trim().ToUpper().Replace(" ", "").Contains(@"\" + IgnoreFolders[i].Trim().ToUpper().Replace(" ", "") + @"\"))
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
        }
        /// <summary>
        /// The extension is compared whole, with no dot added or removed. It must be passed in the
        /// same form as the stored rows, because '.log' and 'log' do not match.
        /// </summary>
        public Boolean isIgnoreExtension(string Extension)
        {
            if (String.IsNullOrEmpty(Extension)) return false;
            if (Extension.Trim().Length == 0) return false;

            if (IgnoreExtension != null)
            {
                if (IgnoreExtension.Count > 0)
                {
                    for (int i = 0; i < IgnoreExtension.Count; i++)
                    {
                        if (IgnoreExtension[i].Trim().ToUpper().Replace(" ", "") == Extension.Trim().ToUpper().Replace(" ", ""))
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
        }
    }
}
