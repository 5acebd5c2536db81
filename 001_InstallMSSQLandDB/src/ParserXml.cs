using System;
using System.Collections.Generic;
using System.Xml;

namespace InstallMSSQLandDB
{
    /// <summary>
    /// Читает файл настроек установки: список баз данных, каждая в узле со своим ключом, например
    /// &lt;UPDATE NameDB="BP_UPDATE" Users="BP_UPDATER" psw="..." shablonScr="UPDATE" PathScr="SCRIPT\UPDATE"/&gt;.
    /// Users и psw - списки через запятую в одном порядке. Корень несет список входов UsersList.
    /// </summary>
    class ParserXml
    {
        public class AtrDataBase
        {
            public string NameDB = "";      // имя базы данных
            public string Users = "";       // пользователи через запятую
            public string psw = "";         // пароли пользователей через запятую
            public string shablonScr = "";  // окончание имени нумерованных скриптов
            public string PathScr = "";     // папка скриптов относительно программы
        }

        XmlDocument doc;

        public AtrDataBase atrDB = new AtrDataBase();

        public List<string> ListNode = new List<string>();   // ключи баз данных в порядке файла

        public string UsersList = "";   // атрибут UsersList корня: "имя,пароль,БД1:БД2;" для каждого входа

        public bool LoadXml(string sNameFile, ref string sMess)
        {
            ListNode.Clear();
            doc = new XmlDocument();
            try
            {
                doc.Load(sNameFile);
            }
            catch (Exception ex)
            {
                sMess = String.Format("Ошибка чтения файла настроек {0}. {1}", sNameFile, ex.Message);
                return false;
            }

            UsersList = doc.DocumentElement.GetAttribute("UsersList");
            foreach (XmlNode node in doc.DocumentElement.ChildNodes)
                if (node.NodeType == XmlNodeType.Element)
                    ListNode.Add(node.Name);

            return true;
        }

        /// <summary>
        /// Заполняет atrDB атрибутами узла базы данных; false, если узла нет.
        /// </summary>
        public bool GetAtrDB(string sNameNode)
        {
            XmlElement node = doc == null ? null : doc.DocumentElement[sNameNode];
            if (node == null)
                return false;

            atrDB = new AtrDataBase();
            atrDB.NameDB = node.GetAttribute("NameDB");
            atrDB.Users = node.GetAttribute("Users");
            atrDB.psw = node.GetAttribute("psw");
            atrDB.shablonScr = node.GetAttribute("shablonScr");
            atrDB.PathScr = node.GetAttribute("PathScr");
            return true;
        }
    }
}
