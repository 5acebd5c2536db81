/*
 * Keeps a text log, LogFile.txt, in the user's application data folder: InitLog deletes it,
 * WriteLog appends a time-stamped line, and ReadLog and ReadStrLog return its lines or text, or an
 * empty result when it is missing. AnaluzeResult works on other files: it judges the install by
 * scanning one log for '*', shows the outcome in an OK/Cancel box whose Cancel button is given a
 * details caption, and on Cancel shows another file's whole text.
 */
using System;
using System.Text;
using System.IO;
using System.Windows.Forms;

namespace InstallMSSQLandDB
{
    class LogFile
    {
        private string sNameFile = (Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\LogFile.txt");

        public void InitLog()
        {
            if (File.Exists(sNameFile))
                File.Delete(sNameFile);
        }

        public void WriteLog(string txt)
        {
            // Each line is the text, then the short date and the short time in the current
            // culture, joined by "::".
            string t = txt + "::" + DateTime.Now.Date.ToShortDateString() + "::" + DateTime.Now.ToShortTimeString();
            File.AppendAllText(sNameFile, t + "\r\n", Encoding.Default);
        }

        public string[] ReadLog()
        {
            if (File.Exists(sNameFile))
                return File.ReadAllLines(sNameFile, Encoding.Default);
            else
            {
                string[] rez = new string[0];
                return rez;
            }
        }

        public string ReadStrLog()
        {
            if (File.Exists(sNameFile))
                return File.ReadAllText(sNameFile, Encoding.Default);
            else
            {
                string rez = "";
                return rez;
            }
        }
        
        /// <summary>
        /// Returns true only when sNameLog exists and none of its lines contains '*'; a missing
        /// file still reports completion but returns false.
        /// </summary>
        public bool AnaluzeResult(ref string sMess, string sNameLog, string snameLogger)
        {
            bool rs = false;
            if (File.Exists(sNameLog))
            {
                var al = File.ReadAllLines(sNameLog);
                sMess = "";
                bool isOk = true;
                foreach (var str in al)
                {
                    if (str.IndexOf("*") > -1)
                    {
                        isOk = false;
                        break;
                    }
                }
                if (isOk)
                {
                    sMess = "Процесс установки БД завершен!";
                    rs = true;
                }
                else
                    sMess = "Процесс установки БД завершен с ошибкой!";

            }
            else
            {
                sMess = "Процесс установки БД завершен!";
            }

            // The caption is set before Register, and Unregister sits in finally so it runs even
            // if a dialog throws.
            MessageBoxManager.Cancel = "Подробности";
            MessageBoxManager.Register();
            try
            {
                DialogResult dr = MessageBox.Show(sMess, "Сообщение", MessageBoxButtons.OKCancel);
                if (dr == DialogResult.Cancel)
                {
                    // snameLogger is read only when Cancel is chosen.
                    MessBox mB = new MessBox("Журнал создания БД", File.ReadAllText(snameLogger), false);
                    mB.ShowDialog();
                }
            }
            finally
            {
                MessageBoxManager.Unregister();
            }

            return rs;

        }

    }
}
