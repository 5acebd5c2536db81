/*
 * Shows a text in a read-only, non-wrapping box with scroll bars and a Close button that returns
 * Cancel. With bSave, a Save button returns OK, and Enter triggers it.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace InstallMSSQLandDB
{
    /// <summary>
    /// Окно с текстом только для чтения. С bSave = true есть кнопка "Сохранить" (DialogResult.OK,
    /// вызывающий сохраняет текст в error.txt) рядом с кнопкой "Закрыть".
    /// </summary>
    class MessBox : Form
    {
        public MessBox(string sCaption, string sText, bool bSave)
        {
            Text = sCaption;
            Size = new Size(640, 420);
            StartPosition = FormStartPosition.CenterParent;

            TextBox txtMess = new TextBox();
            txtMess.Multiline = true;
            txtMess.ReadOnly = true;
            txtMess.ScrollBars = ScrollBars.Both;
            // Long lines are kept whole and read with the horizontal scroll bar.
            txtMess.WordWrap = false;
            txtMess.Dock = DockStyle.Fill;
            txtMess.Text = sText;

            FlowLayoutPanel pnlButtons = new FlowLayoutPanel();
            pnlButtons.Dock = DockStyle.Bottom;
            // Right-to-left flow puts Close at the right edge and Save to its left.
            pnlButtons.FlowDirection = FlowDirection.RightToLeft;
            pnlButtons.Height = 36;

            Button btnClose = new Button();
            btnClose.Text = "Закрыть";
            btnClose.DialogResult = DialogResult.Cancel;
            pnlButtons.Controls.Add(btnClose);
            // Escape closes the window with DialogResult.Cancel.
            CancelButton = btnClose;

            if (bSave)
            {
                Button btnOk = new Button();
                btnOk.Text = "Сохранить";
                btnOk.DialogResult = DialogResult.OK;
                pnlButtons.Controls.Add(btnOk);
                AcceptButton = btnOk;
            }

            // The Fill-docked text box is added before the bottom panel so that docking leaves the
            // panel its own strip.
            Controls.Add(txtMess);
            Controls.Add(pnlButtons);
        }
    }
}
