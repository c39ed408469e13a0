/*
 * Shows one eligibility verification result in a dialog, filled in OnLoad from the presenter's
 * RequestData. When the data carries a Url, the content area gets two tabs. One holds an embedded
 * Chromium browser that POSTs the prepared headers and body to that Url once initialized; the
 * other holds a rich-text list of the detail fields. Without a Url only the rich-text list is
 * shown. Browser events are marshalled back to the UI thread with Invoke, and the text fonts are
 * created in OnLoad and released in Dispose.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using Newtonsoft.Json;
using CefSharp;
using CefSharp.WinForms;

namespace LorvoNo.Forms
{
    partial class EligibilityVerificationResultsForm : FormBase, EligibilityVerificationResultsPresenter.IEligibilityVerificationResultsForm
    {
        private EligibilityVerificationResultsPresenter Presenter;

        private ChromiumWebBrowser BrowserCtl;
        private RichTextBox RichTextCtl;
        /// <summary>
        /// Set by OnBrowserError. Once true, loading-state changes stop hiding the label, so the
        /// error code stays visible.
        /// </summary>
        private bool LoadError;

        /// <summary>
        /// The three fonts are created together in OnLoad, disposed in Dispose, and null until
        /// OnLoad reaches them.
        /// </summary>
        private Font LabelFont;
        private Font UnderlineLabelFont;
        private Font ValueFont;
        private const float FontSize = 8.0f;

        private System.ComponentModel.IContainer components = null;

        public EligibilityVerificationResultsForm(FormContext ctx)
            : base(ctx)
        {
            // Called before InitializeComponent and before OnLoad creates any ChromiumWebBrowser.
            LorvoNo.InitializeCef(ctx.Server);

            InitializeComponent();
            Presenter = new EligibilityVerificationResultsPresenter(this, ctx);
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">True if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            // LabelFont stands for all three fonts, which OnLoad creates one after another. If
            // OnLoad failed before creating them, nothing is disposed here.
            if (disposing && LabelFont != null)
            {
                LabelFont.Dispose();
                LabelFont = null;
                UnderlineLabelFont.Dispose();
                UnderlineLabelFont = null;
                ValueFont.Dispose();
                ValueFont = null;
            }
            if (disposing && (components != null))
            {
                components.Dispose();
                components = null;
            }
            base.Dispose(disposing);
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);

            CloseCtl.Click += (s, a) => { this.Close(); };

            try
            {
                // Any failure, such as a missing or non-numeric transaction id, is shown in a
                // message box and the dialog closes itself.
                var reqData = Presenter.GetRequestData();

                TabControl tabControl = null;

                if (reqData.Url != null)
                {
                    tabControl = new TabControl();
                    tabControl.Dock = DockStyle.Fill;
                    ContentPanel.Controls.Add(tabControl);
                    tabControl.TabPages.Add("Detailed");
                    tabControl.TabPages.Add("Basic");

                    BrowserCtl = new ChromiumWebBrowser("about:blank");
                    BrowserCtl.Dock = DockStyle.Fill;
                    tabControl.TabPages[0].Controls.Add(BrowserCtl);

                    // After each frame load, a script hides the page element with id okBtn.
                    BrowserCtl.FrameLoadEnd += (s, a) =>
                    {
                        BrowserCtl.ExecuteScriptAsync(@"document.getElementById('okBtn').style.display='none';");
                    };

                    // Mirrors the browser's loading state on the Loading label, unless an error
                    // has already taken over the label.
                    BrowserCtl.LoadingStateChanged += (s2, a2) =>
                    {
                        BrowserCtl.Invoke((Action)(() =>
                        {
                            if (!LoadError)
                                LoadingLabel.Visible = a2.IsLoading;
                        }));
                    };

                    // The POST is issued only once the browser reports it is initialized, because
                    // its main frame is needed to create and load the request. A notification with
                    // false is ignored.
                    BrowserCtl.IsBrowserInitializedChanged += (s, a) =>
                    {
                        if (a.IsBrowserInitialized == false)
                            return;

                        var frame = BrowserCtl.GetMainFrame();
                        var req = frame.CreateRequest(initializePostData: true);

                        req.Method = "POST";
                        req.Url = reqData.Url;

                        // The headers are copied to a local collection, filled from RequestData,
                        // and assigned back to the request as a whole.
                        var headers = req.Headers;
                        if (reqData.Headers != null)
                            foreach (var hKey in reqData.Headers.AllKeys)
                                headers.Set(hKey, reqData.Headers[hKey]);

                        req.Headers = headers;
                        req.PostData.AddData(reqData.Body);
                        frame.LoadRequest(req);
                    };

                    BrowserCtl.LoadError += (s, a) => this.Invoke((Action)(() => OnBrowserError(a)));
                }

                RichTextCtl = new RichTextBox();
                RichTextCtl.Dock = DockStyle.Fill;
                if (tabControl != null)
                    tabControl.TabPages[1].Controls.Add(RichTextCtl);
                else
                    ContentPanel.Controls.Add(RichTextCtl);


                LabelFont = new Font(FontFamily.GenericSansSerif, FontSize, FontStyle.Bold);
                UnderlineLabelFont = new Font(FontFamily.GenericSansSerif, FontSize, FontStyle.Bold | FontStyle.Underline);

                ValueFont = new Font(FontFamily.GenericMonospace, FontSize);
                RichTextCtl.Font = ValueFont;

                // A single tab stop at 150 pixels lines up values that follow a label and a tab.
                RichTextCtl.SelectionTabs = new int[] { 150 };

                // Keys come in the presenter's insertion order. Request, Response and Verification
                // Details print as blocks under an underlined label; every other key prints as
                // label, tab and value on one line.
                foreach (string key in reqData.Details.AllKeys)
                {
                    bool separateLine = key == "Request" || key == "Response" || key == "Verification Details";
                    AddText(key, reqData.Details[key], separateLine);
                }

                // Hidden here. When a browser exists, its LoadingStateChanged handler shows the
                // label again while the page loads.
                LoadingLabel.Visible = false;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "ERROR", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                Close();
            }
        }

        /// <summary>
        /// Reached through Invoke from the browser's LoadError handler. Shows the numeric error
        /// code and latches LoadError.
        /// </summary>
        private void OnBrowserError(CefSharp.LoadErrorEventArgs a)
        {
            LoadingLabel.Text = ("Error: " + a.ErrorCode.ToString());
            LoadError = true;
            LoadingLabel.Visible = true;
        }


        /// <summary>
        /// Appends one label/value pair at the end of the text box. Moving the caret to the end
        /// first makes each SelectionFont assignment apply to the text appended next. Example:
        /// ("ID", "42", false) adds a bold "ID: ", a tab, "42" and a newline. ("Response", text,
        /// true) adds a blank line, the underlined label, two line breaks, the text and two more
        /// line breaks.
        /// </summary>
        private void AddText(string label, string value, bool separateLine)
        {
            RichTextCtl.Select(RichTextCtl.TextLength, 0);

            if (separateLine)
            {
                RichTextCtl.AppendText("\r\n");
                RichTextCtl.SelectionFont = UnderlineLabelFont;
            }
            else
            {
                RichTextCtl.SelectionFont = LabelFont;
            }


            RichTextCtl.AppendText(label + ": ");

            if (separateLine)
                RichTextCtl.AppendText("\r\n\r\n");
            else
                RichTextCtl.AppendText("\t");

            RichTextCtl.SelectionFont = ValueFont;
            RichTextCtl.AppendText(value + "\r\n");

            if (separateLine)
                RichTextCtl.AppendText("\r\n");
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.MainPanel = new System.Windows.Forms.Panel();
            this.ContentPanel = new System.Windows.Forms.Panel();
            this.CloseCtl = new System.Windows.Forms.Button();
            this.LoadingLabel = new System.Windows.Forms.Label();
            this.MainPanel.SuspendLayout();
            this.SuspendLayout();
            // 
            // MainPanel
            // 
            this.MainPanel.Controls.Add(this.ContentPanel);
            this.MainPanel.Controls.Add(this.CloseCtl);
            this.MainPanel.Controls.Add(this.LoadingLabel);
            this.MainPanel.Dock = System.Windows.Forms.DockStyle.Fill;
            this.MainPanel.Location = new System.Drawing.Point(0, 0);
            this.MainPanel.Name = "MainPanel";
            this.MainPanel.Size = new System.Drawing.Size(1023, 623);
            this.MainPanel.TabIndex = 0;
            // 
            // ContentPanel
            // 
            this.ContentPanel.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.ContentPanel.Location = new System.Drawing.Point(0, 0);
            this.ContentPanel.Name = "ContentPanel";
            this.ContentPanel.Size = new System.Drawing.Size(1023, 590);
            this.ContentPanel.TabIndex = 2;
            // 
            // CloseCtl
            // 
            this.CloseCtl.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.CloseCtl.Location = new System.Drawing.Point(945, 596);
            this.CloseCtl.Name = "CloseCtl";
            this.CloseCtl.Size = new System.Drawing.Size(75, 23);
            this.CloseCtl.TabIndex = 1;
            this.CloseCtl.Text = "&Close";
            this.CloseCtl.UseVisualStyleBackColor = true;
            // 
            // LoadingLabel
            // 
            this.LoadingLabel.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.LoadingLabel.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
            this.LoadingLabel.Location = new System.Drawing.Point(3, 600);
            this.LoadingLabel.Name = "LoadingLabel";
            this.LoadingLabel.Size = new System.Drawing.Size(936, 16);
            this.LoadingLabel.TabIndex = 0;
            this.LoadingLabel.Text = "Loading...";
            // 
            // EligibilityVerificationResultsForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(1023, 623);
            this.Controls.Add(this.MainPanel);
            this.MinimizeBox = false;
            this.Name = "EligibilityVerificationResultsForm";
            this.Text = "Eligibility Verification Results";
            this.MainPanel.ResumeLayout(false);
            this.ResumeLayout(false);

        }

        #endregion

        private System.Windows.Forms.Panel MainPanel;
        private System.Windows.Forms.Label LoadingLabel;
        private System.Windows.Forms.Button CloseCtl;
        private System.Windows.Forms.Panel ContentPanel;
    }
}
