/*
 * Implements a progress dialog driven from a worker thread. The worker calls WaitReady to block
 * until OnShown releases the semaphore, then updates the dialog through SetStatusText, AllowCancel
 * and SetComplete, each marshalled to the UI thread by Invoke. The button works in two stages:
 * before completion it only sets WasCanceled, and after completion it closes with Cancel or OK.
 */
using System;
using System.Threading;
using System.Windows.Forms;

namespace LorvoNo.Forms
{
    partial class StatusForm : FormBase
    {
        /// <summary>
        /// The worker thread polls this flag, while OnCancel sets it on the UI thread.
        /// </summary>
        public volatile Boolean WasCanceled;
        Boolean Complete;

        /// <summary>
        /// Starts at 0 so that WaitReady blocks until the form is first shown; its maximum is 1, so
        /// a second Release without a wait in between throws SemaphoreFullException.
        /// </summary>
        private readonly Semaphore sem = new Semaphore(0, 1);

        internal StatusForm(FormContext ctx, String title)
            : base(ctx)
        {
            InitializeComponent();
            Text = title;

            CancelCtl.Click += (s, a) => OnCancel();
        }
        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            sem.Release();
        }

        public void WaitReady()
        {
            sem.WaitOne();
        }
        public void SetStatusText(String text)
        {
            // Invoke blocks the caller until the UI thread applies the change, and it needs the
            // window handle to exist, which WaitReady guarantees.
            Invoke(new Action(() => StatusCtl.Text = text));
        }
        public void SetComplete()
        {
            Complete = true;
            Invoke(new Action(() =>
            {
                CancelCtl.Text = "Close";
                CancelCtl.Enabled = true;
            }));
        }
        public void AllowCancel(Boolean allow)
        {
            Invoke(new Action(() => CancelCtl.Enabled = allow));
        }
        void OnCancel()
        {
            // Before completion, a click only records the cancel. After completion, it closes with
            // Cancel if a cancel was recorded, otherwise with OK.
            if (!Complete)
            {
                WasCanceled = true;
                CancelCtl.Text = "Close";
            }
            else if (WasCanceled)
            {
                DialogResult = DialogResult.Cancel;
                Close();
            }
            else
            {
                DialogResult = DialogResult.OK;
                Close();
            }
        }
    }
}
