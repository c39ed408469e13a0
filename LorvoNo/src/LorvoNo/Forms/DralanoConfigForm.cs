/*
 * Runs a modal dialog that loads a stored interface configuration, lets the user edit it through a
 * GuiBinder, and saves it back to the server. OnShown loads the record, clones it into a working
 * copy and binds the controls to that copy. The OK button copies the controls back into the copy
 * and saves it. The Enable/Disable button creates or clears the practice key on the server through
 * RPC calls, bypassing the save path. SetState switches every control in the main panel on or off
 * to match whether a key exists.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

using static DallaLia.Util;

namespace LorvoNo.Forms
{
    using PelraLix;
    using LibCLR;

    /// <summary>
    /// The FH Config Dialog.
    /// </summary>
    internal class DralanoConfigForm : FormBase
    {
        /// <summary>
        /// Record as loaded from the server, passed to SaveFhConfig next to the edited copy. It
        /// stays null if loading threw, which also leaves the Enable/Disable button disabled.
        /// </summary>
        private FhConfigRec OrigConfig;

        /// <summary>
        /// Working copy edited through the binder. Only this record receives the users' changes
        /// until SaveFhConfig is called.
        /// </summary>
        private FhConfigRec CntConfig;

        /// <summary>
        /// Created only after a successful load. LoadCtls fills the controls from CntConfig, and
        /// SaveCtls writes them back into it.
        /// </summary>
        private GuiBinder Binder;

        private IContainer components;

        private Label label1;

        private TextBox DralanoApiKey;

        private Button OkCtl;

        private Button CancelCtl;

        private Label label2;

        private CheckBox HL7SendPatients;

        private CheckBox HL7SendAppointments;

        private CheckBox HL7ReceiveCharges;

        private Button SyncCtl;

        private Label label3;

        private NumericUpDown HL7PollIntervalSecs;

        private Label label4;

        private TableLayoutPanel tableLayoutPanel1;

        private Label StateLabelCtl;

        private Button EnableDisableCtl;

        /// <summary>
        /// Holds the editable controls plus the OK, Initial Load and Cancel buttons, so SetState
        /// switches all of them together.
        /// </summary>
        private Panel PanelCtl;

        private CheckBox HL7AppendResourceToCalendarID;

        /// <summary>
        /// Initializes a new instance of the <see cref="DralanoConfigForm"/> class.
        /// </summary>
        /// <param name="ctx">
        /// The context.
        /// </param>
        internal DralanoConfigForm(FormContext ctx)
            : base(ctx)
        {
            this.InitializeComponent();

            this.Text = "Dralano Interface Configuration";
        }

        /// <summary>
        /// The OnShown event handler
        /// </summary>
        /// <param name="e">
        /// The eventargs params.
        /// </param>
        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);

            using (new ScopeExit(
                       () => this.EnableUI(false),
                       () => this.EnableUI(true)))
            {
                try
                {
                    // Get the current configuration
                    this.OrigConfig = LorvoNo.LoadFhConfig(Ctx.Server, Ctx.DbPath);
                    // Edits go to a clone so OrigConfig still holds the pre-edit values that
                    // SaveFhConfig receives.
                    this.CntConfig = this.OrigConfig.Clone();

                    // A stored interval of 0 or less becomes 60 seconds, which lies inside the
                    // spinner's 2 to 3600 range. For example, a stored value of 0 loads as 60, and
                    // a stored 30 stays 30.
                    if (this.CntConfig.HL7PollIntervalSecs <= 0)
                    {
                        this.CntConfig.HL7PollIntervalSecs = 60;
                    }

                    // Launch the binder
                    this.Binder = new GuiBinder(this, this.CntConfig);

                    // Activate the GUI Controls
                    this.Binder.SetLoadTransform(
                        this.DralanoApiKey,
                        val => (val ?? "").ToString() == "*NEW" ? "<error>" : val);
                    // Runs after SetLoadTransform so that a stored key of "*NEW" shows as
                    // "<error>" instead of the raw marker.
                    this.Binder.LoadCtls();
                }
                catch (Exception ex)
                {
                    // Load failures are only reported. The dialog stays open, and the code after
                    // this block then shows it disabled.
                    MessageBox.Show(this, ex.Message, "ERROR", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }

            // This runs after the loading block, even when loading failed. In that case OrigConfig
            // may be null and the dialog opens disabled, Enable/Disable too. The link counts as
            // enabled only when a practice key is stored.
            this.SetState(this.OrigConfig != null && !String.IsNullOrEmpty(OrigConfig.DralanoApiKey));
            this.EnableDisableCtl.Enabled = this.OrigConfig != null;
        }
        /// <summary>
        /// Enable and disable UI to mirror connection state
        /// </summary>
        /// <param name="enabled"></param>
        private void SetState(bool enabled)
        {
            // Every child of the panel follows the connection state, including OK and Initial
            // Load, so nothing can be saved or synced while no key exists.
            foreach (Control ctrl in PanelCtl.Controls)
            {
                ctrl.Enabled = enabled;
            }

            // Cancel sits inside the panel and would otherwise be disabled too. Re-enabling it
            // keeps the dialog closable in the disabled state.
            CancelCtl.Enabled = true;

            if (enabled)
            {
                EnableDisableCtl.Text = "Disable";
                StateLabelCtl.Text = "ENABLED";
                StateLabelCtl.ForeColor = Color.Green;
            }
            else
            {
                EnableDisableCtl.Text = "Enable";
                StateLabelCtl.Text = "DISABLED";
                StateLabelCtl.ForeColor = Color.Red;
            }
        }

        /// <summary>
        /// The Save Ctl Click Event Handler.
        /// </summary>
        /// <param name="_o">
        /// The o.
        /// </param>
        /// <param name="_e">
        /// The event arguments.
        /// </param>
        private void SaveCtl_Click(object _o, EventArgs _e)
        {
            // Save the updated GUI into the configuration work record
            this.Binder.SaveCtls();

            // Update the client and draleRex server
            using (new ScopeExit(
                       () => this.EnableUI(false),
                       () => this.EnableUI(true)))
            {
                try
                {
                    // Sends the edited record with the original one. If this throws, the message
                    // box shows, the dialog stays open, and the edits remain in CntConfig for
                    // another try.
                    LorvoNo.SaveFhConfig(Ctx.Server, Ctx.DbPath, this.CntConfig, this.OrigConfig);
                    this.EnableUI(true); // Mono does not close a disabled form
                    this.Close();
                }
                catch (Exception e)
                {
                    MessageBox.Show(this, e.Message, "ERROR", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                }
            }
        }

        /// <summary>
        /// The Cancel Ctl Click Event Handler.
        /// </summary>
        /// <param name="sender">
        /// The sender.
        /// </param>
        /// <param name="e">
        /// The event arguments.
        /// </param>
        private void CancelCtl_Click(object sender, EventArgs e)
        {
            // The designer also sets DialogResult.Cancel and CancelButton, so Escape and this
            // button both close without saving.
            this.Close();
        }

        /// <summary>
        /// The EnableDisable Ctl Click Event Handler.
        /// </summary>
        /// <param name="sender">
        /// The sender.
        /// </param>
        /// <param name="e">
        /// The event arguments.
        /// </param>
        private void EnableDisableCtl_Click(object sender, EventArgs e)
        {
            using (new ScopeExit(
                       () => this.EnableUI(false),
                       () => this.EnableUI(true)))
            {
                // The key box is read-only, so its text changes only through loading or this
                // handler. An empty or all-whitespace key selects the enable path, and any other
                // text selects the disable path.
                if (DralanoApiKey.Text.Trim() == "")
                {
                    // A stored key for the Plus interface blocks enabling, so at most one of the
                    // two HL7 interfaces is active.
                    if (!String.IsNullOrEmpty(CntConfig.DralerexPlusApiKey))
                    {
                        MessageBox.Show(this, "Only one HL7 interface can be enabled.  Please disable the " + LorvoNo.GetProductName(Ctx.Server) + " Plus interface first.", "HL7 Interface Already Enabled", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        return;
                    }

                    if (MessageBox.Show(this, "Enabling this interface will cause your patient demographics and appointment data to be sent to Dralano.\r\n\r\n" +
                                    "This feature should only be enabled under the direction of your draleRex Implementation Consultant, as it will require additional steps on the Dralano side to enable the interface.", 
                        "WARNING", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) != DialogResult.OK)
                    {
                        return;
                    }

                    // The server creates the key for the database at Ctx.DbPath.
                    // Application.DoEvents is passed as the third argument of the call.
                    var response = LorvoNo.SendReceiveRPC(
                        Ctx.Server,
                        FhMessage.MakeRequest("DRALANO.CREATE.KEY")
                            .PushArg(this.Ctx.DbPath),
                        Application.DoEvents);

                    if (response.Type == "OK")
                    {
                        // The new key is written into both records and the text box. The key
                        // already exists on the server, and OrigConfig and CntConfig then agree on
                        // it for a later SaveFhConfig.
                        this.CntConfig.DralanoApiKey = response.GetArg<string>(0);
                        OrigConfig.DralanoApiKey = this.CntConfig.DralanoApiKey;
                        this.DralanoApiKey.Text = this.CntConfig.DralanoApiKey;

                        SetState(true);
                    }
                    else
                    {
                        // On a non-OK reply nothing local changes and the dialog stays disabled.
                        MessageBox.Show(this, response.ErrMessage, "ERROR", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                    }
                }
                else
                {
                    if (MessageBox.Show(this, "Disabling this interface will invalidate your API key.  You will not be able to re-enable it again without the assistance of your draleRex Implementation Consultant.",
                        "WARNING", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) != DialogResult.OK)
                    {
                        return;
                    }

                    // Clearing happens on the server immediately, before OK is pressed. Cancelling
                    // the dialog afterwards does not restore the key.
                    var response = LorvoNo.SendReceiveRPC(
                        Ctx.Server,
                        FhMessage.MakeRequest("DRALANO.CLEAR.KEY")
                            .PushArg(this.Ctx.DbPath),
                        Application.DoEvents);

                    if (response.Type == "OK")
                    {
                        // Both records and the box are emptied together, so the next click takes
                        // the enable path again.
                        this.CntConfig.DralanoApiKey = "";
                        OrigConfig.DralanoApiKey = "";
                        this.DralanoApiKey.Text = "";

                        SetState(false);
                    }
                    else
                    {
                        MessageBox.Show(this, response.ErrMessage, "ERROR", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                    }
                }


            }
        }
        /// <summary>
        /// Opens the sync dialog modally over this one. The using block disposes it once it closes.
        /// </summary>
        private void SyncCtl_Click(object sender, EventArgs e)
        {
            using (var form = new DralanoSyncForm(Ctx))
                form.ShowDialog(this);
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">
        /// true if managed resources should be disposed; otherwise, false.
        /// </param>
        protected override void Dispose(bool disposing)
        {
            // components is never assigned in the code shown, so the null check is what lets this
            // run without throwing.
            if (disposing && (this.components != null))
            {
                this.components.Dispose();
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the dialog controls.
        /// </summary>
        private void InitializeComponent()
        {
            this.label1 = new Label();
            this.DralanoApiKey = new TextBox();
            this.OkCtl = new Button();
            this.CancelCtl = new Button();
            this.label2 = new Label();
            this.label3 = new Label();
            this.HL7SendPatients = new CheckBox();
            this.HL7SendAppointments = new CheckBox();
            this.HL7ReceiveCharges = new CheckBox();
            this.SyncCtl = new Button();
            this.HL7PollIntervalSecs = new NumericUpDown();
            this.label4 = new Label();
            this.tableLayoutPanel1 = new TableLayoutPanel();
            this.StateLabelCtl = new Label();
            this.EnableDisableCtl = new Button();
            this.PanelCtl = new Panel();
            this.HL7AppendResourceToCalendarID = new CheckBox();
            ((ISupportInitialize)this.HL7PollIntervalSecs).BeginInit();
            this.tableLayoutPanel1.SuspendLayout();
            this.PanelCtl.SuspendLayout();
            this.SuspendLayout();

            // label1
            this.label1.AutoSize = true;
            this.label1.Location = new Point(21, 5);
            this.label1.Name = "label1";
            this.label1.Size = new Size(67, 13);
            this.label1.TabIndex = 0;
            this.label1.Text = "Practice Key";
            this.label1.TextAlign = ContentAlignment.MiddleRight;

            // DralanoApiKey
            this.DralanoApiKey.Location = new Point(94, 2);
            this.DralanoApiKey.Name = "DralanoApiKey";
            this.DralanoApiKey.ReadOnly = true;
            this.DralanoApiKey.Size = new Size(239, 20);
            this.DralanoApiKey.TabIndex = 3;
            this.DralanoApiKey.Text = "00000000-0000-0000-0000-000000000000";

            // OkCtl
            this.OkCtl.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            this.OkCtl.Location = new Point(179, 158);
            this.OkCtl.Name = "OkCtl";
            this.OkCtl.Size = new Size(75, 23);
            this.OkCtl.TabIndex = 7;
            this.OkCtl.Text = "&OK";
            this.OkCtl.UseVisualStyleBackColor = true;
            this.OkCtl.Click += new EventHandler(this.SaveCtl_Click);

            // CancelCtl
            this.CancelCtl.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            this.CancelCtl.DialogResult = DialogResult.Cancel;
            this.CancelCtl.Location = new Point(260, 158);
            this.CancelCtl.Name = "CancelCtl";
            this.CancelCtl.Size = new Size(75, 23);
            this.CancelCtl.TabIndex = 8;
            this.CancelCtl.Text = "Cancel";
            this.CancelCtl.UseVisualStyleBackColor = true;
            this.CancelCtl.Click += new EventHandler(this.CancelCtl_Click);

            // label2
            this.label2.AutoSize = true;
            this.label2.Location = new Point(3, 31);
            this.label2.Name = "label2";
            this.label2.Size = new Size(85, 13);
            this.label2.TabIndex = 9;
            this.label2.Text = "Transmit Interval";

            // label3
            this.label3.AutoSize = true;
            this.label3.Location = new Point(159, 31);
            this.label3.Name = "label3";
            this.label3.Size = new Size(95, 13);
            this.label3.TabIndex = 11;
            this.label3.Text = "(2 - 3600 seconds)";

            // HL7SendPatients
            this.HL7SendPatients.AutoSize = true;
            this.HL7SendPatients.Location = new Point(6, 54);
            this.HL7SendPatients.Name = "HL7SendPatients";
            this.HL7SendPatients.Size = new Size(173, 17);
            this.HL7SendPatients.TabIndex = 12;
            this.HL7SendPatients.Text = "Transmit Patient Demographics";
            this.HL7SendPatients.UseVisualStyleBackColor = true;

            // HL7SendAppointments
            this.HL7SendAppointments.AutoSize = true;
            this.HL7SendAppointments.Location = new Point(6, 77);
            this.HL7SendAppointments.Name = "HL7SendAppointments";
            this.HL7SendAppointments.Size = new Size(133, 17);
            this.HL7SendAppointments.TabIndex = 13;
            this.HL7SendAppointments.Text = "Transmit Appointments";
            this.HL7SendAppointments.UseVisualStyleBackColor = true;

            // HL7ReceiveCharges
            this.HL7ReceiveCharges.AutoSize = true;
            this.HL7ReceiveCharges.Location = new Point(6, 124);
            this.HL7ReceiveCharges.Name = "HL7ReceiveCharges";
            this.HL7ReceiveCharges.Size = new Size(108, 17);
            this.HL7ReceiveCharges.TabIndex = 14;
            this.HL7ReceiveCharges.Text = "Receive Charges";
            this.HL7ReceiveCharges.UseVisualStyleBackColor = true;

            // SyncCtl
            this.SyncCtl.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            this.SyncCtl.AutoSize = true;
            this.SyncCtl.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            this.SyncCtl.Location = new Point(3, 158);
            this.SyncCtl.Name = "SyncCtl";
            this.SyncCtl.Size = new Size(77, 23);
            this.SyncCtl.TabIndex = 15;
            this.SyncCtl.Text = "Initial Load...";
            this.SyncCtl.UseVisualStyleBackColor = true;
            this.SyncCtl.Click += new EventHandler(this.SyncCtl_Click);

            // HL7PollIntervalSecs
            this.HL7PollIntervalSecs.Location = new Point(94, 28);
            this.HL7PollIntervalSecs.Maximum = new decimal(3600);
            this.HL7PollIntervalSecs.Minimum = new decimal(2);
            this.HL7PollIntervalSecs.Name = "HL7PollIntervalSecs";
            this.HL7PollIntervalSecs.Size = new Size(59, 20);
            this.HL7PollIntervalSecs.TabIndex = 16;
            this.HL7PollIntervalSecs.Value = new decimal(2);

            // label4
            this.label4.Anchor = AnchorStyles.None;
            this.label4.AutoSize = true;
            this.label4.Location = new Point(68, 9);
            this.label4.Name = "label4";
            this.label4.Size = new Size(59, 13);
            this.label4.TabIndex = 17;
            this.label4.Text = "Interface is";

            // tableLayoutPanel1
            this.tableLayoutPanel1.ColumnCount = 5;
            this.tableLayoutPanel1.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
            this.tableLayoutPanel1.ColumnStyles.Add(new ColumnStyle());
            this.tableLayoutPanel1.ColumnStyles.Add(new ColumnStyle());
            this.tableLayoutPanel1.ColumnStyles.Add(new ColumnStyle());
            this.tableLayoutPanel1.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
            this.tableLayoutPanel1.Controls.Add(this.StateLabelCtl, 2, 0);
            this.tableLayoutPanel1.Controls.Add(this.label4, 1, 0);
            this.tableLayoutPanel1.Controls.Add(this.EnableDisableCtl, 3, 0);
            this.tableLayoutPanel1.Location = new Point(8, 12);
            this.tableLayoutPanel1.Name = "tableLayoutPanel1";
            this.tableLayoutPanel1.RowCount = 1;
            this.tableLayoutPanel1.RowStyles.Add(new RowStyle());
            this.tableLayoutPanel1.Size = new Size(338, 31);
            this.tableLayoutPanel1.TabIndex = 18;

            // StateLabelCtl
            this.StateLabelCtl.Anchor = AnchorStyles.None;
            this.StateLabelCtl.AutoSize = true;
            this.StateLabelCtl.Location = new Point(133, 9);
            this.StateLabelCtl.Name = "StateLabelCtl";
            this.StateLabelCtl.Size = new Size(56, 13);
            this.StateLabelCtl.TabIndex = 18;
            this.StateLabelCtl.Text = "(loading...)";

            // EnableDisableCtl
            this.EnableDisableCtl.Anchor = AnchorStyles.None;
            this.EnableDisableCtl.Location = new Point(195, 4);
            this.EnableDisableCtl.Name = "EnableDisableCtl";
            this.EnableDisableCtl.Size = new Size(75, 23);
            this.EnableDisableCtl.TabIndex = 19;
            this.EnableDisableCtl.Text = "Enable";
            this.EnableDisableCtl.UseVisualStyleBackColor = true;
            this.EnableDisableCtl.Click += new EventHandler(this.EnableDisableCtl_Click);

            // PanelCtl
            this.PanelCtl.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left;
            this.PanelCtl.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            this.PanelCtl.Controls.Add(this.DralanoApiKey);
            this.PanelCtl.Controls.Add(this.label1);
            this.PanelCtl.Controls.Add(this.HL7PollIntervalSecs);
            this.PanelCtl.Controls.Add(this.OkCtl);
            this.PanelCtl.Controls.Add(this.SyncCtl);
            this.PanelCtl.Controls.Add(this.CancelCtl);
            this.PanelCtl.Controls.Add(this.HL7ReceiveCharges);
            this.PanelCtl.Controls.Add(this.label2);
            this.PanelCtl.Controls.Add(this.HL7AppendResourceToCalendarID);
            this.PanelCtl.Controls.Add(this.HL7SendAppointments);
            this.PanelCtl.Controls.Add(this.label3);
            this.PanelCtl.Controls.Add(this.HL7SendPatients);
            this.PanelCtl.Location = new Point(8, 49);
            this.PanelCtl.Name = "PanelCtl";
            this.PanelCtl.Size = new Size(338, 187);
            this.PanelCtl.TabIndex = 19;

            // HL7AppendResourceToCalendarID
            this.HL7AppendResourceToCalendarID.AutoSize = true;
            this.HL7AppendResourceToCalendarID.Location = new Point(24, 101);
            this.HL7AppendResourceToCalendarID.Name = "HL7AppendResourceToCalendarID";
            this.HL7AppendResourceToCalendarID.Size = new Size(232, 17);
            this.HL7AppendResourceToCalendarID.TabIndex = 13;
            this.HL7AppendResourceToCalendarID.Text = "Append Resource ID to Dralano Calendar ID";
            this.HL7AppendResourceToCalendarID.UseVisualStyleBackColor = true;

            // DralanoConfigForm
            this.AcceptButton = this.OkCtl;
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.CancelButton = this.CancelCtl;
            this.ClientSize = new Size(353, 242);
            this.ControlBox = false;
            this.Controls.Add(this.PanelCtl);
            this.Controls.Add(this.tableLayoutPanel1);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "DralanoConfigForm";
            this.ShowInTaskbar = false;
            this.SizeGripStyle = SizeGripStyle.Hide;
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = "Dralano Interface Configuration";
            ((ISupportInitialize)this.HL7PollIntervalSecs).EndInit();
            this.tableLayoutPanel1.ResumeLayout(false);
            this.tableLayoutPanel1.PerformLayout();
            this.PanelCtl.ResumeLayout(false);
            this.PanelCtl.PerformLayout();
            this.ResumeLayout(false);
        }
    }
}
