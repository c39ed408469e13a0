/*
 * Edits one database's interface settings on the server. OnShown loads the config, keeps it as the
 * original, and binds the form's controls to a clone that is the working copy. OK copies the
 * controls into the working copy and saves it together with the original. Enable/Disable creates
 * or clears the API key on the server at once and writes the result into both copies. The enabled
 * state drives SetState, which greys out every settings control.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

using LibCLR;
using PelraLix;
using static DallaLia.Util;

using static LorvoNo.LorvoNo;

namespace LorvoNo.Forms
{
    internal partial class DralerexPlusConfigForm : FormBase
    {
        /// <summary>
        /// OrigConfig is the config as loaded from the server and is handed to SaveFhConfig next to
        /// the edited copy; CntConfig is the copy the controls load from and save into.
        /// </summary>
        FhConfigRec OrigConfig;
        FhConfigRec CntConfig;
        GuiBinder Binder;

        internal DralerexPlusConfigForm(FormContext ctx) : base(ctx)
        {
            InitializeComponent();

            this.Text = GetProductName(ctx.Server) + " Plus Interface Configuration";
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);

            using (new ScopeExit(()=>EnableUI(false), ()=>EnableUI(true)))
            {
                try
                {
                    OrigConfig = LoadFhConfig(Ctx.Server, Ctx.DbPath);
                    CntConfig = OrigConfig.Clone();

                    // A stored interval of zero or less becomes 60. That value falls inside the
                    // control's range of 2 to 3600 seconds, so binding it does not fail.
                    if (CntConfig.HL7PollIntervalSecs <= 0)
                        CntConfig.HL7PollIntervalSecs = 60;

                    Binder = new GuiBinder(this, CntConfig);
                    // A stored key of "*NEW" is shown as "<error>"; every other value, null
                    // included, is shown as it is.
                    Binder.SetLoadTransform(DralerexPlusApiKey, val=>val!=null && val.ToString()=="*NEW" ? "<error>" : val);
                    Binder.LoadCtls();
                }
                catch(Exception e2)
                {
                    MessageBox.Show(this, e2.Message, "ERROR", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }

            // This runs after the ScopeExit block, so it also runs when loading failed; OrigConfig
            // is then null and the panel and Enable/Disable show as disabled.
            SetState(OrigConfig != null && !String.IsNullOrEmpty(OrigConfig.DralerexPlusApiKey));
            // The Enable/Disable button stays off when loading failed, because its handler needs
            // both config copies.
            EnableDisableCtl.Enabled = OrigConfig != null;
        }
		
        private void SetState(bool enabled)
        {
            foreach (Control ctl in PanelCtl.Controls)
                ctl.Enabled = enabled;

            // Cancel sits inside the panel, so it is re-enabled after the loop; this lets the
            // dialog be closed even when the interface is disabled.
            CancelCtl.Enabled = true;

            if (enabled)
            {
                EnableDisableCtl.Text = "Disable";
                StateLabelCtl.Text = "ENABLED";
                StateLabelCtl.ForeColor = System.Drawing.Color.Green;
            }
            else
            {
                EnableDisableCtl.Text = "Enable";
                StateLabelCtl.Text = "DISABLED";
                StateLabelCtl.ForeColor = System.Drawing.Color.Red;
            }
        }

        /// <summary>
        /// SaveCtls copies the control values into CntConfig before the save; if the save throws,
        /// the error is shown and the form stays open for another try.
        /// </summary>
        private void SaveCtl_Click(object _o, EventArgs _e)
        {
            Binder.SaveCtls();

            using (new ScopeExit(()=>EnableUI(false), ()=>EnableUI(true)))
            {
		        try
		        {
                    SaveFhConfig(Ctx.Server, Ctx.DbPath, CntConfig, OrigConfig);
			        EnableUI(true); // Mono does not close a disabled form
			        Close();
		        }
		        catch (Exception e)
		        {
			        MessageBox.Show(this, e.Message, "ERROR", MessageBoxButtons.OK, MessageBoxIcon.Error);
		        }
            }
        }

        void CancelCtl_Click(object sender, EventArgs e)
        {
            Close();
        }
		
        void EnableDisableCtl_Click(object sender, EventArgs e)
        {
            using (new ScopeExit(()=>EnableUI(false), ()=>EnableUI(true)))
            {
                // The key text box decides the branch: an empty key takes the enable path, and any
                // other value takes the disable path.
                if (DralerexPlusApiKey.Text.Trim() == "")
                {
                    // Only one HL7 interface may be active, so enabling is refused while a Dralano
                    // key is set.
                    if (!String.IsNullOrEmpty(CntConfig.DralanoApiKey))
                    {
                        MessageBox.Show(this, "Only one HL7 interface can be enabled.  Please disable the Dralano interface first.", "HL7 Interface Already Enabled", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        return;
                    }

                    if (MessageBox.Show(this, "Enabling this interface will cause your patient demographics and appointment data to be sent to the " + GetProductName(Ctx.Server) + " Plus system.\r\n\r\nThis feature should only be enabled under the direction of your draleRex Implementation Consultant, as it will require additional steps on the " + GetProductName(Ctx.Server) + " Plus side to enable the interface.", "WARNING", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) != DialogResult.OK)
                        return;

                    var resp = SendReceiveRPC(Ctx.Server, FhMessage.MakeRequest("EMDSPLUS.CREATE.KEY").PushArg(Ctx.DbPath), Application.DoEvents);

                    if (resp.Type == "OK")
                    {
                        // The new key goes into both copies and the text box, so the saved state,
                        // the display and the enabled state all agree without a save.
                        CntConfig.DralerexPlusApiKey = resp.GetArg<string>(0);
                        OrigConfig.DralerexPlusApiKey = CntConfig.DralerexPlusApiKey;
                        DralerexPlusApiKey.Text = CntConfig.DralerexPlusApiKey;
                        SetState(true);
                    }
                    else
                        MessageBox.Show(this, resp.ErrMessage, "ERROR", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                else
                {
                    if (MessageBox.Show(this, "Disabling this interface will invalidate your API key.  You will not be able to re-enable it again without the assistance of your draleRex Implementation Consultant.", "WARNING", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) != DialogResult.OK)
                        return;

                    // If the clear call returns anything but OK, the key stays and the error is
                    // shown.
                    var resp = SendReceiveRPC(Ctx.Server, FhMessage.MakeRequest("EMDSPLUS.CLEAR.KEY").PushArg(Ctx.DbPath), Application.DoEvents);
                    if (resp.Type == "OK")
                    {
                        // The key is cleared in both copies and in the text box, so they match the
                        // cleared key on the server.
                        CntConfig.DralerexPlusApiKey = "";
                        OrigConfig.DralerexPlusApiKey = "";
                        DralerexPlusApiKey.Text = "";
                        SetState(false);
                    }
                    else
                        MessageBox.Show(this, resp.ErrMessage, "ERROR", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }
		
        /// <summary>
        /// Opens the initial export dialog modally, on the same context as this form.
        /// </summary>
        void SyncCtl_Click(object sender, EventArgs e)
        {
            using (var dlg = new DralerexPlusSyncForm(Ctx))
                dlg.ShowDialog(this);
        }
    }
}
