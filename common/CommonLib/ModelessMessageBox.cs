/*
 * Show decides which thread runs the box: when the first open form needs Invoke, ShowBox is run
 * through that form's Invoke and the caller blocks until it returns; otherwise ShowBox runs on the
 * calling thread. ShowBox lays out icon, text and buttons by pixel arithmetic, taking the button
 * set from GetAnswers and the picture from GetIcon. Each button is named after its answer so the
 * default one can later be found by name.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace DalleRex.CommonLib
{
    /// <summary>
    /// A message box that may be called from any thread. When the program's main window lives on
    /// another thread, the box is shown on that thread; otherwise on the calling thread. The box
    /// is a small form of its own (a label "lblText" and one button per answer, named "btn" + the
    /// answer: btnOK, btnYes, btnNo, btnCancel, ...), shown with ShowDialog, so every call waits
    /// for the answer and returns the button pressed.
    /// </summary>
    public static class ModelessMessageBox
    {
        public static DialogResult Show(string a_strText)
        {
            return Show(a_strText, "", MessageBoxButtons.OK, MessageBoxIcon.None, MessageBoxDefaultButton.Button1);
        }

        public static DialogResult Show(string a_strText, string a_strCaption, MessageBoxButtons a_eButtons, MessageBoxIcon a_eIcon)
        {
            return Show(a_strText, a_strCaption, a_eButtons, a_eIcon, MessageBoxDefaultButton.Button1);
        }

        public static DialogResult Show(string a_strText, string a_strCaption, MessageBoxButtons a_eButtons,
            MessageBoxIcon a_eIcon, MessageBoxDefaultButton a_eDefaultButton)
        {
            // The first open form is treated as the main window; with no open forms the box is
            // shown on the calling thread.
            Form objMainForm = Application.OpenForms.Count > 0 ? Application.OpenForms[0] : null;
            if (objMainForm != null && objMainForm.InvokeRequired)
            {
                // A typed delegate lets Invoke pass all five arguments; Invoke returns object,
                // hence the cast to DialogResult.
                Func<string, string, MessageBoxButtons, MessageBoxIcon, MessageBoxDefaultButton, DialogResult> objShow = ShowBox;
                return (DialogResult)objMainForm.Invoke(objShow, a_strText, a_strCaption, a_eButtons, a_eIcon, a_eDefaultButton);
            }
            return ShowBox(a_strText, a_strCaption, a_eButtons, a_eIcon, a_eDefaultButton);
        }

        /// <summary>
        /// Builds the box on the current thread and waits for an answer.
        /// </summary>
        private static DialogResult ShowBox(string a_strText, string a_strCaption, MessageBoxButtons a_eButtons,
            MessageBoxIcon a_eIcon, MessageBoxDefaultButton a_eDefaultButton)
        {
            using (Form frmBox = new Form())
            {
                frmBox.Text = a_strCaption;
                frmBox.FormBorderStyle = FormBorderStyle.FixedDialog;
                frmBox.MinimizeBox = false;
                frmBox.MaximizeBox = false;
                frmBox.ShowInTaskbar = false;
                frmBox.StartPosition = FormStartPosition.CenterScreen;

                // Text starts at the left margin, or at 56 when an icon is shown (12 margin + 32
                // icon + 12 gap).
                int iLeft = 12;
                Icon objIcon = GetIcon(a_eIcon);
                if (objIcon != null)
                {
                    PictureBox picIcon = new PictureBox();
                    picIcon.Image = objIcon.ToBitmap();
                    picIcon.SetBounds(12, 12, 32, 32);
                    frmBox.Controls.Add(picIcon);
                    iLeft = 56;
                }

                Label lblText = new Label();
                lblText.Name = "lblText";
                lblText.Text = a_strText;
                // Measures the text wrapped at 400 pixels wide, with no height limit.
                Size szText = TextRenderer.MeasureText(a_strText, lblText.Font, new Size(400, 0), TextFormatFlags.WordBreak);
                lblText.SetBounds(iLeft, 12, szText.Width, szText.Height);
                frmBox.Controls.Add(lblText);

                DialogResult[] arrAnswers = GetAnswers(a_eButtons);
                // Each button is 75 wide with a 6-pixel gap, so 81 per button minus the last gap;
                // three buttons give 237.
                int iButtonsWidth = arrAnswers.Length * 81 - 6;
                // Width is the wider of the text's right edge and the button row plus left margin,
                // plus a right margin; no icon, 200-wide text and two buttons (156) give max(212,
                // 168) + 12 = 224.
                int iWidth = Math.Max(iLeft + szText.Width, iButtonsWidth + 12) + 12;
                // Buttons sit 24 below the taller of text and icon (12 top margin plus 12 gap).
                int iTop = Math.Max(szText.Height, objIcon != null ? 32 : 0) + 24;
                for (int i = 0; i < arrAnswers.Length; i++)
                {
                    Button btnAnswer = new Button();
                    btnAnswer.Name = "btn" + arrAnswers[i];
                    btnAnswer.Text = arrAnswers[i].ToString();
                    btnAnswer.DialogResult = arrAnswers[i];
                    // Right-aligns the row: with width 224 and two buttons the lefts are 224 - 12
                    // - 156 = 56 and 137.
                    btnAnswer.SetBounds(iWidth - 12 - iButtonsWidth + i * 81, iTop, 75, 23);
                    frmBox.Controls.Add(btnAnswer);
                    // Escape presses the Cancel button, or the only button when there is just one.
                    if (arrAnswers[i] == DialogResult.Cancel || arrAnswers.Length == 1)
                    {
                        frmBox.CancelButton = btnAnswer;
                    }
                }
                // 35 is the 23-pixel button height plus a 12-pixel bottom margin.
                frmBox.ClientSize = new Size(iWidth, iTop + 35);

                // MessageBoxDefaultButton values step by 0x100, so division yields index 0, 1 or
                // 2; it is clamped to the last button, so Button3 with YesNo picks No.
                int iDefault = Math.Min((int)a_eDefaultButton / 0x100, arrAnswers.Length - 1);
                // Looks the button up by the name given in the loop above.
                Button btnDefault = (Button)frmBox.Controls["btn" + arrAnswers[iDefault]];
                frmBox.AcceptButton = btnDefault;
                frmBox.ActiveControl = btnDefault;

                // Blocks until a button is pressed or the form closes; the using block then
                // disposes the form.
                return frmBox.ShowDialog();
            }
        }

        private static DialogResult[] GetAnswers(MessageBoxButtons a_eButtons)
        {
            switch (a_eButtons)
            {
                case MessageBoxButtons.OKCancel:
                    return new DialogResult[] { DialogResult.OK, DialogResult.Cancel };
                case MessageBoxButtons.AbortRetryIgnore:
                    return new DialogResult[] { DialogResult.Abort, DialogResult.Retry, DialogResult.Ignore };
                case MessageBoxButtons.YesNoCancel:
                    return new DialogResult[] { DialogResult.Yes, DialogResult.No, DialogResult.Cancel };
                case MessageBoxButtons.YesNo:
                    return new DialogResult[] { DialogResult.Yes, DialogResult.No };
                case MessageBoxButtons.RetryCancel:
                    return new DialogResult[] { DialogResult.Retry, DialogResult.Cancel };
                // OK and any other value give a single OK button.
                default:
                    return new DialogResult[] { DialogResult.OK };
            }
        }

        private static Icon GetIcon(MessageBoxIcon a_eIcon)
        {
            switch (a_eIcon)
            {
                case MessageBoxIcon.Error:
                    return SystemIcons.Error;
                case MessageBoxIcon.Question:
                    return SystemIcons.Question;
                case MessageBoxIcon.Warning:
                    return SystemIcons.Warning;
                case MessageBoxIcon.Information:
                    return SystemIcons.Information;
                // None and any other value give no picture, so the text stays at the left margin.
                default:
                    return null;
            }
        }
    }
}
