/*
 * Talks to the ICD-10 selector web service for ICD10LookupForm. GetDisplayUrl posts a token
 * request seeded from the form's arguments and returns the page address carrying that token.
 * MakeResult later posts the same token to fetch the user's selection. Token is the state the two
 * share, so GetDisplayUrl must succeed before MakeResult can return a code.
 */
using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using System.Net;

namespace LorvoNo.Forms
{
internal class ICD10LookupPresenter
{
	internal interface IICD10LookupForm
	{
		// View
		void ShowErrorDlg (string message);
	}

	internal CoreBase		CoreImpl;

	private FormContext		Ctx;
	private IICD10LookupForm Form;

	private string Token;

	// The selector's address comes from the service's settings (ICD10SelectorUrl).
	private string			UrlBase		{ get { return LorvoNo.GetSetting (Ctx.Server, "ICD10SelectorUrl"); } }
	private const string	AppKey		= "YOUR-APPLICATION-KEY";

	internal ICD10LookupPresenter (IICD10LookupForm form, FormContext ctx)
	{
		this.Form		= form;
		this.Ctx		= ctx;
		this.CoreImpl	= LorvoNo.GetCoreImpl (this.Ctx.Server, this.Ctx.DbPath);
	}

	// Form management
	internal string GetDisplayUrl ()
	{
		// Missing or null arguments count as empty.
		var name1	= (Ctx.Args.Length > 0) ? (Ctx.Args [0] ?? "").Trim () : "";
		var name2	= (Ctx.Args.Length > 1) ? (Ctx.Args [1] ?? "").Trim () : "";

		// The second argument takes precedence. Args ["A01", "B"] gives mode 10 with "B", ["A01"]
		// gives mode 9 with "A01", and no non-empty argument gives mode 0 with a null Code.
		int dispMode =
				(name2 != "") ? 10 :
				(name1 != "") ?  9 : 0;

		string query;
		string initText;
		switch (dispMode)
		{
		case 9:
			initText = name1.Trim ();
			// JsonConvert.ToString with '\'' as delimiter writes the text as a quoted, escaped
			// literal matching the template's single-quoted style; the braces are doubled for
			// string.Format.
			query = 
					string.Format (@"{{
				'ApplicationKey': '{0}'
			, 'OriginatingVocabularyList': [{{'Code': {1}, 'CodeType': 1}}]
			}}",
					AppKey, Newtonsoft.Json.JsonConvert.ToString (initText, '\''));
			break;

		case 10:
			initText = name2.Trim ();
			query = 
					string.Format (@"{{
				'ApplicationKey': '{0}'
			, 'OriginatingVocabularyList': [{{'Code': {1}, 'CodeType': 3}}]
			}}",
					AppKey, Newtonsoft.Json.JsonConvert.ToString (initText, '\''));
			break;

		default:
			initText = null;
			query = 
					string.Format (@"{{
				'ApplicationKey': '{0}'
			, 'OriginatingVocabularyList': [{{'Code': null}}]
			}}",
					AppKey);
			break;
		}

		string bodyText = DallaLia.Util.GetWebResponseBody (DallaLia.Util.HttpCall (UrlBase + "/API/Selector/RequestToken",
				query, new string [] { "Content-Type", "text/json" }));

		var jo = JObject.Parse (bodyText);

		// Status is read as a string and only "1" counts as success. Otherwise the raw body goes
		// to the server log and the exception reaches the form's error handler.
		string status = (string) jo ["Status"];
		if (status != "1")
		{
			LorvoNo.ServerLogError (Ctx.Server, "RequestToken -> " + bodyText);

			throw new Exception (string.Format ("RequestToken returned status '{0}' ({1})",
					status, (string) jo ["StatusMessage"]));
		}

		Token = (string) jo ["Token"];

		return UrlBase + "/?k=" + Token;
	}

	internal PelraLix.FhMessage MakeResult ()
	{
		string bodyText = null;

		try
		{
			string query = string.Format (@"{{'Token': '{0}'}}", Token);
			HttpWebResponse rsp = DallaLia.Util.HttpCall (UrlBase + "/API/Selector/RequestResults",
					query, new string [] { "Content-Type", "text/json" });
			bodyText = DallaLia.Util.GetWebResponseBody (rsp);
			// A non-OK status throws with the body, so the message reaches the caller as an error
			// result.
			if (rsp.StatusCode != HttpStatusCode.OK)
				throw new Exception ("RequestResults call failed: " + bodyText);

			// Expects an array whose first element holds ICD10List; a missing list or Code is
			// treated as an invalid response.
			var JaRoot = JArray.Parse (bodyText);
			if (JaRoot.Count == 0)
				throw new Exception ("Invalid response from server");

			var Ja = (JArray) JaRoot [0] ["ICD10List"];
			if (Ja == null)
				throw new Exception ("Invalid response from server");

			// An empty list means nothing was selected: the user is told, and null keeps the form
			// open.
			if (Ja.Count == 0)
			{
				this.Form.ShowErrorDlg ("Please select an ICD-10 code");
				return null;
			}

			// Only the first selected entry is used, and a missing description becomes an empty
			// string.
			var JtEntry = Ja [0];
			string code = (string) JtEntry ["Code"];
			if (code == null)
				throw new Exception ("Invalid response from server");

			string desc = (string) JtEntry ["Description"] ?? "";

			return PelraLix.FhMessage.MakeResponse ("OK", -1L /* not a patient request */)
					.PushArg (code)
					.PushArg (desc);
		}
		catch (Exception ex)
		{
			// Every failure, parse errors included, is returned as an error message carrying the
			// exception type name and text instead of being thrown.
			return PelraLix.FhMessage.MakeError (-1L, "P", ex.GetType ().Name, ex.Message);
		}
	}
}
}
