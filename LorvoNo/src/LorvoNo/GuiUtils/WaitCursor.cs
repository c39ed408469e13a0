/*
 * Shows the wait cursor on a control and puts back the cursor it had before, restoring on Dispose;
 * `Wait` and `Unwait` toggle in between.
 */
using System;
using System.Windows.Forms;

namespace LorvoNo.GuiUtils
{
    public class WaitCursor : IDisposable
    {
        private Control Ctl;
        private Cursor OrigCsr;

        public WaitCursor(Control ctl)
        {
            Ctl = ctl;
            OrigCsr = ctl.Cursor;
            Ctl.Cursor = Cursors.WaitCursor;
        }
        public void Dispose()
        {
            Ctl.Cursor = OrigCsr;
        }
        public void Wait()
        {
            Ctl.Cursor = Cursors.WaitCursor;
        }
        public void Unwait()
        {
            Ctl.Cursor = OrigCsr;
        }
    }
}
