/*
 * Collects export options and a target folder, then runs a server-side export as a series of RPC
 * calls on a worker thread while a StatusForm shows progress. OnGenerate checks the options and
 * folder on the UI thread. The worker then sends one "start" request and repeats "next" requests,
 * writing each returned message text to a file in the folder. It sends "cancel" if the user
 * cancels or an error occurs after the export began. The expState token from "start" ties every
 * later request to the same export, and records the server rejects are logged to a temp file
 * without ending the run.
 */
using System;
using System.Windows.Forms;

using System.IO;
using System.Threading;

namespace LorvoNo.Forms
{
internal class DralerexPlusSyncForm : FormBase
{
	internal DralerexPlusSyncForm (FormContext ctx)
		: base (ctx)
	{
		InitializeComponent ();

		this.GenerateCtl	.Click	+= (s, a) => OnGenerate ();
		this.BrowseCtl		.Click	+= (s, a) => OnBrowse ();

		ExportPatCtl.Checked = true;
		ExportApptsCtl.Checked = true;

		// The default cutoff is one year before today; it is sent only when ExcludeLastSeenCtl is
		// checked.
		LastSeenDateCtl.Value = DateTime.Now.AddYears (-1);
	}

	void OnGenerate ()
	{
		try
		{
			// Failed checks throw plain exceptions that the outer catch shows in a message box; no
			// request has been sent yet at this point.
			if (!ExportPatCtl.Checked &&
					!ExportApptsCtl.Checked)
				throw new Exception (String.Format ("At least one of '{0}' or '{1}' must be selected.",
						ExportPatCtl.Text, ExportApptsCtl.Text));

			string path = this.PathCtl.Text.Trim ();
			if (path == "")
				throw new Exception ("Invalid Export Path");

			// Only one trailing separator is removed, e.g. "C:\Out\" becomes "C:\Out", so adding
			// "\\" later gives a single separator.
			if ((path.EndsWith ("/")) || path.EndsWith ("\\"))
				path = path.Substring (0, path.Length - 1);

			if (!Directory.Exists (path))
			{
				if (MessageBox.Show (this, "The specified Export Path does not exist.  Would you like to create it?", "Path Not Found",
						MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK)
					return;

				Directory.CreateDirectory (path);
			}

			// ScopeExit shows the wait cursor while the folder is listed and restores the default
			// cursor when the block exits, including on the early return.
			using (new DallaLia.Util.ScopeExit (() => this.Cursor = Cursors.WaitCursor, () => this.Cursor = Cursors.Default))
			{
				// Existing files matter because output is appended to, not overwritten.
				if (Directory.GetFiles (path).Length > 0)
				{
					if (MessageBox.Show (this, "There are existing files in the specified Export Path.  Continue anyway?", "Confirm",
							MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK)
						return;
				}
			}

			// This is the full path with a trailing separator, and every output file must start
			// with it.
			string exportDir = Path.GetFullPath (path + "\\");
			// There is one error file per run in the temp folder; it is truncated when the first
			// rejected record of a run is written.
			string errFnam = Path.GetTempPath () + "PlusExportError.txt";
			StreamWriter errFile = null;

			using (StatusForm statDlg = new StatusForm (this.Ctx, "Exporting Records"))
			{
				Thread genThread = new Thread (() =>
					{
						string		result = "";
						PelraLix.FhMessage	req, rsp;
						string		expState = null;
						int patCt	= 0,
							apptCt	= 0;

						int errCnt = 0;

						try
						{
							// Cancel stays disabled until "start" has returned a state token that
							// a cancel request can carry.
							statDlg.WaitReady ();
							statDlg.AllowCancel (false);

							statDlg.SetStatusText ("Running query...");

							// The arguments are, in order: action, database path, export-patients
							// flag, last-seen cutoff (DateTime.MinValue when that filter is off),
							// exclude-deceased, exclude-inactive and export-appointments.
							req = PelraLix.FhMessage.MakeRequest ("HL7.EXPORT")
								.PushArg ("start")
								.PushArg (this.Ctx.DbPath)
								.PushArg (ExportPatCtl.Checked)
								.PushArg (ExcludeLastSeenCtl.Checked ? LastSeenDateCtl.Value : DateTime.MinValue)
								.PushArg (ExcludeDeadCtl.Checked)
								.PushArg (ExcludeInactiveCtl.Checked)
								.PushArg (ExportApptsCtl.Checked);

							rsp = LorvoNo.SendReceiveRPC (this.Ctx.Server, req, null);
							if (rsp.Type != "OK")
								throw new Exception (rsp.ErrMessage);

							// The response carries the state token, then the patient and
							// appointment totals, defaulting to null, 0 and 0 when absent.
							expState = rsp.GetArg<string> (0, null);

							int patTotal	= rsp.GetArg<int> (1, 0),
								apptTotal	= rsp.GetArg<int> (2, 0);

							// Builds progress text from counters the loop updates. The appointment
							// line appears once an appointment has been counted or when patients
							// are not exported. For example, with both kinds checked, 5 of 10
							// patients done and no appointments yet, only the patient line is
							// shown.
							System.Func<string> makeMainText = () =>
								{
									string text = "Running query...\r\n";
									if (ExportPatCtl.Checked)
										text += string.Format ("Exporting patients ({0} / {1})...\r\n", patCt, patTotal);
									if ((apptCt > 0) || !ExportPatCtl.Checked)
										text += string.Format ("Exporting appointments ({0} / {1})...\r\n", apptCt, apptTotal);

									return text;
								};

							statDlg.SetStatusText (makeMainText ());

							statDlg.AllowCancel (true);
							while (true)
							{
								result = makeMainText ();
								statDlg.SetStatusText (result);

								// On cancel the server is told to end the export, and the loop
								// exits whether or not that call succeeds; a failed cancel is only
								// reported in the status text.
								if (statDlg.WasCanceled)
								{
									result += "Canceled.\r\n";
									statDlg.SetStatusText (result);

									req = PelraLix.FhMessage.MakeRequest ("HL7.EXPORT")
										.PushArg ("cancel")
										.PushArg (expState);

									rsp = LorvoNo.SendReceiveRPC (Ctx.Server, req, null);
									if (rsp.Type != "OK")
									{
										result += "SERVER ERROR: " + rsp.ErrMessage + "\r\n";
										statDlg.SetStatusText (result);
										break;
									}
									else
										break;
								}

								req = PelraLix.FhMessage.MakeRequest ("HL7.EXPORT")
										.PushArg ("next")
										.PushArg (expState);

								rsp = LorvoNo.SendReceiveRPC (Ctx.Server, req, null);

								if (rsp.Type != "OK")
								{
									// DONE falls through to the break below and ends the loop
									// normally.
									if (rsp.ErrCode == "DONE")
									{ }
									else if (rsp.ErrCode == "BADREC")
									{
										// BADREC logs the server's message, counts it and moves on
										// to the next record instead of stopping.
										if (errFile == null)
											errFile = new StreamWriter (errFnam, false);

										errFile.WriteLine (rsp.ErrMessage);
										++errCnt;
										continue;
									}
									else
										throw new Exception (rsp.ErrMessage);

									break;
								}

								string msgSource = rsp.GetArg<string> (0, null)
								,	msgFileName	= rsp.GetArg<string> (1, null)
								,	msgText		= rsp.GetArg<string> (2, null);

								// Only Patient and Appointment are counted; any other source ends
								// the export through the catch below, which also sends cancel.
								if (msgSource == "Patient")
									++patCt;
								else if (msgSource == "Appointment")
									++apptCt;
								else
									throw new NotImplementedException ("DralerexPlusSyncForm:OnGenerate - unhandled message type " + msgSource);

								// The combined path must lie inside exportDir and name something
								// beyond it. With exportDir "C:\Out\", "..\a.txt" resolves to
								// "C:\a.txt" and an empty name resolves to "C:\Out\" itself; both
								// throw.
								string outFile = Path.GetFullPath (path + "\\" + msgFileName);
								if (!outFile.StartsWith (exportDir, StringComparison.OrdinalIgnoreCase) ||
										outFile.Length <= exportDir.Length)
									throw new Exception ("Invalid export file name: " + msgFileName);

								// Appending lets several messages with the same file name build up
								// in one file.
								File.AppendAllText (outFile, msgText);
							}
						}
						catch (Exception ex)
						{
							result += "ERROR: " + ex.Message + "\r\n";
							statDlg.SetStatusText (result);

							// Cancel is sent only if "start" succeeded; errors before that leave
							// no export to end.
							if (expState != null)
							{
								try
								{
									req = PelraLix.FhMessage.MakeRequest ("HL7.EXPORT")
										.PushArg ("cancel")
										.PushArg (expState);
									rsp = LorvoNo.SendReceiveRPC (Ctx.Server, req, null);
									if (rsp.Type != "OK")
										throw new Exception (rsp.ErrMessage);
								}
								catch (Exception ex2)
								{
									result += "ERROR: " + ex2.Message + "\r\n";
									statDlg.SetStatusText (result);
								}
							}
						}
						finally
						{
							// Runs after success, cancel or error, so an opened error file gets
							// its trailer line and is closed.
							if (errFile != null)
							{
								errFile.WriteLine ("\r\nMore details may be found in the service log in the '{0}' program directory on the server.",
										"draleRex CALVEZA Connectivity Service");
								errFile.Dispose ();
							}
						}

						// "Done." is added after errors too, so the final text shows both.
						result += "Done.\r\n";
						if (errCnt > 0)
							result += string.Format ("{0} {1}.\r\nError details were logged to file {2}\r\n",
									errCnt, errCnt == 1 ? "ERROR WAS ENCOUNTERED" : "ERRORS WERE ENCOUNTERED",
									errFnam);
						statDlg.SetStatusText (result);
						statDlg.SetComplete ();
					});

				genThread.Start ();
				// A Cancel result from the status dialog leaves this form open; any other result
				// closes it once the worker has finished.
				bool wasCanceled = (statDlg.ShowDialog (this) == DialogResult.Cancel);
				genThread.Join ();
				if (!wasCanceled)
					this.Close ();
			}
		}
		catch (Exception ex)
		{
			// Reports option and folder errors here, because the worker reports its own errors in
			// the status dialog.
			MessageBox.Show (this, ex.Message, "ERROR", MessageBoxButtons.OK, MessageBoxIcon.Hand);
		}
	}

	/// <summary>
	/// Opens the folder picker at the user's documents folder; cancelling the picker leaves PathCtl
	/// unchanged.
	/// </summary>
	void OnBrowse ()
	{
		using (var dlg = new FolderBrowserDialog ())
		{
			dlg.RootFolder = Environment.SpecialFolder.Personal;
			if (dlg.ShowDialog (this) != DialogResult.OK)
				return;

			this.PathCtl.Text = dlg.SelectedPath;
		}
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
		this.ExportPatCtl = new System.Windows.Forms.CheckBox();
		this.ExportApptsCtl = new System.Windows.Forms.CheckBox();
		this.ExcludeDeadCtl = new System.Windows.Forms.CheckBox();
		this.ExcludeInactiveCtl = new System.Windows.Forms.CheckBox();
		this.ExcludeLastSeenCtl = new System.Windows.Forms.CheckBox();
		this.LastSeenDateCtl = new System.Windows.Forms.DateTimePicker();
		this.GenerateCtl = new System.Windows.Forms.Button();
		this.CancelCtl = new System.Windows.Forms.Button();
		this.label1 = new System.Windows.Forms.Label();
		this.PathCtl = new System.Windows.Forms.TextBox();
		this.BrowseCtl = new System.Windows.Forms.Button();
		this.SuspendLayout();
		// 
		// ExportPatCtl
		// 
		this.ExportPatCtl.AutoSize = true;
		this.ExportPatCtl.Location = new System.Drawing.Point(12, 12);
		this.ExportPatCtl.Name = "ExportPatCtl";
		this.ExportPatCtl.Size = new System.Drawing.Size(97, 17);
		this.ExportPatCtl.TabIndex = 2;
		this.ExportPatCtl.Text = "Export Patients";
		this.ExportPatCtl.UseVisualStyleBackColor = true;
		// 
		// ExportApptsCtl
		// 
		this.ExportApptsCtl.AutoSize = true;
		this.ExportApptsCtl.Location = new System.Drawing.Point(12, 106);
		this.ExportApptsCtl.Name = "ExportApptsCtl";
		this.ExportApptsCtl.Size = new System.Drawing.Size(123, 17);
		this.ExportApptsCtl.TabIndex = 3;
		this.ExportApptsCtl.Text = "Export Appointments";
		this.ExportApptsCtl.UseVisualStyleBackColor = true;
		// 
		// ExcludeDeadCtl
		// 
		this.ExcludeDeadCtl.AutoSize = true;
		this.ExcludeDeadCtl.Location = new System.Drawing.Point(34, 35);
		this.ExcludeDeadCtl.Name = "ExcludeDeadCtl";
		this.ExcludeDeadCtl.Size = new System.Drawing.Size(157, 17);
		this.ExcludeDeadCtl.TabIndex = 4;
		this.ExcludeDeadCtl.Text = "Exclude Deceased Patients";
		this.ExcludeDeadCtl.UseVisualStyleBackColor = true;
		// 
		// ExcludeInactiveCtl
		// 
		this.ExcludeInactiveCtl.AutoSize = true;
		this.ExcludeInactiveCtl.Location = new System.Drawing.Point(34, 58);
		this.ExcludeInactiveCtl.Name = "ExcludeInactiveCtl";
		this.ExcludeInactiveCtl.Size = new System.Drawing.Size(146, 17);
		this.ExcludeInactiveCtl.TabIndex = 5;
		this.ExcludeInactiveCtl.Text = "Exclude Inactive Patients";
		this.ExcludeInactiveCtl.UseVisualStyleBackColor = true;
		// 
		// ExcludeLastSeenCtl
		// 
		this.ExcludeLastSeenCtl.AutoSize = true;
		this.ExcludeLastSeenCtl.Location = new System.Drawing.Point(34, 83);
		this.ExcludeLastSeenCtl.Name = "ExcludeLastSeenCtl";
		this.ExcludeLastSeenCtl.Size = new System.Drawing.Size(190, 17);
		this.ExcludeLastSeenCtl.TabIndex = 6;
		this.ExcludeLastSeenCtl.Text = "Exclude Patients Last Seen Before";
		this.ExcludeLastSeenCtl.UseVisualStyleBackColor = true;
		// 
		// LastSeenDateCtl
		// 
		this.LastSeenDateCtl.Format = System.Windows.Forms.DateTimePickerFormat.Short;
		this.LastSeenDateCtl.Location = new System.Drawing.Point(229, 80);
		this.LastSeenDateCtl.Name = "LastSeenDateCtl";
		this.LastSeenDateCtl.Size = new System.Drawing.Size(105, 20);
		this.LastSeenDateCtl.TabIndex = 7;
		// 
		// GenerateCtl
		// 
		this.GenerateCtl.AutoSize = true;
		this.GenerateCtl.Location = new System.Drawing.Point(77, 180);
		this.GenerateCtl.Name = "GenerateCtl";
		this.GenerateCtl.Size = new System.Drawing.Size(85, 23);
		this.GenerateCtl.TabIndex = 8;
		this.GenerateCtl.Text = "Generate Files";
		this.GenerateCtl.UseVisualStyleBackColor = true;
		// 
		// CancelCtl
		// 
		this.CancelCtl.DialogResult = System.Windows.Forms.DialogResult.Cancel;
		this.CancelCtl.Location = new System.Drawing.Point(178, 180);
		this.CancelCtl.Name = "CancelCtl";
		this.CancelCtl.Size = new System.Drawing.Size(75, 23);
		this.CancelCtl.TabIndex = 9;
		this.CancelCtl.Text = "Close";
		this.CancelCtl.UseVisualStyleBackColor = true;
		// 
		// label1
		// 
		this.label1.AutoSize = true;
		this.label1.Location = new System.Drawing.Point(12, 137);
		this.label1.Name = "label1";
		this.label1.Size = new System.Drawing.Size(62, 13);
		this.label1.TabIndex = 10;
		this.label1.Text = "Export Path";
		// 
		// PathCtl
		// 
		this.PathCtl.Location = new System.Drawing.Point(77, 134);
		this.PathCtl.Name = "PathCtl";
		this.PathCtl.Size = new System.Drawing.Size(176, 20);
		this.PathCtl.TabIndex = 11;
		// 
		// BrowseCtl
		// 
		this.BrowseCtl.Location = new System.Drawing.Point(259, 132);
		this.BrowseCtl.Name = "BrowseCtl";
		this.BrowseCtl.Size = new System.Drawing.Size(75, 23);
		this.BrowseCtl.TabIndex = 12;
		this.BrowseCtl.Text = "Browse...";
		this.BrowseCtl.UseVisualStyleBackColor = true;
		// 
		// DralerexPlusSyncForm
		// 
		this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
		this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
		this.CancelButton = this.CancelCtl;
		this.ClientSize = new System.Drawing.Size(346, 216);
		this.ControlBox = false;
		this.Controls.Add(this.BrowseCtl);
		this.Controls.Add(this.PathCtl);
		this.Controls.Add(this.label1);
		this.Controls.Add(this.CancelCtl);
		this.Controls.Add(this.GenerateCtl);
		this.Controls.Add(this.LastSeenDateCtl);
		this.Controls.Add(this.ExcludeLastSeenCtl);
		this.Controls.Add(this.ExcludeInactiveCtl);
		this.Controls.Add(this.ExcludeDeadCtl);
		this.Controls.Add(this.ExportApptsCtl);
		this.Controls.Add(this.ExportPatCtl);
		this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
		this.Name = "DralerexPlusSyncForm";
		this.ShowInTaskbar = false;
		this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
		this.Text = "Initial Export";
		this.ResumeLayout(false);
		this.PerformLayout();

	}

	private System.ComponentModel.IContainer components;
	private System.Windows.Forms.CheckBox ExportPatCtl;
	private System.Windows.Forms.CheckBox ExportApptsCtl;
	private System.Windows.Forms.CheckBox ExcludeDeadCtl;
	private System.Windows.Forms.CheckBox ExcludeInactiveCtl;
	private System.Windows.Forms.CheckBox ExcludeLastSeenCtl;
	private System.Windows.Forms.DateTimePicker LastSeenDateCtl;
	private System.Windows.Forms.Button GenerateCtl;
	private System.Windows.Forms.Button CancelCtl;
	private System.Windows.Forms.Label label1;
	private System.Windows.Forms.TextBox PathCtl;
	private System.Windows.Forms.Button BrowseCtl;
	#endregion
}
}
