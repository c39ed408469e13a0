/*
 * Holds shared helpers. Require turns a false condition into an exception that names the calling
 * type, method, file and line. HttpCall and HttpCallAsync build a request through MakeReq, choose
 * the verb, write any body, and hand the request to NonStupidGetResponse, so HTTP error statuses
 * come back as responses instead of exceptions. GetWebResponseBody then reads the text, returning
 * "" on a null response or a failed read. ScopeExit pairs a setup action with a teardown action
 * that runs once when a using block ends.
 */
using System;
using System.Net;
using System.Threading.Tasks;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace DallaLia
{
    public static class Util
    {
        /// <summary>
        /// Inlining must be blocked so that frame 1 is the real caller; if this method were
        /// inlined, StackFrame(1) would skip a level. File and line come back as null and 0 when no
        /// symbols are available.
        /// </summary>
        [MethodImplAttribute(MethodImplOptions.NoInlining)]
        internal static void Require(Boolean condition, String message = null)
        {
            if (condition == false)
            {
                StackFrame caller = new StackFrame(1, true);
                throw new Exception($"Requirement failed in {caller.GetMethod().ReflectedType.Name}:{caller.GetMethod().Name}" +
                    $" at {caller.GetFileName()}:{caller.GetFileLineNumber()}" + (message != null ? ": " + message : ""));
            }
        }

        internal static HttpWebResponse HttpCall(String url, String reqBody = null, String[] headers = null, String hostOverride = null, String methodOverride = null)
        {
            var req = MakeReq(url, headers, hostOverride, methodOverride);
            // A non-empty methodOverride wins; otherwise a body means POST and no body means GET.
            // For example, a null override with reqBody "x" gives POST.
            req.Method = (methodOverride ?? "") != "" ? methodOverride : reqBody == null ? "GET" : "POST";
            if (reqBody != null)
            {
                // The body has to be fully written and the stream closed before the response is
                // requested.
                using (var w = new StreamWriter(req.GetRequestStream()))
                {
                    w.Write(reqBody);
                    w.Close();
                }
            }
            return NonStupidGetResponse(req);
        }
        internal static async Task<HttpWebResponse> HttpCallAsync(String url, String reqBody = null, String[] headers = null, String hostOverride = null, String methodOverride = null)
        {
            var req = MakeReq(url, headers, hostOverride, methodOverride);
            req.Method = (methodOverride ?? "") != "" ? methodOverride : reqBody == null ? "GET" : "POST";
            if (reqBody != null)
            {
                using (var w = new StreamWriter(req.GetRequestStream()))
                {
                    await w.WriteAsync(reqBody);
                    w.Close();
                }
            }
            return await NonStupidGetResponseAsync(req);
        }
        static HttpWebRequest MakeReq(String url, String[] headers, String hostOverride, String methodOverride)
        {
            var req = (HttpWebRequest)WebRequest.Create(url);
            // Certificates are accepted only when the TLS validation reports no policy errors.
            req.ServerCertificateValidationCallback += (sender, certificate, chain, sslPolicyErrors) => sslPolicyErrors == SslPolicyErrors.None;
            // This ORs TLS 1.2 into the process-wide setting, so it affects every later request in
            // the process, not just this one.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            req.KeepAlive = false;
            req.ServicePoint.Expect100Continue = false; // stop sporadic post delay
            if (hostOverride != null)
                req.Host = hostOverride;

            if (headers != null)
            {
                // headers is a flat list of name/value pairs, so its length must be even; an odd
                // length makes headers[h + 1] throw IndexOutOfRangeException. For example,
                // {"Accept","text/plain","X-Id","7"} sets two headers.
                for (var h = 0; h < headers.Length; h += 2)
                {
                    if (WebHeaderCollection.IsRestricted(headers[h]))
                    {
                        // Restricted headers can't go through the Headers collection, so the value
                        // is set on the property of the same name with hyphens removed, as
                        // "User-Agent" maps to UserAgent. If no such property exists, the header
                        // is dropped. The value is passed as a string, so it fits only
                        // string-typed properties.
                        var prop = req.GetType().GetProperty(headers[h].Replace("-", ""));
                        if (prop != null)
                            prop.SetValue(req, headers[h + 1], null);
                    }
                    else
                        req.Headers[headers[h]] = headers[h + 1];
                }
            }
            return req;
        }
        internal static HttpWebResponse NonStupidGetResponse(HttpWebRequest req)
        {
            try
            {
                // GetResponse throws WebException for 4xx and 5xx statuses. The catch returns the
                // attached response so callers can read its status and body. It rethrows only when
                // no response exists, as with a failed connection.
                return (HttpWebResponse)req.GetResponse();
            }
            catch (WebException e)
            {
                if (e.Response != null)
                    return (HttpWebResponse)e.Response;
                throw;
            }
        }
        internal static async Task<HttpWebResponse> NonStupidGetResponseAsync(HttpWebRequest req)
        {
            try
            {
                return (HttpWebResponse)await req.GetResponseAsync();
            }
            catch (WebException e)
            {
                if (e.Response != null)
                    return (HttpWebResponse)e.Response;
                throw;
            }
        }
        internal static String GetWebResponseBody(HttpWebResponse res)
        {
            String resBody = "";
            // A null response or any read failure yields an empty string, so callers can't tell an
            // empty body from an error.
            if (res != null)
            {
                try
                {
                    using (var r = new StreamReader(res.GetResponseStream()))
                        resBody = r.ReadToEnd();
                }
                catch
                {
                }
            }
            return resBody;
        }
        internal static async Task<String> GetWebResponseBodyAsync(HttpWebResponse res)
        {
            String resBody = "";
            if (res != null)
            {
                try
                {
                    using (var r = new StreamReader(res.GetResponseStream()))
                        resBody = await r.ReadToEndAsync();
                }
                catch
                {
                }
            }
            return resBody;
        }

        /// <summary>
        /// Proc runs at most once, on the first Dispose. If Proc throws, Disposed stays false and a
        /// later Dispose runs it again.
        /// </summary>
        public class ScopeExit : IDisposable
        {
            Action Proc;
            Boolean Disposed;
            public ScopeExit(Action proc) { Proc = proc; }
            /// <summary>
            /// The setup action runs right away in the constructor, so with using it brackets the
            /// block, for example setting a cursor and then restoring it.
            /// </summary>
            public ScopeExit(Action before, Action after) { Proc = after; before(); }
            public void Dispose() { Dispose(true); GC.SuppressFinalize(this); }
            protected virtual void Dispose(Boolean disposing)
            {
                if (disposing && !Disposed)
                {
                    Proc();
                    Disposed = true;
                }
            }
        }
    }
}
