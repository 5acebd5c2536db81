// Stand-in for the MessageBoxManager the installer uses to relabel message-box buttons.
// The original hooks Win32; under Mono a message box is a managed form (MessageBox+MessageBoxForm)
// with real buttons, so between Register and Unregister a timer relabels the open box's Cancel button.
using System;
using System.Windows.Forms;

namespace InstallMSSQLandDB
{
    static class MessageBoxManager
    {
        public static string Cancel = "Cancel";

        static Timer timer;

        public static void Register()
        {
            Unregister();
            timer = new Timer();
            timer.Interval = 10;
            timer.Tick += (s, e) => Relabel();
            timer.Start();
        }

        public static void Unregister()
        {
            if (timer == null)
                return;
            timer.Stop();
            timer.Dispose();
            timer = null;
        }

        static void Relabel()
        {
            foreach (Form form in Application.OpenForms)
            {
                if (form.GetType().Name != "MessageBoxForm")
                    continue;
                foreach (Control control in form.Controls)
                {
                    Button button = control as Button;
                    if (button != null && button.DialogResult == DialogResult.Cancel && button.Text != Cancel)
                        button.Text = Cancel;
                }
            }
        }
    }
}
