// The forms and presenters name the nested LorvoNo.FormContext without its class.
global using FormContext = global::LorvoNo.LorvoNo.FormContext;

using System;
using System.Windows.Forms;

using PelraLix;

namespace LorvoNo.Forms
{
    /// <summary>
    /// Base of the plug-in's dialogs: holds the call context and the reply handed back by ShowUI2.
    /// </summary>
    internal class FormBase : Form, IFormBase
    {
        internal FormContext Ctx;
        internal FhMessage Result;

        internal FormBase(FormContext ctx)
        {
            Ctx = ctx;
        }

        /// <summary>
        /// Disables the whole dialog (the controls keep their own Enabled state) and shows the wait
        /// cursor while disabled.
        /// </summary>
        public virtual void EnableUI(bool enabled)
        {
            Enabled = enabled;
            Cursor = enabled ? Cursors.Default : Cursors.WaitCursor;
        }

        public void ShowErrorDlg(String text)
        {
            MessageBox.Show(this, text, "ERROR", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        public void ShowInfoDlg(String text)
        {
            MessageBox.Show(this, text, "INFORMATION", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        public bool ShowConfirmDlg(String title, String text)
        {
            return MessageBox.Show(this, text, title, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;
        }
    }
}
