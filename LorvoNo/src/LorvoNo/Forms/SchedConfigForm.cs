/*
 * Runs a dialog that shows whether online scheduling is enabled, based on whether a scheduler key
 * exists. When the form is shown, it asks the server for the key with the flag false. The
 * Configure button requests a key with the flag true when none is held; otherwise it opens the
 * configuration website. Disable clears the key on the server after confirmation. SchedApiKey is
 * the only shared state, and SetState redraws the label and buttons from it after each change.
 */
using System;
using System.Windows.Forms;

using PelraLix;
using static DallaLia.Util;

namespace LorvoNo.Forms
{
    internal partial class SchedConfigForm : FormBase
    {
        /// <summary>
        /// An empty string means scheduling is disabled, and every handler tests for exactly "".
        /// </summary>
        String SchedApiKey = "";

        internal SchedConfigForm(FormContext ctx)
           : base(ctx)
        {
            InitializeComponent();

            // The label stays hidden until SetState has a real state to show.
            StateLabel.Visible = false;
            StateCtl.Text = "Loading...";
        }
        protected override void OnShown(EventArgs e)
        {
            // Lets the form paint before the blocking RPC runs on the UI thread.
            Application.DoEvents();

            // The wait cursor is set now and the default cursor is restored when the block exits,
            // even on an exception.
            using (new ScopeExit(() => Cursor = Cursors.WaitCursor, () => Cursor = Cursors.Default))
            {
                // The flag is false here and true in ConfigCtl_Click, where the user is enabling
                // scheduling.
                var res = LorvoNo.SendReceiveRPC(Ctx.Server, FhMessage.MakeRequest("SCHED.GET.KEY").PushArg(Ctx.DbPath).PushArg(false));
                if (res.Type == "OK")
                    SchedApiKey = res.GetArg<String>(0);
                else
                {
                    MessageBox.Show(this, res.ErrMessage, "ERROR", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    // After Close, SetState still runs below on the closing form.
                    Close();
                }

                SetState();
            }
        }

        void ConfigCtl_Click(object sender, EventArgs e)
        {
            using (new ScopeExit(() => Cursor = Cursors.WaitCursor, () => Cursor = Cursors.Default))
            {
                // With no key, the button acts as Enable: it requests a key, redraws, and returns
                // without opening the website.
                if (SchedApiKey == "")
                {
                    var res = LorvoNo.SendReceiveRPC(Ctx.Server, FhMessage.MakeRequest("SCHED.GET.KEY").PushArg(Ctx.DbPath).PushArg(true));
                    if (res.Type == "OK")
                    {
                        SchedApiKey = res.GetArg<String>(0);
                        SetState();
                    }
                    else
                        MessageBox.Show(this, res.ErrMessage, "ERROR", MessageBoxButtons.OK, MessageBoxIcon.Error);

                    return;
                }
                // The call returns "OK" on success; any other string is shown as the error.
                var s = LorvoNo.LaunchSchedulerConfigWebSite(Ctx.Server, SchedApiKey);
                if (s != "OK")
                    MessageBox.Show(this, s, "ERROR", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        void DisableCtl_Click(object sender, EventArgs e)
        {
            // Any answer other than OK leaves the state unchanged.
            if (MessageBox.Show(this, "Are you sure you want to disable online scheduling?", "CONFIRM", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK)
                return;

            // Repaints the area under the closed message box before the blocking call.
            Update(); Application.DoEvents();
            using (new ScopeExit(() => Cursor = Cursors.WaitCursor, () => Cursor = Cursors.Default))
            {
                // The local key is cleared only after the server succeeds; on failure the error
                // has already been shown and the display stays ENABLED.
                if (ClearSchedulerConfig())
                {
                    SchedApiKey = "";
                    SetState();
                }
            }
        }

        void SetState()
        {
            StateLabel.Visible = true;
            if (SchedApiKey != "")
            {
                StateCtl.Text = "ENABLED";
                StateCtl.ForeColor = System.Drawing.Color.DarkGreen;
                DisableCtl.Visible = true;
                ConfigCtl.Text = "Configure...";
            }
            else
            {
                StateCtl.Text = "DISABLED";
                StateCtl.ForeColor = System.Drawing.Color.Red;
                DisableCtl.Visible = false;
                ConfigCtl.Text = "Enable";
            }
        }

        /// <summary>
        /// Shows the server's error and returns false when the reply type is not "OK".
        /// </summary>
        bool ClearSchedulerConfig()
        {
            var res = LorvoNo.SendReceiveRPC(Ctx.Server, FhMessage.MakeRequest("SCHED.CLEAR.KEY").PushArg(Ctx.DbPath));
            if (res.Type != "OK")
            {
                MessageBox.Show(this, res.ErrMessage, "ERROR", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }

            return true;
        }
    }
}
