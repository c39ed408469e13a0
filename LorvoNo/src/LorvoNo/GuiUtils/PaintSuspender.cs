/*
 * Turns off redrawing of a control and turns it back on. Redrawing is turned off through
 * WM_SETREDRAW and the control is fully repainted when drawing is turned back on. An instance
 * suspends in its constructor and resumes on Dispose, so a `using` block brackets the batch of
 * changes. The static pair does the same for callers that manage timing themselves.
 */
using System;
using System.Windows.Forms;

namespace LorvoNo.GuiUtils
{
    public class PaintSuspender : IDisposable
    {
        const int WM_SETREDRAW = 11;

        private Control Ctl;

        public PaintSuspender(Control ctl)
        {
            Ctl = ctl;
            Suspend();
        }

        public void Dispose()
        {
            Resume();
        }
        public void Suspend()
        {
            Suspend(Ctl);
        }
        public void Resume()
        {
            Resume(Ctl);
        }

        public static void Suspend(Control ctl)
        {
            WinApi.SendMessage(ctl.Handle, WM_SETREDRAW, false, 0);
        }

        public static void Resume(Control ctl)
        {
            WinApi.SendMessage(ctl.Handle, WM_SETREDRAW, true, 0);
            // When drawing is turned back on, the frame and all child windows are erased and
            // invalidated so nothing skipped during the suspension stays stale.
            WinApi.RedrawWindow(ctl.Handle, IntPtr.Zero, IntPtr.Zero, WinApi.RDW_ERASE | WinApi.RDW_FRAME | WinApi.RDW_INVALIDATE | WinApi.RDW_ALLCHILDREN);
        }
    }
}
