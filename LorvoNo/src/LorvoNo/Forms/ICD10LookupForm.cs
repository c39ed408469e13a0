/*
 * Shows the ICD-10 selector web page in an embedded Chromium browser and returns the chosen code
 * as the dialog result. ICD10LookupPresenter supplies the page address and builds the result. The
 * browser is created in OnLoad and navigates only once it reports being initialized, and its
 * events are passed to the UI thread. LoadingLabel shows load progress and, after a load error,
 * the error code.
 */
using System;
using System.Windows.Forms;

namespace LorvoNo.Forms
{
internal class ICD10LookupForm : FormBase, ICD10LookupPresenter.IICD10LookupForm, IFormBase
{
	private ICD10LookupPresenter		Presenter;
	private CefSharp.WinForms.ChromiumWebBrowser	BrowserCtl;
	private bool					LoadError;

	public ICD10LookupForm (FormContext ctx):
		base (ctx)
	{
		// Cef setup runs before OnLoad creates any ChromiumWebBrowser.
		LorvoNo.InitializeCef (ctx.Server);

		InitializeComponent ();

		this.Presenter = new ICD10LookupPresenter (this, ctx);
	}
	protected override void OnLoad (EventArgs e)
	{
		base.OnLoad (e);

		this.OkCtl		.Click	+= (s, a) => OnOK ();
		this.CancelCtl	.Click	+= (s, a) => OnCancel ();

		try
		{
			// The browser starts on a blank page; the real address needs a token request and is
			// loaded once the browser is initialized.
			BrowserCtl = new CefSharp.WinForms.ChromiumWebBrowser ("about:blank");
			BrowserCtl.Dock = DockStyle.Fill;
			ContentPanel.Controls.Add (BrowserCtl);

			// Browser events may arrive off the UI thread, hence Invoke. Once LoadError is set,
			// later loading changes no longer hide the error text.
			BrowserCtl.LoadingStateChanged += (s2, a2) =>
					BrowserCtl.Invoke ((Action) (() =>
					{
						if (!LoadError)
							LoadingLabel.Visible = a2.IsLoading;
					}));

			BrowserCtl.IsBrowserInitializedChanged += (s, a) =>
					{
						if (!a.IsBrowserInitialized)
							return;

						try
						{
							var frame = BrowserCtl.GetMainFrame ();
							var request = frame.CreateRequest (true);
							request.Method	= "GET";
							// GetDisplayUrl makes a blocking token request to the selector service
							// and throws if that request fails.
							request.Url		= Presenter.GetDisplayUrl ();
							frame.LoadRequest (request);
						}
						catch (Exception ex)
						{
							// OnLoad's catch does not reach this event: the error is shown and the form closed on the UI thread.
							this.BeginInvoke ((Action) (() =>
							{
								MessageBox.Show (ex.Message, "ERROR", MessageBoxButtons.OK, MessageBoxIcon.Hand);
								Close ();
							}));
						}
					};

			BrowserCtl.LoadError += (s, a) =>
					this.Invoke ((Action) (() => OnBrowserError (a)));

			LoadingLabel.Visible = false;
		}
		catch (Exception ex)
		{
			MessageBox.Show (ex.Message, "ERROR", MessageBoxButtons.OK, MessageBoxIcon.Hand);
			Close ();
		}
	}

	private void OnBrowserError (CefSharp.LoadErrorEventArgs a)
	{
		this.LoadingLabel.Text = "Error: " + a.ErrorCode.ToString ();
		LoadError = true;
		this.LoadingLabel.Visible = true;
	}

	void OnOK ()
	{
		// A null result means the presenter has already asked the user to pick a code, so the form
		// stays open. Presenter failures come back as an error message and still close the form
		// with OK.
		PelraLix.FhMessage result = Presenter.MakeResult ();
		
		if (result != null)
		{
			this.Result = result;
			this.DialogResult = DialogResult.OK;
			Close ();
		}
	}

	void OnCancel ()
	{
		this.DialogResult = DialogResult.Cancel;
		Close ();
	}

	// -------------------------------------------------------------------------
	#region Windows Form Designer generated code

	/// <summary>
	/// Clean up any resources being used.
	/// </summary>
	protected override void Dispose( bool disposing )
	{
		if( disposing )
		{
			if (components != null) 
			{
				components.Dispose();
			}
		}
		base.Dispose( disposing );
	}

	/// <summary>
	/// Required method for Designer support - do not modify
	/// the contents of this method with the code editor.
	/// </summary>
	private void InitializeComponent() {
		this.MainPanel = new System.Windows.Forms.Panel();
		this.ContentPanel = new System.Windows.Forms.Panel();
		this.CancelCtl = new System.Windows.Forms.Button();
		this.LoadingLabel = new System.Windows.Forms.Label();
		this.OkCtl = new System.Windows.Forms.Button();
		this.MainPanel.SuspendLayout();
		this.SuspendLayout();
		// 
		// MainPanel
		// 
		this.MainPanel.Controls.Add(this.ContentPanel);
		this.MainPanel.Controls.Add(this.OkCtl);
		this.MainPanel.Controls.Add(this.CancelCtl);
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
		// CancelCtl
		// 
		this.CancelCtl.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
		this.CancelCtl.Location = new System.Drawing.Point(945, 596);
		this.CancelCtl.Name = "CancelCtl";
		this.CancelCtl.Size = new System.Drawing.Size(75, 23);
		this.CancelCtl.TabIndex = 1;
		this.CancelCtl.Text = "Cancel";
		this.CancelCtl.UseVisualStyleBackColor = true;
		// 
		// LoadingLabel
		// 
		this.LoadingLabel.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)
					| System.Windows.Forms.AnchorStyles.Right)));
		this.LoadingLabel.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
		this.LoadingLabel.Location = new System.Drawing.Point(3, 600);
		this.LoadingLabel.Name = "LoadingLabel";
		this.LoadingLabel.Size = new System.Drawing.Size(852, 16);
		this.LoadingLabel.TabIndex = 0;
		this.LoadingLabel.Text = "Loading...";
		// 
		// OkCtl
		// 
		this.OkCtl.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
		this.OkCtl.Location = new System.Drawing.Point(864, 596);
		this.OkCtl.Name = "OkCtl";
		this.OkCtl.Size = new System.Drawing.Size(75, 23);
		this.OkCtl.TabIndex = 1;
		this.OkCtl.Text = "OK";
		this.OkCtl.UseVisualStyleBackColor = true;
		// 
		// ICD10LookupForm
		// 
		this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
		this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
		this.ClientSize = new System.Drawing.Size(1023, 623);
		this.Controls.Add(this.MainPanel);
		this.MinimizeBox = false;
		this.Name = "ICD10LookupForm";
		this.Text = "ICD-10 Code Lookup";
		this.MainPanel.ResumeLayout(false);
		this.ResumeLayout(false);

	}

	private System.Windows.Forms.Panel MainPanel;
	private System.Windows.Forms.Label LoadingLabel;
	private System.ComponentModel.IContainer components;
	private System.Windows.Forms.Button CancelCtl;
	private System.Windows.Forms.Panel ContentPanel;
	private System.Windows.Forms.Button OkCtl;
	#endregion
}
}
