/*
 * Runs a one-off export of patients and appointments as a server-side job, while a modal status
 * dialog shows progress. OnGenerate builds a "start" request from the checkboxes, then a worker
 * thread sends "next" requests with the returned export id until the server answers "*DONE". The
 * worker shares the running counts and the status text with a progress closure, and reports to the
 * status dialog through its setter methods. A failure or a user cancel sends a "cancel" request
 * with the same id. The UI thread blocks in ShowDialog and joins the worker once the dialog
 * closes.
 */
using System;
using System.Threading;
using System.Windows.Forms;

using PelraLix;
using static DallaLia.Util;

namespace LorvoNo.Forms
{
    internal partial class DralanoSyncForm : FormBase
    {
        internal DralanoSyncForm(FormContext ctx) : base(ctx)
        {
            InitializeComponent();
            // Send Data is wired here, in code, rather than in the designer file; Close needs no
            // handler because its DialogResult is Cancel and it is the form's CancelButton.
            this.GenerateCtl.Click += (s,a) => OnGenerate();

            // Defaults: both kinds of data are sent, and the last-seen cutoff is one year before
            // the moment the form is built, for example the same calendar day a year earlier.
            SendPatCtl.Checked = true;
            SendApptsCtl.Checked = true;
            LastSeenDateCtl.Value = DateTime.Now.AddYears(-1);
        }
		
        void OnGenerate()
        {
            try
            {
                // This exception goes to the outer catch, which shows it in a message box and
                // leaves this form open without starting any export.
                if (!SendPatCtl.Checked && !SendApptsCtl.Checked)
                    throw new Exception($"At least one of '{SendPatCtl.Text}' or '{SendApptsCtl.Text}' must be selected.");

                using (var statDlg = new StatusForm(Ctx, "Sending Records"))
                {
                    var genThread = new Thread(() => 
                        {
                            string status = "";
                            FhMessage req, resp;
                            string expId = null;
                            int patCt = 0, apptCt = 0;

                            try
                            {
                                // The worker waits on the status dialog before making any other
                                // call on it, because that dialog is only shown after the thread
                                // has started.
                                statDlg.WaitReady();

                                // Cancel is blocked while the start request runs, because no
                                // export id exists yet that a "cancel" request could name.
                                statDlg.AllowCancel(false);
                                statDlg.SetStatusText("Running query...");

                                // The server reads these arguments by position: action, database
                                // path, send-patients flag, cutoff date, exclude-deceased,
                                // exclude-inactive, send-appointments. When the last-seen filter
                                // is off, DateTime.MinValue is sent in place of the cutoff date.
                                req = FhMessage.MakeRequest("DRALANO.HL7.EXPORT")
                                    .PushArg("start")
                                    .PushArg(Ctx.DbPath)
                                    .PushArg(SendPatCtl.Checked)
                                    .PushArg(ExcludeLastSeenCtl.Checked ? LastSeenDateCtl.Value : DateTime.MinValue)
                                    .PushArg(ExcludeDeadCtl.Checked)
                                    .PushArg(ExcludeInactiveCtl.Checked)
                                    .PushArg(SendApptsCtl.Checked);

                                resp = LorvoNo.SendReceiveRPC(Ctx.Server, req, null);
                                if (resp.Type != "OK")
                                    throw new Exception(resp.ErrMessage);

                                // The start reply carries the export id and the totals the query
                                // found, at arguments 0, 1 and 2.
                                expId = resp.GetArg<string>(0);
                                var patTotal = resp.GetArg<int>(1);
                                var apptTotal = resp.GetArg<int>(2);

                                // The closure rebuilds the whole text from the captured counters
                                // on each call. With patTotal 250 and patCt 100 it yields "Sending
                                // patients (100 / 250)..."; a total of 0 prints "No patients
                                // found." in place of a count.
                                Func<string> progress = () =>
                                {
                                    var text = "Running query...\r\n";
                                    if (SendPatCtl.Checked)
                                    {
                                        if (patTotal == 0)
                                            text += "No patients found.\r\n";
                                        else
                                            text += $"Sending patients ({patCt} / {patTotal})...\r\n";
                                    }

                                    if (SendApptsCtl.Checked)
                                    {
                                        if (apptTotal == 0)
                                            text += "No appointments found.\r\n";
                                        else
                                            text += $"Sending appointments ({apptCt} / {apptTotal})...\r\n";
                                    }

                                    return text;
                                };

                                statDlg.SetStatusText(progress());
                                statDlg.AllowCancel(true);
                                for (;;)
                                {
                                    // Status is reset to fresh progress text on each pass, so the
                                    // lines appended later (Canceled, the error count, errors,
                                    // Done) follow the last progress snapshot.
                                    status = progress();
                                    statDlg.SetStatusText(status);

                                    if (statDlg.WasCanceled)
                                    {
                                        status += "Canceled.\r\n";
                                        statDlg.SetStatusText(status);
                                        req = FhMessage.MakeRequest("DRALANO.HL7.EXPORT").PushArg("cancel").PushArg(expId);

                                        resp = LorvoNo.SendReceiveRPC(Ctx.Server, req, null);
                                        if (resp.Type != "OK")
                                        {
                                            status += $"SERVER ERROR: {resp.ErrMessage}\r\n";
                                            statDlg.SetStatusText(status);
                                        }
                                        break;
                                    }

                                    // Each "next" reply names the record type just sent and a
                                    // count, and that count is added to the matching counter.
                                    req = FhMessage.MakeRequest("DRALANO.HL7.EXPORT").PushArg("next").PushArg(expId);

                                    resp = LorvoNo.SendReceiveRPC(Ctx.Server, req, null);
                                    if (resp.Type != "OK")
                                        throw new Exception(resp.ErrMessage);

                                    var type = resp.GetArg<string>(0);
                                    var ct = resp.GetArg<int>(1);
                                    // In the "*DONE" reply the count holds the number of errors,
                                    // not the number of records; zero means no error line is
                                    // shown.
                                    if (type == "*DONE")
                                    {
                                        if (ct != 0)
                                        {
                                            status += $"{ct} ERROR(S) OCCURRED.  See DallaLia.log file on server for details.\r\n";
                                            statDlg.SetStatusText(status);
                                        }
                                        break;
                                    }
                                    else switch (type)
                                    {
                                        case "Patient":
                                            patCt += ct;
                                            break;
                                        case "Appointment":
                                            apptCt += ct;
                                            break;
                                        default:
                                            // An unknown type ends the loop through the catch
                                            // below, which also cancels the export on the server.
                                            throw new Exception("DralanoSyncForm:OnGenerate - unhandled message type " + type);
                                    }
                                }
                            }
                            catch (Exception e)
                            {
                                status += "ERROR: " + e.Message + "\r\n";
                                statDlg.SetStatusText(status);

                                // The export id is null only when start itself failed, so there is
                                // then no server job to cancel.
                                if (expId != null)
                                {
                                    try
                                    {
                                        req = FhMessage.MakeRequest("DRALANO.HL7.EXPORT").PushArg("cancel").PushArg(expId);
                                        resp = LorvoNo.SendReceiveRPC(Ctx.Server, req, null);
                                        if (resp.Type != "OK")
                                            throw new Exception(resp.ErrMessage);
                                    }
                                    catch (Exception e2)
                                    {
                                        status += "ERROR: " + e2.Message + "\r\n";
                                        statDlg.SetStatusText(status);
                                    }
                                }
                            }

                            status += $"Done.  \r\n";
                            statDlg.SetStatusText(status);
                            // SetComplete runs on every path, including errors, so the dialog
                            // always ends its progress state.
                            statDlg.SetComplete();
                    });
                    
                    genThread.Start();
                    // ShowDialog blocks until the status dialog closes, and Join then waits for
                    // the worker thread to finish before the using block disposes the dialog.
                    bool canceled = statDlg.ShowDialog(this) == DialogResult.Cancel;
                    genThread.Join();

                    // This form stays open only when the status dialog returned Cancel; any other
                    // result closes it.
                    if (!canceled)
                        Close();
                }
            }
            catch (Exception e)
            {
                MessageBox.Show(this, e.Message, "ERROR", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
