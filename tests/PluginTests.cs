extern alias plugin;

using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;
using plugin::LorvoNo;
using plugin::LorvoNo.Forms;
using FhMessage = plugin::PelraLix.FhMessage;

namespace Tests
{
	// The presenters of the plug-in's forms, with a fake form and a fake service on the RPC pipe.
	// The pipe has one fixed name, so these run alone.
	[CollectionDefinition("Plug-in RPC pipe", DisableParallelization = true)]
	public class PluginRpcCollection { }

	[Collection("Plug-in RPC pipe")]
	public class PluginTests
	{
		static PluginTests()
		{
			// This global is set once for the whole class before any presenter is built.
			LorvoNo.SetGlobal("ProdName", "LYTEC");
		}

		/// <summary>
		/// The eligibility tests pass the transaction id in Args. It is looked up in FakeCore.Rows.
		/// </summary>
		static LorvoNo.FormContext Ctx(params string[] args) =>
			new LorvoNo.FormContext { Server = ".", DbPath = "db", Args = args };

		[Fact]
		public void CptLoadBuildsGroupTreeAndPlacesCodesInLeafRanges()
		{
			var form = new FakeForm();
			var presenter = new CPTLookupPresenter(form, Ctx());
			// Group rows are id|parent|from|to|desc, and code rows are code|desc|billdesc. The
			// leading false is the update-check flag. 50000 lies in no group's range.
			using (var rpc = new FakeRpc(req => req.Type == "GET.CPT.GROUPS"
					? Ok(req, false, "1||10000|19999|Skin", "2|1|10000|10999|Incision", "3|1|11000|11999|Excision", "4|9|90000|90999|Orphan")
					: Ok(req, "10060|Drain abscess|", "11100|Biopsy|Bx", "50000|Nowhere|")))
				presenter.Load(new DateTime(2024, 5, 1), true);

			// Group 4 names parent 9, which is not in the list, so it becomes a root.
			Assert.Equal(new[] { "Skin", "Orphan" }, presenter.RootGroups.Select(g => g.Desc));
			var skin = presenter.RootGroups[0];
			Assert.Equal(new[] { "Incision", "Excision" }, skin.Children.Cast<CPTLookupPresenter.CptGroup>().Select(g => g.Desc));
			var drain = (CPTLookupPresenter.CptCode)((CPTLookupPresenter.CptGroup)skin.Children[0]).Children.Single();
			// An empty bill description falls back to the description.
			Assert.Equal("Drain abscess", drain.BillDesc);
			Assert.Equal("Bx", ((CPTLookupPresenter.CptCode)((CPTLookupPresenter.CptGroup)skin.Children[1]).Children.Single()).BillDesc);
			// A group with no codes keeps null Children, not an empty array.
			Assert.Null(presenter.RootGroups[1].Children);
			// A false flag with rows: the codes are shown, with a warning after the refresh.
			Assert.Equal(1, form.Refreshes);
			Assert.Contains("unable to check for CPT code updates", form.Errors.Single());
		}

		[Fact]
		public void CptSearchNeedsEveryTermAndSearchesGroupsToo()
		{
			var form = new FakeForm();
			var presenter = new CPTLookupPresenter(form, Ctx());
			var group = new CPTLookupPresenter.CptGroup { CodeFrom = "11000", CodeTo = "11999", Desc = "Excision" };
			var biopsy = new CPTLookupPresenter.CptCode { Code = "11100", Desc = "Biopsy excision", Group = group };
			var drain = new CPTLookupPresenter.CptCode { Code = "11200", Desc = "Drain", Group = group };
			group.Children = new CPTLookupPresenter.CptNodeBase[] { biopsy, drain };
			presenter.RootGroups.Add(group);

			// DateTime.MinValue is the date of the codes not yet loaded, so nothing is asked of the service.
			presenter.OnSearch("EXCISION 11", DateTime.MinValue);
			// Terms match without regard to case, and every term must match. Drain has "11" in its
			// code but not "excision" in its own text, so its group's description does not count
			// for it.
			Assert.Equal(new CPTLookupPresenter.CptNodeBase[] { group, biopsy }, presenter.Matches.ToArray());

			presenter.OnSearch("excision zz", DateTime.MinValue);
			Assert.Empty(presenter.Matches);
			Assert.Equal("No matches found.", form.Infos.Single());
			// Each search refreshes the form once.
			Assert.Equal(2, form.Refreshes);
		}

		[Fact]
		public void CptResultsInSingleAndMultiSelect()
		{
			var form = new FakeForm();
			var core = new FakeCore();
			var presenter = new CPTLookupPresenter(form, Ctx("S")) { CoreImpl = core };
			var codes = new[]
			{
				new CPTLookupPresenter.CptCode { Code = "11100", Desc = "Biopsy", BillDesc = new string('b', 45) },
				new CPTLookupPresenter.CptCode { Code = "11200", Desc = "Drain", BillDesc = "Dr" },
			};

			// An empty selection gives a CANCEL response.
			Assert.Equal("CANCEL", presenter.MakeResult(new CPTLookupPresenter.CptCode[0]).ErrCode);

			var single = presenter.MakeResult(codes);
			// Single select returns code, bill description and description. The 45-character bill
			// description is cut to 40.
			Assert.Equal(new[] { "11100", new string('b', 40), "Biopsy" }, Enumerable.Range(0, single.ArgCount).Select(i => single.GetArg<string>(i)));

			presenter.IsMultiSelect = true;
			form.Defaults = new TransactionCodeDefaults { TypeOfService = "1", PlaceOfService = "11", RevenueCode = "", Taxable = true, Mod1 = "25" };
			var multi = presenter.MakeResult(codes);
			// Multi-select hands the codes to CoreImpl.ReturnCptRecords, and its return value 7
			// becomes argument 0.
			Assert.Equal(new[] { "11100|" + new string('b', 40) + "|Biopsy", "11200|Dr|Drain" }, core.Returned);
			Assert.Equal(7, multi.GetArg<int>(0));
			// The defaults follow in order. Taxable true is sent as "1", and the three values left
			// unset are sent as the string "null".
			Assert.Equal(new[] { "1", "11", "", "1", "25", "null", "null", "null" }, Enumerable.Range(1, multi.ArgCount - 1).Select(i => multi.GetArg<string>(i)));

			// A Medisoft practice (on the Advantage stand-in) keeps each selection under a new session, also once its results table exists.
			var root = Path.Combine(Path.GetTempPath(), "cpt-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(Path.Combine(root, "PRACTICE1"));
			MedisoftInstall.Program.Create(Path.Combine(root, "PRACTICE1", "MWDDF.ADD"), MedisoftInstall.Program.PracticeTables);
			presenter.CoreImpl = new CoreMedisoft(".", root + @"\PRACTICE1");
			try
			{
				using (new FakeRpc(req => Ok(req, Convert.ToBase64String(new byte[] { 0 }))))  // GET.HASH.FOR.KEY: an empty key
					Assert.Equal(new[] { "OK|1", "OK|2" }, new[] { presenter.MakeResult(codes), presenter.MakeResult(codes) }.Select(r => r.Type + "|" + r.GetArg<string>(0)));
			}
			finally
			{
				// Pooled SQLite connections keep the database file open, so clearing the pools
				// comes before the folder is deleted.
				SQLiteConnection.ClearAllPools();
				Directory.Delete(root, true);
			}
		}

		[Fact]
		public void EligibilityStatusTextsAndDetails()
		{
			// The literal columns complete a result row. The Response value has spaces around it
			// to show that it is trimmed.
			const string Columns = ", 11 ID, 5 EDITransactionID, 0 BatchID, 'C1' [Chart Number], '' [Insurance Code], '' [Provider Code], 0 [Appointment ID], '' User_Code, '' Date_Created, '' Date_Modified, '' TransactionDate, '' TransactionDetails, '' VerificationDetails, 'Doe' [Last Name], '' [First Name], '' [Middle Initial], ' resp ' Response";
			var core = new FakeCore();
			// Verification status 1 reads as "Active" and status -4 as "Parse Failed". The null
			// Request stays null.
			core.Rows[1] = "select 1 VerificationStatus, -4 Status, 'C9' [Case Number], null Request" + Columns;
			// The codes 7 and 9 read as "Unknown". This row has no Case Number column, so that key
			// is absent.
			core.Rows[2] = "select 7 VerificationStatus, 9 Status, 'ISA*00' Request" + Columns;
			var presenter1 = new EligibilityVerificationResultsPresenter(new FakeForm(), Ctx("1")) { CoreImpl = core };
			var presenter2 = new EligibilityVerificationResultsPresenter(new FakeForm(), Ctx("2")) { CoreImpl = core };

			var d1 = presenter1.GetRequestData(true).Details;
			Assert.Equal("Active", d1["Verification Status"]);
			Assert.Equal("Parse Failed", d1["Transaction Status"]);
			Assert.Equal("C9", d1["Case Number"]);
			Assert.Null(d1["Request"]);
			Assert.Equal("resp", d1["Response"]);

			var d2 = presenter2.GetRequestData(true);
			Assert.Null(d2.Url);
			Assert.Equal("Unknown", d2.Details["Verification Status"]);
			Assert.Equal("Unknown", d2.Details["Transaction Status"]);
			Assert.DoesNotContain("Case Number", d2.Details.AllKeys);
			Assert.Equal("ISA*00", d2.Details["Request"]);

			// Id 3 has no row, so its query returns nothing and GetRequestData throws.
			Assert.Throws<Exception>(() => new EligibilityVerificationResultsPresenter(new FakeForm(), Ctx("3")) { CoreImpl = core }.GetRequestData(true));
		}

		[Fact]
		public void IntakeTemplateLoadsAndSavesTheSameXml()
		{
			string stored = @"<MedicalHistoryTemplate><Name>Default</Name><Introduction>Hi &amp; welcome</Introduction><QuestionBlocks>
<QuestionBlock><DisplayText>General</DisplayText><Answers>
<Answer><DisplayText>Smoker?</DisplayText><FieldType>YesNo</FieldType><FieldLength></FieldLength><Values><Value></Value></Values></Answer>
<Answer><DisplayText>Notes</DisplayText><FieldType>Text</FieldType><FieldLength></FieldLength><Values><Value></Value></Values></Answer>
<Answer><DisplayText>Blood type</DisplayText><FieldType>PickList</FieldType><FieldLength></FieldLength><Values><Value>A</Value><Value>&lt;B&gt;</Value></Values></Answer>
</Answers></QuestionBlock></QuestionBlocks></MedicalHistoryTemplate>";
			var puts = 0;
			var refuse = false;
			// The service stores argument 1 of each PUT and returns the stored text on every call,
			// so a reload reads back what was saved.
			Func<FhMessage, FhMessage> service = req =>
			{
				if (req.Type == "PUT.MED.HISTORY.TEMPLATE" && refuse) return FhMessage.MakeError(req.Id, "P", "E", "refused");
				if (req.Type == "PUT.MED.HISTORY.TEMPLATE") { puts++; stored = req.GetArg<string>(1); }
				return Ok(req, stored);
			};
			// SectionText answers the add-section dialog. ConfirmAnswer false refuses to close
			// with unsaved edits.
			var form = new FakeForm { SectionText = "Family", ConfirmAnswer = false };
			var presenter = new IntakeMedHistoryPresenter(form, Ctx());
			using (new FakeRpc(service))
			{
				presenter.Load(false);
				presenter.OnOK();
				Assert.Equal(0, puts);  // nothing changed, nothing sent
				presenter.OnAddSection();
				refuse = true;
				form.Closed = null;
				presenter.OnOK();  // the server refuses: the error is shown, the form stays open with its edits
				Assert.Null(form.Closed);
				Assert.Contains("refused", form.Errors.Single());
				// The edits are still unsaved and the confirmation is refused, so closing is
				// blocked.
				Assert.False(presenter.OnClosing());
				refuse = false;
				presenter.OnOK();
			}
			Assert.Equal(1, puts);
			Assert.Equal(true, form.Closed);

			var reloaded = new IntakeMedHistoryPresenter(new FakeForm(), Ctx());
			using (new FakeRpc(service))
				reloaded.Load(false);
			// XML entities are unescaped on load.
			Assert.Equal("Hi & welcome", reloaded.IntroText);
			Assert.Equal(new[] { "General", "Family" }, reloaded.Sections.Select(s => s.SectionText));
			var questions = reloaded.Sections[0].Questions;
			Assert.Equal(new[] { "YesNo", "Text", "PickList" }, questions.Select(q => q.AnswerType.ToString()));
			// An empty FieldLength on a Text answer loads as 50.
			Assert.Equal(50, questions[1].AnswerLen);
			// A YesNo answer with only an empty Value has no choices.
			Assert.Null(questions[0].Choices);
			Assert.Equal(new[] { "A", "<B>" }, questions[2].Choices);
		}

		[Fact]
		public void IntakeSectionAndQuestionRules()
		{
			var form = new FakeForm();
			var presenter = new IntakeMedHistoryPresenter(form, Ctx());
			// With no changes, closing needs no confirmation.
			Assert.True(presenter.OnClosing());

			presenter.OnAddQuestion();
			Assert.Equal("Select a section first.", form.Errors.Last());
			presenter.OnAddSection();  // the dialog gave "": cancelled
			Assert.Empty(presenter.Sections);

			form.SectionText = "One";
			presenter.OnAddSection();
			form.SectionText = "Two";
			presenter.OnAddSection();
			// A new section is selected, with no question selected in it.
			Assert.Equal(1, presenter.SelectedSectionIx);
			Assert.Equal(-1, presenter.SelectedQuestionIx);

			// Each question is named from the count at edit time, which gives Q0 and then Q1.
			form.QuestionEditor = q => { q.QuestionText = "Q" + presenter.Sections[1].Questions.Count; return true; };
			presenter.OnAddQuestion();
			presenter.OnAddQuestion();
			Assert.Equal(1, presenter.SelectedQuestionIx);
			presenter.OnDeleteQuestion();  // the last one: the one before is selected
			Assert.Equal(new[] { "Q0" }, presenter.Sections[1].Questions.Select(q => q.QuestionText));
			Assert.Equal(0, presenter.SelectedQuestionIx);

			form.ConfirmAnswer = false;
			presenter.OnDeleteSection();
			Assert.Equal(2, presenter.Sections.Count);
			Assert.False(presenter.OnClosing());  // unsaved changes, not confirmed
			form.ConfirmAnswer = true;
			presenter.OnDeleteSection();
			Assert.Equal(new[] { "One" }, presenter.Sections.Select(s => s.SectionText));
			// Deleting section Two at index 1 moves the selection to index 0 and clears the
			// question selection.
			Assert.Equal(0, presenter.SelectedSectionIx);
			Assert.Equal(-1, presenter.SelectedQuestionIx);
		}

		[Fact]
		public void Icd10ResultParsing()
		{
			// One body is used per MakeResult call, in order.
			var bodies = new Queue<string>(new[]
			{
				@"[{""ICD10List"":[{""Code"":""A00.0"",""Description"":""Cholera""},{""Code"":""B01""}]}]",
				@"[{""ICD10List"":[]}]",
				@"[]",
			});
			var form = new FakeForm();
			// The URL is set before the presenter is built.
			LorvoNo.SetGlobal("config.ICD10SelectorUrl", "https://icd10.codelookup.example");
			var presenter = new ICD10LookupPresenter(form, Ctx());
			using (new FakeHttp("https://icd10.codelookup.example", req => bodies.Dequeue()))
			{
				var ok = presenter.MakeResult();
				Assert.Equal(new[] { "OK", "A00.0", "Cholera" }, new[] { ok.Type, ok.GetArg<string>(0), ok.GetArg<string>(1) });

				// An empty ICD10List returns null and shows an error.
				Assert.Null(presenter.MakeResult());
				Assert.Equal("Please select an ICD-10 code", form.Errors.Single());

				// An empty array comes back as an error response.
				Assert.Equal("Invalid response from server", presenter.MakeResult().ErrMessage);
			}
		}

		[Fact]
		public void CefUpdateStreamedAfterTheReplyIsUnpacked()
		{
			// The Medisoft resource for 24 is the stream sent after the reply.
			var zip = typeof(CefDistribution.CefDistribution).Assembly.GetManifestResourceStream(CefDistribution.CefDistribution.GetCefResourceName("Medisoft", 24));
			var tail = new byte[zip.Length];
			zip.Read(tail, 0, tail.Length);
			var data = Path.Combine(Path.GetTempPath(), "cef-test-" + Guid.NewGuid().ToString("N"));
			// The old value is restored in finally so that other tests keep the same environment.
			var oldData = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
			Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);  // the plug-in's browser folder is under LocalApplicationData
			try
			{
				// Any request other than GET.CEF throws, so an unexpected call fails the test.
				using (new FakeRpc(req => req.Type == "GET.CEF" ? Ok(req, 7) : throw new Exception(req.Type)) { Tail = tail })
					LorvoNo.InitializeCef(".");
				Assert.Equal(7, LorvoNo.GetCefVersion());
			}
			finally
			{
				Environment.SetEnvironmentVariable("XDG_DATA_HOME", oldData);
				if (Directory.Exists(data))
					Directory.Delete(data, true);
			}
		}

		/// <summary>
		/// The response carries the request's Id.
		/// </summary>
		static FhMessage Ok(FhMessage req, params object[] args)
		{
			var rsp = FhMessage.MakeResponse("OK", req.Id);
			foreach (var arg in args)
				rsp.PushArg(arg);
			return rsp;
		}
	}

	/// <summary>
	/// The default answers are a confirmation of true, "" for a section (which cancels), and false
	/// from the question editor (which also cancels).
	/// </summary>
	internal class FakeForm : CPTLookupPresenter.ICPTLookupForm, IntakeMedHistoryPresenter.IIntakeMedHistoryForm,
		EligibilityVerificationResultsPresenter.IEligibilityVerificationResultsForm, ICD10LookupPresenter.IICD10LookupForm
	{
		internal List<string> Errors = new List<string>(), Infos = new List<string>();
		internal bool ConfirmAnswer = true;
		internal string SectionText = "";
		internal Func<IntakeMedHistoryPresenter.Question, bool> QuestionEditor = q => false;
		internal TransactionCodeDefaults Defaults;
		internal int Refreshes;
		internal bool? Closed;

		public void EnableUI(bool enabled) { }
		public void ShowErrorDlg(string text) => Errors.Add(text);
		public void ShowInfoDlg(string text) => Infos.Add(text);
		public bool ShowConfirmDlg(string title, string text) => ConfirmAnswer;
		public void Refresh(bool preserveSelection) => Refreshes++;
		public TransactionCodeDefaults GetTransactionCodeDefaults() => Defaults;
		public void LoadModel(bool questionsOnly) { }
		public string EditSectionText(string currentText) => SectionText;
		public bool EditQuestion(IntakeMedHistoryPresenter.Question question) => QuestionEditor(question);
		public void Close(bool ok) => Closed = ok;
	}

	// Practice data: each eligibility transaction id is a query of literal values on SQLite.
	internal class FakeCore : CoreBase
	{
		internal Dictionary<int, string> Rows = new Dictionary<int, string>();
		internal List<string> Returned = new List<string>();

		internal FakeCore() : base(".", "db") { }

		internal override int IntakeMedHistoryMinVersion => 0;
		/// <summary>
		/// Every connection opens a fresh in-memory SQLite database.
		/// </summary>
		internal override plugin::DbCon NewPracticeCon() => new plugin::DbCon(new SQLiteConnection(), "Data Source=:memory:");
		internal override plugin::DbStmt GetEligibilityResultsData(plugin::DbCon con, int ediTransactionId)
		{
			var stmt = con.NewStmt(false);
			// An id with no entry gives a query that returns no rows.
			stmt.Open(Rows.ContainsKey(ediTransactionId) ? Rows[ediTransactionId] : "select 1 x where 0 = 1");
			return stmt;
		}
		internal override string GetEnterprisePracticeKey() => "key";
		internal override int ReturnCptRecords(IEnumerable<TransactionCode> codes)
		{
			foreach (var code in codes)
				Returned.Add(code.Code + "|" + code.ShortDesc + "|" + code.LongDesc);
			return 7;
		}
		internal override void EnumRevenueCodes(Action<string, string> func) => throw new NotImplementedException();
		internal override string[] GetCPTLookupSections() => throw new NotImplementedException();
		internal override RegistrationInfo GetRegistrationInfo(string dbPath, Version clientVersion, string serialNo) => throw new NotImplementedException();
		internal override string GetHashKeyCargo(bool shared) => throw new NotImplementedException();
	}

	// The service's end of the RPC pipe DallaLia.RPC: the client's version lines, then a length and a message each way.
	internal class FakeRpc : IDisposable
	{
		/// <summary>
		/// A maximum of one instance means a second FakeRpc cannot hold the name while this one
		/// does, so these tests share a collection that runs alone.
		/// </summary>
		readonly NamedPipeServerStream Pipe = new NamedPipeServerStream("DallaLia.RPC", PipeDirection.InOut, 1);
		readonly Func<FhMessage, FhMessage> Answer;
		readonly Thread Worker;
		volatile bool Done;
		internal byte[] Tail;

		internal FakeRpc(Func<FhMessage, FhMessage> answer)
		{
			Answer = answer;
			Worker = new Thread(Serve) { IsBackground = true };
			Worker.Start();
		}

		void Serve()
		{
			while (true)
			{
				Pipe.WaitForConnection();
				// Dispose sets Done before it connects, so the connection that wakes this loop
				// ends it.
				if (Done)
					return;
				var reader = new StreamReader(Pipe, Encoding.UTF8, false, 4096, true);
				var writer = new StreamWriter(Pipe, new UTF8Encoding(false), 4096, true);
				string line;
				// Lines that start with "*" are the client's version lines. The first line after
				// them is the message length.
				while ((line = reader.ReadLine()).StartsWith("*")) { }
				// The length counts characters, not bytes, so the body is read as characters.
				var buf = new char[int.Parse(line)];
				reader.ReadBlock(buf, 0, buf.Length);
				var reply = Answer(FhMessage.Deserilize(new string(buf))).Serialize();
				if (Tail != null)
				{
					// A stream after the reply, sent in the same write as the reply as a fast service's may arrive.
					var bytes = Encoding.UTF8.GetBytes(reply.Length + "\n" + reply + Tail.Length + "\n").Concat(Tail).ToArray();
					Pipe.Write(bytes, 0, bytes.Length);
					Pipe.Flush();
					// Disconnecting lets the next WaitForConnection accept a new client.
					Pipe.Disconnect();
					continue;
				}
				writer.WriteLine(reply.Length);
				writer.Write(reply);
				writer.Flush();
				Pipe.Disconnect();
			}
		}

		public void Dispose()
		{
			Done = true;
			// Connecting wakes the blocked WaitForConnection. Serve then sees Done and returns.
			using (var client = new NamedPipeClientStream(".", "DallaLia.RPC"))
				client.Connect(5000);
			// Wait for the worker to finish before disposing the pipe it uses.
			Worker.Join();
			Pipe.Dispose();
		}
	}

	// A web server on the loopback address that answers for a given https prefix.
	internal class FakeHttp : IDisposable, IWebRequestCreate
	{
		readonly HttpListener Listener = new HttpListener();
		readonly string Local;

		internal FakeHttp(string prefix, Func<string, string> answer)
		{
			// Port 0 gets a free port from the system. The probe is stopped so that HttpListener
			// can bind that port.
			var probe = new TcpListener(IPAddress.Loopback, 0);
			probe.Start();
			Local = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port;
			probe.Stop();
			Listener.Prefixes.Add(Local + "/");
			Listener.Start();
			// WebRequest.Create for the https prefix now calls Create below, which sends the
			// request to the local http listener with the same path and query.
			WebRequest.RegisterPrefix(prefix, this);
			new Thread(() =>
			{
				try
				{
					while (true)
					{
						var cx = Listener.GetContext();
						var body = Encoding.UTF8.GetBytes(answer(new StreamReader(cx.Request.InputStream).ReadToEnd()));
						cx.Response.OutputStream.Write(body, 0, body.Length);
						cx.Response.Close();
					}
				}
				catch (Exception) { }  // the listener was stopped
			}) { IsBackground = true }.Start();
		}

		public WebRequest Create(Uri uri) => WebRequest.CreateHttp(Local + uri.PathAndQuery);

		/// <summary>
		/// Stopping the listener makes GetContext throw, and that ends the serving thread.
		/// </summary>
		public void Dispose() => Listener.Stop();
	}
}
