using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace Tests
{
    /// <summary>
    /// Answers the modal dialogs (message boxes, MessBox) that open on the test's thread, as a user
    /// would: a timer finds each new modal form, records its caption, text and buttons, and clicks
    /// the button whose text (or DialogResult) is next in the queue (Cancel/close when the queue is empty).
    /// </summary>
    sealed class Dialogs : IDisposable
    {
        readonly Queue<string> answers;
        readonly HashSet<Form> handled = new HashSet<Form>();
        readonly HashSet<Form> shown = new HashSet<Form>();
        readonly Timer timer = new Timer { Interval = 50 };
        public readonly List<string> Seen = new List<string>();

        public Dialogs(params string[] buttonTexts)
        {
            answers = new Queue<string>(buttonTexts);
            timer.Tick += (s, e) => Answer();
            timer.Start();
        }

        void Answer()
        {
            foreach (Form form in Application.OpenForms.Cast<Form>().ToList())
            {
                if (!form.Modal || !form.Visible || handled.Contains(form))
                    continue;
                List<Button> buttons = Buttons(form).ToList();
                // A user answers a window once it has been on screen for a moment.
                if (buttons.Count == 0 || shown.Add(form))
                    continue;
                handled.Add(form);
                Seen.Add(form.Text + " | " + FormText(form) + " | " + string.Join(",", buttons.Select(b => b.Text)));
                string answer = answers.Count > 0 ? answers.Dequeue() : null;
                Button button = buttons.FirstOrDefault(b => b.Text == answer || b.DialogResult.ToString() == answer)
                    ?? buttons.FirstOrDefault(b => b.DialogResult == DialogResult.Cancel || b.DialogResult == DialogResult.No)
                    ?? buttons.Last();
                button.PerformClick();
            }
        }

        static IEnumerable<Button> Buttons(Control parent)
        {
            foreach (Control c in parent.Controls)
            {
                if (c is Button)
                    yield return (Button)c;
                foreach (Button b in Buttons(c))
                    yield return b;
            }
        }

        // Mono's message box draws its text itself; MessBox shows it in a TextBox.
        static string FormText(Form form)
        {
            var field = form.GetType().GetField("msgbox_text", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            if (field != null)
                return (string)field.GetValue(form);
            TextBox box = form.Controls.OfType<TextBox>().FirstOrDefault();
            return box == null ? "" : box.Text;
        }

        public void Dispose()
        {
            timer.Stop();
            timer.Dispose();
        }
    }
}
