/*
 * Finds numbered .sql scripts in one folder and orders them by their leading number. GetListScrits
 * appends one database's ordered script paths to a running list string. GetDataLastFileScrip
 * reports the highest-numbered script's prefix and its last write time. Both methods rebuild the
 * shared dict on each call.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using System.IO;
using System.Text.RegularExpressions;

namespace InstallMSSQLandDB
{
    class ClassScripts
    {
        string sNameDB;
        string sPath;
        ParserXml parser;

        Dictionary<string, int> dict;   // путь к файлу, порядковый номер

        public ClassScripts(string _sNameDB, string _sPath, ParserXml _parser)
        {
            this.sNameDB = _sNameDB;
            this.sPath = _sPath;
            this.parser = _parser;
        }


        public void GetListScrits(ref string sList)
        {

            // File-name suffix that selects which scripts belong to the list; it is compared
            // case-insensitively.
            string shablonScr = parser.atrDB.shablonScr;  
            int shablonLength = shablonScr.Length;

            // The ";" is added first and removed again below if no script qualifies, so a database
            // without scripts leaves sList unchanged.
            if (sList.Length > 0)
                sList = sList + ";";

            dict = new Dictionary<string, int>();

            string[] files = Directory.GetFiles(sPath, "*.sql");

            foreach (string str in files)
            {
                string filename = Path.GetFileNameWithoutExtension(str);

                if (filename.Length < shablonLength ||
                    string.Compare(filename.Substring(filename.Length - shablonLength, shablonLength), shablonScr, true) != 0)
                    continue;

                string ssplit = filename.Split('-')[0];
                Int32 numbD = ssplit.Length;

                // The pattern asks for exactly as many digits as the prefix has characters, so the
                // whole prefix before the first '-' must be digits. For example, "012-init"
                // matches and "01a-init" does not.
                string pattern = @"\d{" + numbD.ToString() + @"," + numbD.ToString() + @"}";

                Match m = Regex.Match(ssplit, pattern, RegexOptions.IgnoreCase);

                if (!m.Success)
                    continue;

                Int32 num = Convert.ToInt32(ssplit);
                dict.Add(str, num);
            }

            if (dict.Count > 0)
            {
                // Paths are ordered by numeric value rather than by text, so prefix 9 comes before
                // prefix 10.
                IOrderedEnumerable<string> sortedDict = from k in dict.Keys orderby dict[k] select k;

                // Format per database is "name^path1,path2,...". Entries are joined by ";", e.g.
                // "A^a1;B^b1,b2". The trailing comma is cut right after the loop.
                sList = sList + sNameDB + "^";

                foreach (string str in sortedDict)
                    sList = sList + str + ",";

                sList = sList.Substring(0, sList.Length - 1);
            }
            else
            {
                if (sList.Length > 0)
                    sList = sList.Substring(0, sList.Length - 1);
            }
        }


        public void GetDataLastFileScrip(out string sVer, out DateTime dtDB)
        {
            dict = new Dictionary<string, int>();

            sVer = "";
            dtDB = DateTime.MinValue;

            string[] files = Directory.GetFiles(sPath, "*.sql");

            for (int i = 0; i < files.Length; i++) 
            {
                string file = files[i];

                string filename = Path.GetFileNameWithoutExtension(file);
                string[] fileNameSplited = filename.Split('-');

                string sDir = fileNameSplited[0];
                // A .sql file without a numeric prefix is not a numbered script and is skipped.
                Int32 num;
                // TryParse keeps leading zeros out of the number, but sVer below still returns the
                // prefix text as written, e.g. "007".
                if (!Int32.TryParse(sDir, out num))
                    continue;
                dict.Add(file, num);
            }

            // With no numbered file the outputs keep "" and DateTime.MinValue.
            if (dict.Count == 0) 
                return;

            IOrderedEnumerable<string> sortedDict = from k in dict.Keys orderby dict[k] select k;

            // The highest number wins; the file's date comes from the file system, not from its
            // name.
            string fileLast = sortedDict.Last<string>();

            FileInfo fileInfo = new FileInfo(fileLast);

            string filename2 = Path.GetFileNameWithoutExtension(fileLast);
            string[] fileNameSplited2 = filename2.Split('-');    //разбор имени файла

            sVer = fileNameSplited2[0];
            dtDB = fileInfo.LastWriteTime;
        }
    }
}
