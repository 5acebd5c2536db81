/*
 * Reads and edits the connectionStrings section of Config\BP_App.config under App_Folder through
 * System.Configuration. Each public method opens the file anew with Open_Config, so App_Folder
 * must be set first, and each edit is written back with Save before the method returns. Lookups
 * return false when the folder, file, name or value is missing.
 */
using System;
using System.Collections.Generic;
using System.Configuration;




namespace InstallMSSQLandDB
{
    public class useConfig  // Класс для работы с конфигом
    {
        public static readonly string Config_FileName = @"Config\BP_App.config"; //Относительный путь и имя конфигурационного файла

        /// <summary>
        /// Base folder the relative config path is joined to with a backslash; when it is null or
        /// empty every method here returns false.
        /// </summary>
        public string App_Folder;

        /// <summary>
        /// Returns false when App_Folder is empty, when opening throws (config then stays null), or
        /// when the file does not exist. In that last case config is still returned with its
        /// connection strings cleared, and only Set_Config_ConnectionString goes on with it.
        /// </summary>
        public bool Open_Config(out Configuration config)  //Открытие выбранного конфига
        {
            config = null;

            if (String.IsNullOrEmpty(App_Folder)) return false;

            ExeConfigurationFileMap configFile = new ExeConfigurationFileMap();
            configFile.ExeConfigFilename = App_Folder + "\\" + Config_FileName;

            try
            {
                config = ConfigurationManager.OpenMappedExeConfiguration(configFile, ConfigurationUserLevel.None);
            }
            catch 
            {
                return false;
            }

            if (config.HasFile)
                return true;
            else
            {
                config.ConnectionStrings.ConnectionStrings.Clear(); // на всякий случай очищаем
                return false;
            }
        }

        /// <summary>
        /// Joins the names of all connection strings with ';' and no trailing separator; e.g.
        /// entries A and B give "A;B". An empty section gives "" and still returns true, and unlike
        /// the dictionary method, LocalSqlServer is not skipped.
        /// </summary>
        public bool Get_Config_AllKey(ref string slist)  
        {
            slist = string.Empty;

            Configuration config;
            if (!Open_Config(out config)) return false;

            ConnectionStringsSection connectionStrings = config.ConnectionStrings;
            int iSetCount = connectionStrings.ConnectionStrings.Count;

            for (int iSetNr = 0; iSetNr < iSetCount; ++iSetNr)
            {
                ConnectionStringSettings connectionStringSettings = connectionStrings.ConnectionStrings[iSetNr];
                slist = slist + connectionStringSettings.Name + ";";
            }

            if (slist.Length > 0)
                slist = slist.Substring(0, (slist.Length - 1));
            return true;
        }

        public bool Get_Config_ConnectionString(string ConnectionStringSettings_Name, out string ConnectionString)  //Получение строки подключения по Name ConnectionStringSettings
        {
            ConnectionString = string.Empty;

            if (String.IsNullOrEmpty(ConnectionStringSettings_Name)) return false;

            Configuration config;
            if (!Open_Config(out config)) return false;

            ConnectionStringSettings DBSettings = config.ConnectionStrings.ConnectionStrings[ConnectionStringSettings_Name];
            if (DBSettings == null) return false;
            string connectionStr = DBSettings.ConnectionString;
            if (string.IsNullOrEmpty(connectionStr)) return false;
            // A value of only whitespace counts as missing too.
            if (connectionStr.Trim().Length == 0) return false;

            ConnectionString = connectionStr;
            return true;
        }

        /// <summary>
        /// Updates the named entry, or adds a new one with provider System.Data.SqlClient. The
        /// return of Open_Config is ignored, so when the file is missing the save still goes ahead
        /// on a configuration whose connection strings were cleared; only a null config or a
        /// failing save gives false.
        /// </summary>
        public bool Set_Config_ConnectionString(string ConnectionStringSettings_Name, string ConnectionString)  //Установка/Добавление строки подключения по Name ConnectionStringSettings
        {
            if (String.IsNullOrEmpty(ConnectionStringSettings_Name)) return false;

            Configuration config;
            Open_Config(out config);
            if (config == null) return false;

            ConnectionStringSettings DBSettings = config.ConnectionStrings.ConnectionStrings[ConnectionStringSettings_Name];
            if (DBSettings != null)
            {
                DBSettings.ConnectionString = ConnectionString;
            }
            else //Add
            {
                ConnectionStringsSection connStrings = config.ConnectionStrings;
                ConnectionStringSettingsCollection cssCollection = connStrings.ConnectionStrings;

                ConnectionStringSettings css = new ConnectionStringSettings();
                css.Name = ConnectionStringSettings_Name;
                css.ConnectionString = ConnectionString;
                css.ProviderName = "System.Data.SqlClient";

                cssCollection.Add(css);
            }

            try
            {
                // Full mode writes all properties, not only the changed ones.
                config.Save(ConfigurationSaveMode.Full);
            }
            catch (Exception ex)
            {
                string errstr = ex.Message;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Returns false if the file or the name is missing or the save throws; otherwise the entry
        /// is removed and the file saved.
        /// </summary>
        public bool Remove_Config_ConnectionString(string ConnectionStringSettings_Name)  //Удаление строки подключения по Name ConnectionStringSettings
        {
            if (String.IsNullOrEmpty(ConnectionStringSettings_Name)) return false;

            Configuration config;
            if (!Open_Config(out config)) return false;

            ConnectionStringSettings DBSettings = config.ConnectionStrings.ConnectionStrings[ConnectionStringSettings_Name];
            if (DBSettings == null) return false;

            ConnectionStringsSection connStrings = config.ConnectionStrings;
            ConnectionStringSettingsCollection cssCollection = connStrings.ConnectionStrings;

            cssCollection.Remove(ConnectionStringSettings_Name);

            try
            {
                config.Save(ConfigurationSaveMode.Full);
            }
            catch (Exception ex)
            {
                string errstr = ex.Message;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Builds one SqlConnectionStringBuilder per connection string, keyed by its name and
        /// skipping LocalSqlServer, and returns true only when at least one entry was added. A
        /// malformed connection string makes the builder constructor throw out of this method, and
        /// the dictionary is empty rather than null when the file cannot be opened.
        /// </summary>
        public bool Get_Config_SqlConnectionStringBuilders_Dictionary(out Dictionary<string, System.Data.SqlClient.SqlConnectionStringBuilder> Config_SqlConnectionStringBuilders_Dictionary)
        {
            Config_SqlConnectionStringBuilders_Dictionary = new Dictionary<string, System.Data.SqlClient.SqlConnectionStringBuilder>();

            Configuration config;
            if (!Open_Config(out config))
            {
                return false;
            }

            ConnectionStringsSection connectionStrings = config.ConnectionStrings;
            ConnectionStringSettingsCollection settingCollection = connectionStrings.ConnectionStrings;

            foreach (ConnectionStringSettings DBSettings in settingCollection)
                if (DBSettings.Name != "LocalSqlServer") //Выкидываем это имя - дефолтное, хранит example connection string
                    Config_SqlConnectionStringBuilders_Dictionary.Add(DBSettings.Name, new System.Data.SqlClient.SqlConnectionStringBuilder(DBSettings.ConnectionString));

            if (Config_SqlConnectionStringBuilders_Dictionary.Count > 0) return true; else return false;
        }
    }
}
