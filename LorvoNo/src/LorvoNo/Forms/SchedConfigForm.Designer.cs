namespace LorvoNo.Forms
{
    partial class SchedConfigForm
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
            this.tableLayoutPanel1 = new System.Windows.Forms.TableLayoutPanel();
            this.tableLayoutPanel2 = new System.Windows.Forms.TableLayoutPanel();
            this.ConfigCtl = new System.Windows.Forms.Button();
            this.DisableCtl = new System.Windows.Forms.Button();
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
            this.StateLabel.Text = "Online scheduling is";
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
            this.tableLayoutPanel1.TabIndex = 2;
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
            this.tableLayoutPanel2.Controls.Add(this.ConfigCtl, 1, 0);
            this.tableLayoutPanel2.Controls.Add(this.DisableCtl, 2, 0);
            this.tableLayoutPanel2.Location = new System.Drawing.Point(12, 47);
            this.tableLayoutPanel2.Name = "tableLayoutPanel2";
            this.tableLayoutPanel2.RowCount = 1;
            this.tableLayoutPanel2.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tableLayoutPanel2.Size = new System.Drawing.Size(300, 34);
            this.tableLayoutPanel2.TabIndex = 3;
            // 
            // ConfigCtl
            // 
            this.ConfigCtl.Location = new System.Drawing.Point(65, 3);
            this.ConfigCtl.Margin = new System.Windows.Forms.Padding(3, 3, 10, 3);
            this.ConfigCtl.Name = "ConfigCtl";
            this.ConfigCtl.Size = new System.Drawing.Size(75, 23);
            this.ConfigCtl.TabIndex = 0;
            this.ConfigCtl.Text = "Configure...";
            this.ConfigCtl.UseVisualStyleBackColor = true;
            this.ConfigCtl.Click += new System.EventHandler(this.ConfigCtl_Click);
            // 
            // DisableCtl
            // 
            this.DisableCtl.Location = new System.Drawing.Point(160, 3);
            this.DisableCtl.Margin = new System.Windows.Forms.Padding(10, 3, 3, 3);
            this.DisableCtl.Name = "DisableCtl";
            this.DisableCtl.Size = new System.Drawing.Size(75, 23);
            this.DisableCtl.TabIndex = 1;
            this.DisableCtl.Text = "Disable";
            this.DisableCtl.UseVisualStyleBackColor = true;
            this.DisableCtl.Click += new System.EventHandler(this.DisableCtl_Click);
            // 
            // SchedConfigForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(324, 88);
            this.Controls.Add(this.tableLayoutPanel1);
            this.Controls.Add(this.tableLayoutPanel2);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog; 
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "SchedConfigForm";
            this.ShowInTaskbar = false;
            this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Hide;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Online Scheduling Configuration";
            this.tableLayoutPanel1.ResumeLayout(false);
            this.tableLayoutPanel1.PerformLayout();
            this.tableLayoutPanel2.ResumeLayout(false);
            this.ResumeLayout(false);

        }

        #endregion

        private System.Windows.Forms.Label StateLabel;
        private System.Windows.Forms.Label StateCtl;
        private System.Windows.Forms.TableLayoutPanel tableLayoutPanel1;
        private System.Windows.Forms.TableLayoutPanel tableLayoutPanel2;
        private System.Windows.Forms.Button ConfigCtl;
        private System.Windows.Forms.Button DisableCtl;
    }
}
