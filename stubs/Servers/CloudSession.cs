// Stands in for the cloud service that commands the service over its websocket (FhCloudUrl):
// one CloudSession per connected practice. It answers the service's CALVEZA.* requests, keeps the
// practice guids and API keys it hands out in <stateDir>/keys.txt (an API key with its practice guid) and
// the HL7 messages it receives in <stateDir>/received/<practiceGuid>/, sends requests to a practice for
// msltest and the send verb, and answers the online scheduler's administration page of a practice.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using PelraLix;
using WebSocketSharp;
using WebSocketSharp.Server;

namespace StandInServers
{
	class CloudSession : WebSocketBehavior
	{
		const int PingSecs = 60;
		const int ReplyTimeoutSecs = 180;
		static readonly ConcurrentDictionary<string, CloudSession> Practices = new ConcurrentDictionary<string, CloudSession> (StringComparer.OrdinalIgnoreCase);
		static int ReceivedCount;

		string PracticeGuid, PracticeName;
		readonly Dictionary<string, string> ApiKeys = new Dictionary<string, string> ();   // SCHED, EMDSPLUS, DRALANO, MOBILE -> key
		readonly ConcurrentDictionary<long, TaskCompletionSource<FhMessage>> Pending = new ConcurrentDictionary<long, TaskCompletionSource<FhMessage>> ();

		static string KeysPath => Path.Combine (Program.StateDir, "keys.txt");

		/// <summary> The line (kind, key[, practice guid]) of a key (or practice guid) of that kind handed out before, by this run or an earlier one; null for none </summary>
		static string[] Given (string kind, string key)
		{
			lock (Practices)
				return !File.Exists (KeysPath) ? null : File.ReadLines (KeysPath).Select (l => l.Split (' '))
					.FirstOrDefault (f => f.Length > 1 && string.Equals (f[0] + " " + f[1], kind + " " + key, StringComparison.OrdinalIgnoreCase));
		}

		static bool IsKnown (string kind, string key) => Given (kind, key) != null;

		static string NewKey (string kind, string practiceGuid = null)
		{
			// Mobile keys are handed out in the user form the service makes its PIN from (MobileApiKeyUtil).
			string key = kind == "MOBILE" ? DallaLia.MobileApiKeyUtil.ConvertSystemToUserApiKey (DallaLia.MobileApiKeyUtil.GenerateNewSystemApiKey (Guid.NewGuid ().ToString (), 'M', true))
				: Guid.NewGuid ().ToString (kind == "PRACTICE" ? "D" : "N").ToUpper ();
			lock (Practices)
				File.AppendAllText (KeysPath, kind + " " + key + (practiceGuid == null ? "" : " " + practiceGuid) + "\n");
			return key;
		}

		protected override void OnMessage (MessageEventArgs e)
		{
			var msg = FhMessage.Deserilize (e.Data);
			Console.WriteLine ("<- {0} {1} {2} {3}", PracticeGuid ?? "(new)", msg.Dir, msg.Id, msg.Type);
			if (msg.Dir == 'R') {
				TaskCompletionSource<FhMessage> waiter;
				if (Pending.TryRemove (msg.Id, out waiter))
					waiter.SetResult (msg);
				return;
			}
			FhMessage res;
			try {
				res = Answer (msg);
			} catch (Exception ex) {
				res = FhMessage.MakeError (msg.Id, "P", "EXCEPTION", ex.Message);
			}
			Console.WriteLine ("-> {0} R {1} {2}{3}", PracticeGuid, res.Id, res.Type, res.Type == "ERR" ? " " + res.ErrCode : "");
			Send (res.Serialize ());
		}

		protected override void OnClose (CloseEventArgs e)
		{
			Console.WriteLine ("Practice {0} disconnected ({1})", PracticeGuid, e.Reason);
			if (PracticeGuid != null)
				((ICollection<KeyValuePair<string, CloudSession>>)Practices).Remove (new KeyValuePair<string, CloudSession> (PracticeGuid, this));
			foreach (var waiter in Pending.Values)
				waiter.TrySetResult (null);
		}

		FhMessage Answer (FhMessage req)
		{
			switch (req.Type) {
			case "CALVEZA.CONNECT":
				string guid = req.GetArg<string> (0);
				if (guid == "*NEW")
					guid = NewKey ("PRACTICE");
				else if (!IsKnown ("PRACTICE", guid))
					return FhMessage.MakeError (req.Id, "P", "BADKEY", "Unknown practice guid");
				PracticeGuid = guid;
				PracticeName = req.GetArg<string> (2);
				Practices[guid] = this;
				Console.WriteLine ("Practice {0} connected: host {1}, name '{2}', product {3} {4}, service {5}", guid,
						req.GetArg<string> (1), req.GetArg<string> (2), req.GetArg<string> (3), req.GetArg<string> (4), req.GetArg<string> (5));
				return FhMessage.MakeResponse ("OK", req.Id).PushArg (guid).PushArg (PingSecs);

			case "CALVEZA.SCHED.CONNECT":
			case "CALVEZA.EMDSPLUS.CONNECT":
			case "CALVEZA.DRALANO.CONNECT":
			case "CALVEZA.MOBILE.CONNECT":
				string kind = req.Type.Split ('.')[1], key = req.GetArg<string> (0);
				if (key.StartsWith ("*"))
					key = NewKey (kind, PracticeGuid);
				else if (!IsKnown (kind, key))
					return FhMessage.MakeError (req.Id, "P", "BADKEY", "Unknown {0} key", kind);
				lock (ApiKeys)
					ApiKeys[kind] = key;
				Console.WriteLine ("Practice {0}: {1} key {2}{3}", PracticeGuid, kind, key,
						string.Concat (req.GetRawArgs ().Skip (1).Select (a => ", " + a)));
				return FhMessage.MakeResponse ("OK", req.Id).PushArg (key);

			case "PING":
				return FhMessage.MakeResponse ("OK", req.Id);

			case "CALVEZA.UPDATE.PRACTICE.NAME":
				PracticeName = req.GetArg<string> (0);
				Console.WriteLine ("Practice {0} is now named '{1}'", PracticeGuid, req.GetArg<string> (0));
				return FhMessage.MakeResponse ("OK", req.Id);

			case "CALVEZA.EMDSPLUS.HL7.PUSH":
			case "CALVEZA.DRALANO.HL7.PUSH":
				string error = Keep (req.Type, req.GetArg<string> (0), req.GetArg<string> (1));
				return error == null ? FhMessage.MakeResponse ("OK", req.Id) : FhMessage.MakeError (req.Id, "P", "BADHL7", error);

			case "CALVEZA.DRALANO.HL7.EXPORT":
				string text;
				using (var inflate = new DeflateStream (new MemoryStream (Convert.FromBase64String (req.GetArg<string> (1))), CompressionMode.Decompress))
					text = new StreamReader (inflate).ReadToEnd ();
				var errors = text.Split ('\0').Where (hl7 => hl7 != "")
						.Select (hl7 => Keep (req.Type, req.GetArg<string> (0), hl7)).Where (err => err != null).ToArray ();
				return FhMessage.MakeResponse ("OK", req.Id).PushArg (errors);

			default:
				return FhMessage.MakeError (req.Id, "P", "UNKNOWN", "Unknown request '{0}'", req.Type);
			}
		}

		/// <summary> Writes one HL7 message to a file a person can read (segments on lines); returns an error for a message that is not HL7 </summary>
		string Keep (string reqType, string msgType, string hl7)
		{
			string dir = Path.Combine (Program.StateDir, "received", PracticeGuid ?? "unknown");
			Directory.CreateDirectory (dir);
			string name = string.Format ("{0:yyyyMMdd-HHmmss}-{1:D5}-{2}-{3}.hl7", DateTime.Now, Interlocked.Increment (ref ReceivedCount), reqType, msgType);
			name = string.Join ("_", name.Split (Path.GetInvalidFileNameChars ()));
			File.WriteAllText (Path.Combine (dir, name), hl7.Replace ("\r\n", "\r").Replace ('\r', '\n') + "\n");
			Console.WriteLine ("Practice {0}: {1} kept in {2}", PracticeGuid, msgType, name);
			return hl7.StartsWith ("MSH|") ? null : name + ": not an HL7 message (no MSH segment first)";
		}

		/// <summary> Sends a request to the practice and waits for its reply; null when none comes </summary>
		FhMessage Request (FhMessage req)
		{
			var waiter = new TaskCompletionSource<FhMessage> ();
			Pending[req.Id] = waiter;
			Console.WriteLine ("-> {0} S {1} {2}", PracticeGuid, req.Id, req.Type);
			Send (req.Serialize ());
			if (!waiter.Task.Wait (ReplyTimeoutSecs * 1000))
				Pending.TryRemove (req.Id, out waiter);
			return waiter.Task.IsCompleted ? waiter.Task.Result : null;
		}

		/// <summary> GET /.../msltest/{practice guid or API key}/{keyType}/{cookie}: TEST.2 to that practice, 200 when it answers OK </summary>
		internal static (int, string, string) MslTest (string id, string cookie)
		{
			var session = Practices.Values.FirstOrDefault (s => string.Equals (s.PracticeGuid, id, StringComparison.OrdinalIgnoreCase)
					|| s.ApiKeys.Values.Contains (id, StringComparer.OrdinalIgnoreCase));
			if (session == null)
				return (404, "No connected practice for " + id, "text/plain");
			var res = session.Request (FhMessage.MakeRequest ("TEST.2").PushArg (id).PushArg (cookie));
			if (res == null)
				return (504, "No reply from the practice", "text/plain");
			return res.Type == "OK" ? (200, "OK", "text/plain") : (403, res.ErrCode + ": " + res.ErrMessage, "text/plain");
		}

		/// <summary> GET /schedadmin/{scheduler key}?product=...: the online scheduler's administration page of the key's practice, 404 for a key never given </summary>
		internal static (int, string, string) SchedAdmin (string key, string product)
		{
			var given = Given ("SCHED", key);
			if (given == null)
				return (404, "Unknown scheduler key " + key, "text/plain");
			string guid = given.Length > 2 ? given[2] : "(unknown)";
			CloudSession session;
			string name = Practices.TryGetValue (guid, out session) ? session.PracticeName : null;
			string Enc (string s) => System.Net.WebUtility.HtmlEncode (s);
			return (200, "<html><body><h3>Online scheduling administration</h3><p>Practice: " + Enc (guid) + (string.IsNullOrEmpty (name) ? "" : " (" + Enc (name) + ")")
					+ "</p><p>Product: " + Enc (product) + "</p><p>Scheduler key: " + Enc (key) + "</p></body></html>", "text/html");
		}

		/// <summary> POST /standin/send, body practiceGuid NUL type NUL session (NUL arg)...: the reply, serialized </summary>
		internal static (int, string, string) Control (string body)
		{
			var f = body.Split ('\0');
			CloudSession session;
			if (!Practices.TryGetValue (f[0], out session))
				return (404, "Practice " + f[0] + " is not connected; connected: " + string.Join (", ", Practices.Keys), "text/plain");
			var req = FhMessage.MakeRequest (f[1]);
			req.SessionId = f[2];
			foreach (var arg in f.Skip (3))
				req.PushArg (arg);
			var res = session.Request (req);
			return res == null ? (504, "No reply from the practice", "text/plain") : (200, res.Serialize (), "text/plain");
		}
	}
}
