using System.Windows.Forms;

namespace LorvoNo.Forms
{
    partial class DralerexPlusConfigForm
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.label1 = new Label();
            this.DralerexPlusApiKey = new TextBox();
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
            ((System.ComponentModel.ISupportInitialize)(this.HL7PollIntervalSecs)).BeginInit();
            this.tableLayoutPanel1.SuspendLayout();
            this.PanelCtl.SuspendLayout();
            this.SuspendLayout();

            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(21, 5);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(67, 13);
            this.label1.TabIndex = 0;
            this.label1.Text = "Practice Key";
            this.label1.TextAlign = System.Drawing.ContentAlignment.MiddleRight;

            this.DralerexPlusApiKey.Location = new System.Drawing.Point(94, 2);
            this.DralerexPlusApiKey.Name = "DralerexPlusApiKey";
            this.DralerexPlusApiKey.ReadOnly = true;
            this.DralerexPlusApiKey.Size = new System.Drawing.Size(239, 20);
            this.DralerexPlusApiKey.TabIndex = 3;
            this.DralerexPlusApiKey.Text = "00000000-0000-0000-0000-000000000000";

            this.OkCtl.Location = new System.Drawing.Point(179, 142);
            this.OkCtl.Name = "OkCtl";
            this.OkCtl.Size = new System.Drawing.Size(75, 23);
            this.OkCtl.TabIndex = 7;
            this.OkCtl.Text = "&OK";
            this.OkCtl.UseVisualStyleBackColor = true;
            this.OkCtl.Click += new System.EventHandler(this.SaveCtl_Click);

            this.CancelCtl.DialogResult = DialogResult.Cancel;
            this.CancelCtl.Location = new System.Drawing.Point(260, 142);
            this.CancelCtl.Name = "CancelCtl";
            this.CancelCtl.Size = new System.Drawing.Size(75, 23);
            this.CancelCtl.TabIndex = 8;
            this.CancelCtl.Text = "Cancel";
            this.CancelCtl.UseVisualStyleBackColor = true;
            this.CancelCtl.Click += new System.EventHandler(this.CancelCtl_Click);

            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(3, 31);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(85, 13);
            this.label2.TabIndex = 9;
            this.label2.Text = "Transmit Interval";

            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(159, 31);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(95, 13);
            this.label3.TabIndex = 11;
            this.label3.Text = "(2 - 3600 seconds)";

            this.HL7SendPatients.AutoSize = true;
            this.HL7SendPatients.Location = new System.Drawing.Point(94, 54);
            this.HL7SendPatients.Name = "HL7SendPatients";
            this.HL7SendPatients.Size = new System.Drawing.Size(173, 17);
            this.HL7SendPatients.TabIndex = 12;
            this.HL7SendPatients.Text = "Transmit Patient Demographics";
            this.HL7SendPatients.UseVisualStyleBackColor = true;

            this.HL7SendAppointments.AutoSize = true;
            this.HL7SendAppointments.Location = new System.Drawing.Point(94, 78);
            this.HL7SendAppointments.Name = "HL7SendAppointments";
            this.HL7SendAppointments.Size = new System.Drawing.Size(133, 17);
            this.HL7SendAppointments.TabIndex = 13;
            this.HL7SendAppointments.Text = "Transmit Appointments";
            this.HL7SendAppointments.UseVisualStyleBackColor = true;

            this.HL7ReceiveCharges.AutoSize = true;
            this.HL7ReceiveCharges.Location = new System.Drawing.Point(94, 102);
            this.HL7ReceiveCharges.Name = "HL7ReceiveCharges";
            this.HL7ReceiveCharges.Size = new System.Drawing.Size(108, 17);
            this.HL7ReceiveCharges.TabIndex = 14;
            this.HL7ReceiveCharges.Text = "Receive Charges";
            this.HL7ReceiveCharges.UseVisualStyleBackColor = true;

            this.SyncCtl.AutoSize = true;
            this.SyncCtl.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            this.SyncCtl.Location = new System.Drawing.Point(3, 142);
            this.SyncCtl.Name = "SyncCtl";
            this.SyncCtl.Size = new System.Drawing.Size(83, 23);
            this.SyncCtl.TabIndex = 15;
            this.SyncCtl.Text = "Initial Export...";
            this.SyncCtl.UseVisualStyleBackColor = true;
            this.SyncCtl.Click += new System.EventHandler(this.SyncCtl_Click);

            this.HL7PollIntervalSecs.Location = new System.Drawing.Point(94, 28);
            this.HL7PollIntervalSecs.Maximum = new decimal(new int[] { 3600, 0, 0, 0 });
            this.HL7PollIntervalSecs.Minimum = new decimal(new int[] { 2, 0, 0, 0 });
            this.HL7PollIntervalSecs.Name = "HL7PollIntervalSecs";
            this.HL7PollIntervalSecs.Size = new System.Drawing.Size(59, 20);
            this.HL7PollIntervalSecs.TabIndex = 16;
            this.HL7PollIntervalSecs.Value = new decimal(new int[] { 2, 0, 0, 0 });

            this.label4.Anchor = AnchorStyles.None;
            this.label4.AutoSize = true;
            this.label4.Location = new System.Drawing.Point(68, 9);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(59, 13);
            this.label4.TabIndex = 17;
            this.label4.Text = "Interface is";

            this.tableLayoutPanel1.ColumnCount = 5;
            this.tableLayoutPanel1.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
            this.tableLayoutPanel1.ColumnStyles.Add(new ColumnStyle());
            this.tableLayoutPanel1.ColumnStyles.Add(new ColumnStyle());
            this.tableLayoutPanel1.ColumnStyles.Add(new ColumnStyle());
            this.tableLayoutPanel1.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
            this.tableLayoutPanel1.Controls.Add(this.StateLabelCtl, 2, 0);
            this.tableLayoutPanel1.Controls.Add(this.label4, 1, 0);
            this.tableLayoutPanel1.Controls.Add(this.EnableDisableCtl, 3, 0);
            this.tableLayoutPanel1.Location = new System.Drawing.Point(8, 12);
            this.tableLayoutPanel1.Name = "tableLayoutPanel1";
            this.tableLayoutPanel1.RowCount = 1;
            this.tableLayoutPanel1.RowStyles.Add(new RowStyle());
            this.tableLayoutPanel1.Size = new System.Drawing.Size(338, 31);
            this.tableLayoutPanel1.TabIndex = 18;

            this.StateLabelCtl.Anchor = AnchorStyles.None;
            this.StateLabelCtl.AutoSize = true;
            this.StateLabelCtl.Location = new System.Drawing.Point(133, 9);
            this.StateLabelCtl.Name = "StateLabelCtl";
            this.StateLabelCtl.Size = new System.Drawing.Size(56, 13);
            this.StateLabelCtl.TabIndex = 18;
            this.StateLabelCtl.Text = "(loading...)";

            this.EnableDisableCtl.Anchor = AnchorStyles.None;
            this.EnableDisableCtl.Location = new System.Drawing.Point(195, 4);
            this.EnableDisableCtl.Name = "EnableDisableCtl";
            this.EnableDisableCtl.Size = new System.Drawing.Size(75, 23);
            this.EnableDisableCtl.TabIndex = 19;
            this.EnableDisableCtl.Text = "Enable";
            this.EnableDisableCtl.UseVisualStyleBackColor = true;
            this.EnableDisableCtl.Click += new System.EventHandler(this.EnableDisableCtl_Click);

            this.PanelCtl.AutoSize = true;
            this.PanelCtl.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            this.PanelCtl.Controls.Add(this.DralerexPlusApiKey);
            this.PanelCtl.Controls.Add(this.label1);
            this.PanelCtl.Controls.Add(this.HL7PollIntervalSecs);
            this.PanelCtl.Controls.Add(this.OkCtl);
            this.PanelCtl.Controls.Add(this.SyncCtl);
            this.PanelCtl.Controls.Add(this.CancelCtl);
            this.PanelCtl.Controls.Add(this.HL7ReceiveCharges);
            this.PanelCtl.Controls.Add(this.label2);
            this.PanelCtl.Controls.Add(this.HL7SendAppointments);
            this.PanelCtl.Controls.Add(this.label3);
            this.PanelCtl.Controls.Add(this.HL7SendPatients);
            this.PanelCtl.Location = new System.Drawing.Point(8, 49);
            this.PanelCtl.Name = "PanelCtl";
            this.PanelCtl.Size = new System.Drawing.Size(338, 168);
            this.PanelCtl.TabIndex = 19;

            this.AcceptButton = this.OkCtl;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.CancelButton = this.CancelCtl;
            this.ClientSize = new System.Drawing.Size(349, 223);
            this.ControlBox = false;
            this.Controls.Add(this.PanelCtl);
            this.Controls.Add(this.tableLayoutPanel1);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "DralerexPlusConfigForm";
            this.ShowInTaskbar = false;
            this.SizeGripStyle = SizeGripStyle.Hide;
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = "Lytec Plus Interface Configuration";
            ((System.ComponentModel.ISupportInitialize)(this.HL7PollIntervalSecs)).EndInit();
            this.tableLayoutPanel1.ResumeLayout(false);
            this.tableLayoutPanel1.PerformLayout();
            this.PanelCtl.ResumeLayout(false);
            this.PanelCtl.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private Label label1;
        private TextBox DralerexPlusApiKey;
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
        private Panel PanelCtl;
    }
}
