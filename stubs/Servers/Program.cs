// Stands in for the outside servers of the service and the plug-in, all on https://localhost:443
// (127.0.0.1 only): the cloud service (wss /calveza, /.../getip, /.../msltest/..., /schedadmin/...), the CPT code
// API, the enterprise registration API, the update server and the ICD-10 selector.
// `mono StandInServers.exe [serve [stateDir]]` runs them; `send <practiceGuid> <TYPE> <session> args...`
// asks the running server to send a request to a connected practice and prints the reply.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using PelraLix;
using HttpListenerRequest = WebSocketSharp.Net.HttpListenerRequest;
using HttpListenerResponse = WebSocketSharp.Net.HttpListenerResponse;
using WebSocketSharp.Server;

namespace StandInServers
{
	static class Program
	{
		const int Port = 443;
		const string ControlUrl = "https://localhost/standin/send";
		internal static string DataDir = Path.Combine (AppDomain.CurrentDomain.BaseDirectory, "data");
		internal static string StateDir;

		static int Main (string[] args)
		{
			if (args.Length > 0 && args[0] == "send")
				return Send (args.Skip (1).ToArray ());
			StateDir = Path.GetFullPath (args.Length > 1 ? args[1] : Path.Combine (AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "run"));
			var server = new HttpServer (IPAddress.Loopback, Port, true);
			server.SslConfiguration.ServerCertificate = new X509Certificate2 (Path.Combine (StateDir, "standin.pfx"));
			server.SslConfiguration.EnabledSslProtocols = System.Security.Authentication.SslProtocols.Tls12;
			server.AddWebSocketService<CloudSession> ("/calveza");
			server.OnGet += (s, e) => Handle (e.Request, e.Response);
			server.OnPost += (s, e) => Handle (e.Request, e.Response);
			server.Start ();
			Console.WriteLine ("Stand-in servers on https://localhost:{0} (wss://localhost/calveza), state in {1}", Port, StateDir);
			System.Threading.Thread.Sleep (System.Threading.Timeout.Infinite);
			return 0;
		}

		static void Handle (HttpListenerRequest req, HttpListenerResponse rsp)
		{
			var segs = req.Url.AbsolutePath.Trim ('/').Split ('/');
			string body = new StreamReader (req.InputStream, Encoding.UTF8).ReadToEnd ();
			int status;
			string text, contentType = "application/json";
			try {
				if (segs.Length == 2 && segs[1] == "getip")
					(status, text, contentType) = (200, req.RemoteEndPoint.Address.ToString (), "text/plain");
				else if (segs.Length == 5 && segs[1] == "msltest")
					(status, text, contentType) = CloudSession.MslTest (segs[2], segs[4]);
				else if (segs[0] == "standin" && req.HttpMethod == "POST")
					(status, text, contentType) = CloudSession.Control (body);
				else if (segs[0] == "cpt")
					(status, text) = WebApis.Cpt (segs, req.Headers["Authorization"]);
				else if (segs[0] == "enterprise")
					(status, text) = (403, "{\"Message\":\"Registration refused: the stand-in registers no practice\"}");
				else if (segs[0] == "updates")
					(status, text, contentType) = WebApis.Update (segs.Last (), rsp);
				else if (segs[0] == "schedadmin" && segs.Length == 2)
					(status, text, contentType) = CloudSession.SchedAdmin (segs[1], req.QueryString["product"]);
				else if (segs[0] == "icd10")
					(status, text, contentType) = WebApis.Icd10 (segs, req.QueryString, body);
				else
					(status, text, contentType) = (404, "Not found", "text/plain");
			} catch (Exception ex) {
				(status, text, contentType) = (500, ex.Message, "text/plain");
			}
			Console.WriteLine ("{0} {1} -> {2}", req.HttpMethod, req.Url.PathAndQuery, status);
			if (text != null)   // null: the handler wrote the body itself
				Write (rsp, status, Encoding.UTF8.GetBytes (text), contentType + "; charset=utf-8");
		}

		internal static void Write (HttpListenerResponse rsp, int status, byte[] bytes, string contentType)
		{
			rsp.StatusCode = status;
			rsp.ContentType = contentType;
			rsp.ContentLength64 = bytes.Length;
			rsp.OutputStream.Write (bytes, 0, bytes.Length);
		}

		/// <summary> The send verb: posts the request to the running server and prints the reply, one argument a line </summary>
		static int Send (string[] args)
		{
			if (args.Length < 3) {
				Console.Error.WriteLine ("usage: mono StandInServers.exe send <practiceGuid> <TYPE> <session> [args...]");
				return 2;
			}
			var req = (HttpWebRequest)WebRequest.Create (ControlUrl);
			req.Method = "POST";
			req.Timeout = 200 * 1000;
			using (var w = new StreamWriter (req.GetRequestStream ()))
				w.Write (string.Join ("\0", args));
			HttpWebResponse rsp;
			try {
				rsp = (HttpWebResponse)req.GetResponse ();
			} catch (WebException ex) when (ex.Response != null) {
				rsp = (HttpWebResponse)ex.Response;
			}
			string text = new StreamReader (rsp.GetResponseStream ()).ReadToEnd ();
			if (rsp.StatusCode != HttpStatusCode.OK) {
				Console.Error.WriteLine ("{0}: {1}", (int)rsp.StatusCode, text);
				return 1;
			}
			var reply = FhMessage.Deserilize (text);
			Console.WriteLine (reply.Type);
			foreach (var arg in reply.GetRawArgs ())
				Console.WriteLine (arg);
			return reply.Type == "ERR" ? 1 : 0;
		}
	}
}
