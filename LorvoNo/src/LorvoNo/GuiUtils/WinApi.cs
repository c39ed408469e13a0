/*
 * Declares the user32 SendMessage and RedrawWindow imports, plus flag bits for RedrawWindow that
 * are combined with bitwise OR; for example, RDW_INVALIDATE | RDW_ALLCHILDREN | RDW_UPDATENOW is
 * 0x0181.
 */
using System;
using System.Runtime.InteropServices;

namespace LorvoNo.GuiUtils
{
    public static class WinApi
    {
        [DllImport("user32.dll")]
        public static extern int SendMessage(IntPtr hWnd, int wMsg, bool wParam, int lParam);

        [DllImport("user32.dll")]
        public static extern int RedrawWindow(IntPtr hWnd, IntPtr lprcUpdate, IntPtr hrgnUpdate, uint flags);
        public const UInt32 RDW_INVALIDATE = 0x0001;
        public const UInt32 RDW_INTERNALPAINT = 0x0002;
        public const UInt32 RDW_ERASE = 0x0004;

        public const UInt32 RDW_VALIDATE = 0x0008;
        public const UInt32 RDW_NOERASE = 0x0020;

        public const UInt32 RDW_NOCHILDREN = 0x0040;
        public const UInt32 RDW_ALLCHILDREN = 0x0080;

        public const UInt32 RDW_UPDATENOW = 0x0100;
        public const UInt32 RDW_ERASENOW = 0x0200;

        public const UInt32 RDW_FRAME = 0x0400;
    }
}
