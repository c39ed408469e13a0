// Stands in for the Chromium embedding library's WinForms control (CefSharp.WinForms). Chromium is
// a renderer: this control only fetches what it is asked to load (method, headers, body) and shows
// the returned document as plain text, raising the browser's events as the real control does (off
// the UI thread, initialisation once the window exists). Scripts do not run.
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace CefSharp.WinForms
{
    public class CefSettings
    {
    }

    public class ChromiumWebBrowser : TextBox
    {
        public event EventHandler<IsBrowserInitializedChangedEventArgs> IsBrowserInitializedChanged;
        public event EventHandler<LoadingStateChangedEventArgs> LoadingStateChanged;
        public event EventHandler<FrameLoadEndEventArgs> FrameLoadEnd;
        public event EventHandler<LoadErrorEventArgs> LoadError;

        public ChromiumWebBrowser(string address) // the forms pass about:blank and load through the main frame
        {
            Multiline = true;
            ReadOnly = true;
            ScrollBars = ScrollBars.Both;
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            BeginInvoke((Action)(() => IsBrowserInitializedChanged?.Invoke(this, new IsBrowserInitializedChangedEventArgs { IsBrowserInitialized = true })));
        }

        public Frame GetMainFrame()
        {
            return new Frame(this);
        }

        /// <summary>
        /// No script engine: the page is shown as text and scripts have no effect.
        /// </summary>
        public void ExecuteScriptAsync(string script)
        {
        }

        internal void Load(Request request)
        {
            ThreadPool.QueueUserWorkItem(_ =>
            {
                LoadingStateChanged?.Invoke(this, new LoadingStateChangedEventArgs { IsLoading = true });
                try
                {
                    var web = (HttpWebRequest)WebRequest.Create(request.Url);
                    web.Method = request.Method;
                    foreach (string key in request.Headers.AllKeys)
                    {
                        if (string.Equals(key, "Content-Type", StringComparison.OrdinalIgnoreCase))
                            web.ContentType = request.Headers[key];
                        else
                            web.Headers[key] = request.Headers[key];
                    }
                    if (request.PostData != null && request.Method != "GET")
                    {
                        var body = Encoding.UTF8.GetBytes(request.PostData.Body);
                        using (var s = web.GetRequestStream())
                            s.Write(body, 0, body.Length);
                    }

                    HttpWebResponse rsp;
                    try { rsp = (HttpWebResponse)web.GetResponse(); }
                    catch (WebException ex) when (ex.Response != null) { rsp = (HttpWebResponse)ex.Response; }

                    using (rsp)
                    using (var r = new StreamReader(rsp.GetResponseStream()))
                    {
                        var text = r.ReadToEnd();
                        Invoke((Action)(() => Text = text));
                        FrameLoadEnd?.Invoke(this, new FrameLoadEndEventArgs());
                    }
                }
                catch (Exception ex)
                {
                    LoadError?.Invoke(this, new LoadErrorEventArgs { ErrorCode = (ex as WebException)?.Status ?? WebExceptionStatus.UnknownError });
                }
                LoadingStateChanged?.Invoke(this, new LoadingStateChangedEventArgs { IsLoading = false });
            });
        }
    }
}
