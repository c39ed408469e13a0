// Stands in for the Chromium embedding library's core namespace (CefSharp): start-up, frames,
// requests and the event arguments the plug-in's browser forms use. Nothing is rendered: see
// WinForms.cs for the control.
using System;
using System.Collections.Specialized;
using System.Net;

namespace CefSharp
{
    public static class Cef
    {
        /// <summary>
        /// There is no browser process to start: the stand-in control fetches pages itself.
        /// </summary>
        public static bool Initialize(WinForms.CefSettings settings)
        {
            return true;
        }
    }

    public class Frame
    {
        readonly WinForms.ChromiumWebBrowser Browser;

        internal Frame(WinForms.ChromiumWebBrowser browser)
        {
            Browser = browser;
        }

        public Request CreateRequest(bool initializePostData = true)
        {
            return new Request { PostData = initializePostData ? new PostData() : null };
        }

        public void LoadRequest(Request request)
        {
            Browser.Load(request);
        }
    }

    public class Request
    {
        public string Method = "GET";
        public string Url;
        public NameValueCollection Headers = new NameValueCollection();
        public PostData PostData;
    }

    public class PostData
    {
        internal string Body = "";

        public void AddData(string data)
        {
            Body += data;
        }
    }

    public class IsBrowserInitializedChangedEventArgs : EventArgs
    {
        public bool IsBrowserInitialized;
    }

    public class LoadingStateChangedEventArgs : EventArgs
    {
        public bool IsLoading;
    }

    public class FrameLoadEndEventArgs : EventArgs
    {
    }

    public class LoadErrorEventArgs : EventArgs
    {
        public WebExceptionStatus ErrorCode;
    }
}
