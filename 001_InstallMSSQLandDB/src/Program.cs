using System;
using System.Windows.Forms;

namespace InstallMSSQLandDB
{
    static class Program
    {
        /// <summary>
        /// Точка входа: журнал log4net настраивается из App.config, затем открывается главное окно.
        /// </summary>
        [STAThread]
        static void Main()
        {
            log4net.Config.XmlConfigurator.Configure();
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new Form32());
        }
    }
}
