using System;
using System.Drawing;
using System.Windows.Forms;

namespace InstallMSSQLandDB
{
    /// <summary>
    /// Главное окно установщика.
    /// </summary>
    class Form32 : Form
    {
        public Form32()
        {
            Text = "Установка MS SQL Server и баз данных";
            Size = new Size(800, 600);
            StartPosition = FormStartPosition.CenterScreen;
        }
    }
}
