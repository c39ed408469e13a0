// Stands in for the plain web APIs the service and the plug-in call: the CPT code API (/cpt/billingcodes
// and its /categories, from data/cpt-*.json), the update server (/updates/<file>, from data/updates/) and
// the ICD-10 selector service (/icd10: RequestToken, a page to pick a code, RequestResults, over
// data/icd10-codes.txt).
using System;
using System.Collections.Concurrent;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using WebSocketSharp.Net;

namespace StandInServers
{
	static class WebApis
	{
		/// <summary> The key the CPT stand-in takes (setting CptKey) </summary>
		const string CptKey = "STANDIN-CPT-KEY";

		/// <summary> Search text and the chosen code (null until picked) of each ICD-10 selector token </summary>
		static readonly ConcurrentDictionary<string, Tuple<string, string[]>> Icd10Tokens = new ConcurrentDictionary<string, Tuple<string, string[]>> ();

		internal static (int, string) Cpt (string[] segs, string authorization)
		{
			if (authorization != "dralerex-auth " + CptKey)
				return (401, "{\"Message\":\"Authorization has been denied for this request.\"}");
			string file = segs.Last () == "categories" ? "cpt-categories.json" : "cpt-codes.json";
			return (200, JArray.Parse (File.ReadAllText (Path.Combine (Program.DataDir, file))).ToString (Formatting.None));
		}

		internal static (int, string, string) Update (string name, HttpListenerResponse rsp)
		{
			string path = Path.Combine (Program.DataDir, "updates", name);
			if (!File.Exists (path))
				return (404, "Not found", "text/plain");
			Program.Write (rsp, 200, File.ReadAllBytes (path), "application/octet-stream");
			return (200, null, null);
		}

		internal static (int, string, string) Icd10 (string[] segs, NameValueCollection query, string body)
		{
			switch (segs.Last ()) {
			case "RequestToken":
				var code = JObject.Parse (body)["OriginatingVocabularyList"]?[0]?["Code"];
				string token = Guid.NewGuid ().ToString ("N");
				Icd10Tokens[token] = Tuple.Create (code?.Type == JTokenType.String ? (string)code : "", (string[])null);
				return (200, JsonConvert.SerializeObject (new { Status = "1", StatusMessage = "OK", Token = token }), "application/json");

			case "RequestResults":
				Tuple<string, string[]> state;
				if (!Icd10Tokens.TryGetValue ((string)JObject.Parse (body)["Token"] ?? "", out state))
					return (400, "{\"Message\":\"Unknown token\"}", "application/json");
				var list = state.Item2 == null ? new object[0] : new object[] { new { Code = state.Item2[0], Description = state.Item2[1] } };
				return (200, JsonConvert.SerializeObject (new[] { new { ICD10List = list } }), "application/json");

			default:   // the page the plug-in shows: /icd10/?k=token[&q=search], /icd10/select?k=token&code=code
				string k = query["k"] ?? "";
				if (!Icd10Tokens.TryGetValue (k, out state))
					return (404, "Unknown token", "text/plain");
				var codes = File.ReadLines (Path.Combine (Program.DataDir, "icd10-codes.txt")).Where (l => !l.StartsWith ("#") && l.Contains ("\t"))
						.Select (l => l.Split ('\t')).ToArray ();
				if (segs.Last () == "select")
					Icd10Tokens[k] = state = Tuple.Create (state.Item1, codes.FirstOrDefault (c => c[0] == query["code"]));
				string search = query["q"] ?? state.Item1;
				var found = codes.Where (c => c[0].StartsWith (search, StringComparison.OrdinalIgnoreCase)
						|| c[1].IndexOf (search, StringComparison.OrdinalIgnoreCase) >= 0);
				string Enc (string s) => System.Net.WebUtility.HtmlEncode (s);
				string page = "<html><body><h3>ICD-10 lookup</h3><form action=\"/icd10/\"><input type=\"hidden\" name=\"k\" value=\"" + k + "\">"
						+ "<input name=\"q\" value=\"" + Enc (search) + "\"> <input type=\"submit\" value=\"Search\"></form>"
						+ "<p>Chosen: " + (state.Item2 == null ? "none" : Enc (state.Item2[0] + " " + state.Item2[1])) + "</p><ul>"
						+ string.Concat (found.Select (c => "<li><a href=\"/icd10/select?k=" + k + "&code=" + Uri.EscapeDataString (c[0]) + "\">"
								+ Enc (c[0]) + "</a> " + Enc (c[1]) + "</li>"))
						+ "</ul></body></html>";
				return (200, page, "text/html");
			}
		}
	}
}
