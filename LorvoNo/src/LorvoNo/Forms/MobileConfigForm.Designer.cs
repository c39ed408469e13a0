namespace LorvoNo.Forms
{
    partial class MobileConfigForm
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
            this.StateLabel = new System.Windows.Forms.Label();
            this.StateCtl = new System.Windows.Forms.Label();
            this.label1 = new System.Windows.Forms.Label();
            this.MobileApiKeyCtl = new System.Windows.Forms.TextBox();
            this.label2 = new System.Windows.Forms.Label();
            this.CodeCtl = new System.Windows.Forms.TextBox();
            this.tableLayoutPanel1 = new System.Windows.Forms.TableLayoutPanel();
            this.tableLayoutPanel2 = new System.Windows.Forms.TableLayoutPanel();
            this.EnableDisableCtl = new System.Windows.Forms.Button();
            this.CloseCtl = new System.Windows.Forms.Button();
            this.tableLayoutPanel1.SuspendLayout();
            this.tableLayoutPanel2.SuspendLayout();
            this.SuspendLayout();
            // 
            // StateLabel
            // 
            this.StateLabel.Anchor = System.Windows.Forms.AnchorStyles.None;
            this.StateLabel.AutoSize = true;
            this.StateLabel.Location = new System.Drawing.Point(78, 6);
            this.StateLabel.Margin = new System.Windows.Forms.Padding(0);
            this.StateLabel.Name = "StateLabel";
            this.StateLabel.Size = new System.Drawing.Size(101, 13);
            this.StateLabel.TabIndex = 0;
            this.StateLabel.Text = "Mobile interface is";
            // 
            // StateCtl
            // 
            this.StateCtl.Anchor = System.Windows.Forms.AnchorStyles.None;
            this.StateCtl.AutoSize = true;
            this.StateCtl.Location = new System.Drawing.Point(179, 6);
            this.StateCtl.Margin = new System.Windows.Forms.Padding(0);
            this.StateCtl.Name = "StateCtl";
            this.StateCtl.Size = new System.Drawing.Size(42, 13);
            this.StateCtl.TabIndex = 1;
            this.StateCtl.Text = "<state>";
            // 
            // tableLayoutPanel1
            // 
            this.tableLayoutPanel1.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.tableLayoutPanel1.ColumnCount = 4;
            this.tableLayoutPanel1.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 50F));
            this.tableLayoutPanel1.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
            this.tableLayoutPanel1.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
            this.tableLayoutPanel1.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 50F));
            this.tableLayoutPanel1.Controls.Add(this.StateCtl, 2, 0);
            this.tableLayoutPanel1.Controls.Add(this.StateLabel, 1, 0);
            this.tableLayoutPanel1.Location = new System.Drawing.Point(12, 12);
            this.tableLayoutPanel1.Name = "tableLayoutPanel1";
            this.tableLayoutPanel1.RowCount = 1;
            this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tableLayoutPanel1.Size = new System.Drawing.Size(300, 25);
            this.tableLayoutPanel1.TabIndex = 0;
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(12, 49);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(67, 13);
            this.label1.TabIndex = 1;
            this.label1.Text = "Practice Key";
            // 
            // MobileApiKeyCtl
            // 
            this.MobileApiKeyCtl.Location = new System.Drawing.Point(85, 46);
            this.MobileApiKeyCtl.Name = "MobileApiKeyCtl";
            this.MobileApiKeyCtl.ReadOnly = true;
            this.MobileApiKeyCtl.Size = new System.Drawing.Size(227, 20);
            this.MobileApiKeyCtl.TabIndex = 2;
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(12, 75);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(67, 13);
            this.label2.TabIndex = 3;
            this.label2.Text = "Today's Code";
            // 
            // CodeCtl
            // 
            this.CodeCtl.Location = new System.Drawing.Point(85, 72);
            this.CodeCtl.Name = "CodeCtl";
            this.CodeCtl.ReadOnly = true;
            this.CodeCtl.Size = new System.Drawing.Size(227, 20);
            this.CodeCtl.TabIndex = 4;
            // 
            // tableLayoutPanel2
            // 
            this.tableLayoutPanel2.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.tableLayoutPanel2.ColumnCount = 4;
            this.tableLayoutPanel2.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 50F));
            this.tableLayoutPanel2.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
            this.tableLayoutPanel2.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
            this.tableLayoutPanel2.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 50F));
            this.tableLayoutPanel2.Controls.Add(this.EnableDisableCtl, 1, 0);
            this.tableLayoutPanel2.Controls.Add(this.CloseCtl, 2, 0);
            this.tableLayoutPanel2.Location = new System.Drawing.Point(12, 104);
            this.tableLayoutPanel2.Name = "tableLayoutPanel2";
            this.tableLayoutPanel2.RowCount = 1;
            this.tableLayoutPanel2.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tableLayoutPanel2.Size = new System.Drawing.Size(300, 34);
            this.tableLayoutPanel2.TabIndex = 5;
            // 
            // EnableDisableCtl
            // 
            this.EnableDisableCtl.Location = new System.Drawing.Point(65, 3);
            this.EnableDisableCtl.Margin = new System.Windows.Forms.Padding(3, 3, 10, 3);
            this.EnableDisableCtl.Name = "EnableDisableCtl";
            this.EnableDisableCtl.Size = new System.Drawing.Size(75, 23);
            this.EnableDisableCtl.TabIndex = 0;
            this.EnableDisableCtl.Text = "Enable";
            this.EnableDisableCtl.UseVisualStyleBackColor = true;
            this.EnableDisableCtl.Click += new System.EventHandler(this.EnableDisableCtl_Click);
            // 
            // CloseCtl
            // 
            this.CloseCtl.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.CloseCtl.Location = new System.Drawing.Point(160, 3);
            this.CloseCtl.Margin = new System.Windows.Forms.Padding(10, 3, 3, 3);
            this.CloseCtl.Name = "CloseCtl";
            this.CloseCtl.Size = new System.Drawing.Size(75, 23);
            this.CloseCtl.TabIndex = 1;
            this.CloseCtl.Text = "Close";
            this.CloseCtl.UseVisualStyleBackColor = true;
            this.CloseCtl.Click += new System.EventHandler(this.CloseCtl_Click);
            // 
            // MobileConfigForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.CloseCtl;
            this.ClientSize = new System.Drawing.Size(324, 145);
            this.Controls.Add(this.tableLayoutPanel1);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.MobileApiKeyCtl);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.CodeCtl);
            this.Controls.Add(this.tableLayoutPanel2);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "MobileConfigForm";
            this.ShowInTaskbar = false;
            this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Hide;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Mobile Interface Configuration";
            this.tableLayoutPanel1.ResumeLayout(false);
            this.tableLayoutPanel1.PerformLayout();
            this.tableLayoutPanel2.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.Label StateLabel;
        private System.Windows.Forms.Label StateCtl;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.TextBox MobileApiKeyCtl;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.TextBox CodeCtl;
        private System.Windows.Forms.TableLayoutPanel tableLayoutPanel1;
        private System.Windows.Forms.TableLayoutPanel tableLayoutPanel2;
        private System.Windows.Forms.Button EnableDisableCtl;
        private System.Windows.Forms.Button CloseCtl;
    }
}
