namespace LorvoNo.Forms
{
    partial class StatusForm
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        #region Windows Form Designer generated code

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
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
            StatusCtl = new System.Windows.Forms.TextBox();
            CancelCtl = new System.Windows.Forms.Button();
            SuspendLayout();
            // 
            // StatusCtl
            // 
            StatusCtl.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            StatusCtl.Location = new System.Drawing.Point(13, 13);
            StatusCtl.Multiline = true;
            StatusCtl.Name = "StatusCtl";
            StatusCtl.ReadOnly = true;
            StatusCtl.Size = new System.Drawing.Size(291, 126);
            StatusCtl.TabIndex = 0;
            // 
            // CancelCtl
            // 
            CancelCtl.Anchor = System.Windows.Forms.AnchorStyles.Bottom;
            CancelCtl.Location = new System.Drawing.Point(121, 160);
            CancelCtl.Name = "CancelCtl";
            CancelCtl.Size = new System.Drawing.Size(75, 23);
            CancelCtl.TabIndex = 1;
            CancelCtl.Text = "Cancel";
            CancelCtl.UseVisualStyleBackColor = true;
            // 
            // StatusForm
            // 
            AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            ClientSize = new System.Drawing.Size(316, 195);
            ControlBox = false;
            Controls.Add(CancelCtl);
            Controls.Add(StatusCtl);
            Name = "StatusForm";
            ShowIcon = false;
            ShowInTaskbar = false;
            SizeGripStyle = System.Windows.Forms.SizeGripStyle.Show;
            StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            Text = "StatusForm";
            ResumeLayout(false);
            PerformLayout();
        }

        #endregion

        private System.Windows.Forms.TextBox StatusCtl;
        private System.Windows.Forms.Button CancelCtl;
    }
}
