using System.Windows.Forms;

namespace LorvoNo.Forms
{
    partial class DralanoSyncForm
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
            this.SendPatCtl = new CheckBox();
            this.SendApptsCtl = new CheckBox();
            this.ExcludeDeadCtl = new CheckBox();
            this.ExcludeInactiveCtl = new CheckBox();
            this.ExcludeLastSeenCtl = new CheckBox();
            this.LastSeenDateCtl = new DateTimePicker();
            this.GenerateCtl = new Button();
            this.CancelCtl = new Button();
            this.SuspendLayout();

            this.SendPatCtl.AutoSize = true;
            this.SendPatCtl.Location = new System.Drawing.Point(12, 12);
            this.SendPatCtl.Name = "ExportPatCtl";
            this.SendPatCtl.Size = new System.Drawing.Size(92, 17);
            this.SendPatCtl.TabIndex = 2;
            this.SendPatCtl.Text = "Send Patients";
            this.SendPatCtl.UseVisualStyleBackColor = true;

            this.SendApptsCtl.AutoSize = true;
            this.SendApptsCtl.Location = new System.Drawing.Point(12, 106);
            this.SendApptsCtl.Name = "ExportApptsCtl";
            this.SendApptsCtl.Size = new System.Drawing.Size(118, 17);
            this.SendApptsCtl.TabIndex = 3;
            this.SendApptsCtl.Text = "Send Appointments";
            this.SendApptsCtl.UseVisualStyleBackColor = true;

            this.ExcludeDeadCtl.AutoSize = true;
            this.ExcludeDeadCtl.Location = new System.Drawing.Point(34, 35);
            this.ExcludeDeadCtl.Name = "ExcludeDeadCtl";
            this.ExcludeDeadCtl.Size = new System.Drawing.Size(157, 17);
            this.ExcludeDeadCtl.TabIndex = 4;
            this.ExcludeDeadCtl.Text = "Exclude Deceased Patients";
            this.ExcludeDeadCtl.UseVisualStyleBackColor = true;

            this.ExcludeInactiveCtl.AutoSize = true;
            this.ExcludeInactiveCtl.Location = new System.Drawing.Point(34, 58);
            this.ExcludeInactiveCtl.Name = "ExcludeInactiveCtl";
            this.ExcludeInactiveCtl.Size = new System.Drawing.Size(146, 17);
            this.ExcludeInactiveCtl.TabIndex = 5;
            this.ExcludeInactiveCtl.Text = "Exclude Inactive Patients";
            this.ExcludeInactiveCtl.UseVisualStyleBackColor = true;

            this.ExcludeLastSeenCtl.AutoSize = true;
            this.ExcludeLastSeenCtl.Location = new System.Drawing.Point(34, 83);
            this.ExcludeLastSeenCtl.Name = "ExcludeLastSeenCtl";
            this.ExcludeLastSeenCtl.Size = new System.Drawing.Size(190, 17);
            this.ExcludeLastSeenCtl.TabIndex = 6;
            this.ExcludeLastSeenCtl.Text = "Exclude Patients Last Seen Before";
            this.ExcludeLastSeenCtl.UseVisualStyleBackColor = true;

            this.LastSeenDateCtl.Format = DateTimePickerFormat.Short;
            this.LastSeenDateCtl.Location = new System.Drawing.Point(229, 80);
            this.LastSeenDateCtl.Name = "LastSeenDateCtl";
            this.LastSeenDateCtl.Size = new System.Drawing.Size(105, 20);
            this.LastSeenDateCtl.TabIndex = 7;

            this.GenerateCtl.AutoSize = true;
            this.GenerateCtl.Location = new System.Drawing.Point(77, 144);
            this.GenerateCtl.Name = "GenerateCtl";
            this.GenerateCtl.Size = new System.Drawing.Size(85, 23);
            this.GenerateCtl.TabIndex = 8;
            this.GenerateCtl.Text = "Send Data";
            this.GenerateCtl.UseVisualStyleBackColor = true;

            this.CancelCtl.DialogResult = DialogResult.Cancel;
            this.CancelCtl.Location = new System.Drawing.Point(178, 144);
            this.CancelCtl.Name = "CancelCtl";
            this.CancelCtl.Size = new System.Drawing.Size(75, 23);
            this.CancelCtl.TabIndex = 9;
            this.CancelCtl.Text = "Close";
            this.CancelCtl.UseVisualStyleBackColor = true;

            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.CancelButton = this.CancelCtl;
            this.ClientSize = new System.Drawing.Size(346, 182);
            this.ControlBox = false;
            this.Controls.Add(this.CancelCtl);
            this.Controls.Add(this.GenerateCtl);
            this.Controls.Add(this.LastSeenDateCtl);
            this.Controls.Add(this.ExcludeLastSeenCtl);
            this.Controls.Add(this.ExcludeInactiveCtl);
            this.Controls.Add(this.ExcludeDeadCtl);
            this.Controls.Add(this.SendApptsCtl);
            this.Controls.Add(this.SendPatCtl);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.Name = "DralanoSyncForm";
            this.ShowInTaskbar = false;
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = "Initial Load";
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private CheckBox SendPatCtl;
        private CheckBox SendApptsCtl;
        private CheckBox ExcludeDeadCtl;
        private CheckBox ExcludeInactiveCtl;
        private CheckBox ExcludeLastSeenCtl;
        private DateTimePicker LastSeenDateCtl;
        private Button GenerateCtl;
        private Button CancelCtl;
    }
}
