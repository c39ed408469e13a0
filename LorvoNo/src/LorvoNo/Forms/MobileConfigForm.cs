using System;
using System.Windows.Forms;

using PelraLix;
using static DallaLia.Util;

using static LorvoNo.LorvoNo;

namespace LorvoNo.Forms
{
    internal partial class MobileConfigForm : FormBase
    {
        /// <summary>
        /// Empty string means the mobile interface is disabled.
        /// </summary>
        String MobileApiKey = "";

        internal MobileConfigForm(FormContext ctx)
           : base(ctx)
        {
            InitializeComponent();

            StateLabel.Visible = false;
            StateCtl.Text = "Loading...";
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);

            // Pumps pending paint messages so the dialog is drawn before the blocking RPC below.
            Application.DoEvents();

            using (new ScopeExit(() => EnableUI(false), () => EnableUI(true)))
            {
                try
                {
                    MobileApiKey = LoadFhConfig(Ctx.Server, Ctx.DbPath).MobileApiKey;
                }
                catch (Exception e2)
                {
                    MessageBox.Show(this, e2.Message, "ERROR", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }

                SetState();
            }
        }

        void EnableDisableCtl_Click(object sender, EventArgs e)
        {
            if (MobileApiKey != "" && MessageBox.Show(this, "Disabling the mobile interface will invalidate your API key, and mobile devices will no longer connect to this practice.", "WARNING", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) != DialogResult.OK)
                return;

            using (new ScopeExit(() => EnableUI(false), () => EnableUI(true)))
            {
                // The service waits for the cloud connection to hand out (or drop) the key;
                // Application.DoEvents keeps the window repainting meanwhile.
                var res = SendReceiveRPC(Ctx.Server, FhMessage.MakeRequest(MobileApiKey == "" ? "MOBILE.CREATE.KEY" : "MOBILE.CLEAR.KEY").PushArg(Ctx.DbPath), Application.DoEvents);
                if (res.Type == "OK")
                {
                    MobileApiKey = (MobileApiKey == "" ? res.GetArg<String>(0) : "");
                    SetState();
                }
                else
                    MessageBox.Show(this, res.ErrMessage, "ERROR", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        void CloseCtl_Click(object sender, EventArgs e)
        {
            Close();
        }

        void SetState()
        {
            StateLabel.Visible = true;
            // A stored key of "*NEW" (still being allocated) is shown as "<error>" as in the sibling dialogs.
            MobileApiKeyCtl.Text = (MobileApiKey == "*NEW" ? "<error>" : MobileApiKey);
            CodeCtl.Text = "";
            if (MobileApiKey != "")
            {
                StateCtl.Text = "ENABLED";
                StateCtl.ForeColor = System.Drawing.Color.DarkGreen;
                EnableDisableCtl.Text = "Disable";

                // The code mobile users enter is worked out by the service from the key (it changes daily).
                var res = SendReceiveRPC(Ctx.Server, FhMessage.MakeRequest("MOBILE.GET.CODE").PushArg(MobileApiKey));
                CodeCtl.Text = (res.Type == "OK" ? res.GetArg<String>(0) : res.ErrMessage);
            }
            else
            {
                StateCtl.Text = "DISABLED";
                StateCtl.ForeColor = System.Drawing.Color.Red;
                EnableDisableCtl.Text = "Enable";
            }
        }
    }
}
