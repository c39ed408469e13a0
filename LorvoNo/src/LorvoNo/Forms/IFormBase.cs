/*
 * Declares what a form must offer: switching its UI on or off, plus error, info and yes/no
 * dialogs.
 */
using System;

namespace LorvoNo.Forms
{
    internal interface IFormBase
    {
        void EnableUI(bool enabled);
        void ShowErrorDlg(String text);
        void ShowInfoDlg(String text);
        bool ShowConfirmDlg(String title, String text);
    }
}
