extern alias plugin;
using System;
using System.Windows.Forms;
using DallaLia;
using PelraLix;
using Xunit;
using GuiBinder = plugin::LibCLR.GuiBinder;
using MemberAccess = plugin::LibCLR.MemberAccess;

// The service and the plug-in keep process-wide state (core, settings, RPC pipe, parameter marker): no test runs beside another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Messages cross the RPC pipe as strings, so everything the service relies on must survive
/// Serialize and Deserilize.
/// </summary>
public class FhMessageTests
{
	[Fact]
	public void RequestRoundTripsThroughTheWireFormat ()
	{
		var req = FhMessage.MakeRequest ("GET.SETTING").PushArg ("CptUrl").PushArg (42).PushArg (new[] { "a", "b" });
		req.SessionId = "sess";
		var back = FhMessage.Deserilize (req.Serialize ());
		// 'S' marks a request and 'R' marks a response.
		Assert.Equal ('S', back.Dir);
		Assert.Equal (req.Id, back.Id);
		Assert.Equal ("GET.SETTING", back.Type);
		Assert.Equal ("sess", back.SessionId);
		Assert.Equal ("CptUrl", back.GetArg<string> (0));
		Assert.Equal (42, back.GetArg<int> (1));
		Assert.Equal (new[] { "a", "b" }, back.GetArg<string[]> (2));
		// An index past the last argument gives back the default passed in.
		Assert.Equal ("none", back.GetArg (3, "none"));
		// Each new request takes a higher Id than the ones made before it.
		Assert.True (FhMessage.MakeRequest ("PING").Id > req.Id);
	}

	[Fact]
	public void ErrorCarriesTypeCodeMessageAndData ()
	{
		// Arguments after the format fill it in. Anything pushed afterwards becomes error data,
		// not message text.
		var err = FhMessage.MakeError (7, "P", "BADKEY", "Key {0} unknown", "K1").PushArg ("extra");
		var back = FhMessage.Deserilize (err.Serialize ());
		Assert.Equal ('R', back.Dir);
		Assert.Equal (7, back.Id);
		Assert.Equal ("P", back.ErrType);
		Assert.Equal ("BADKEY", back.ErrCode);
		Assert.Equal ("Key K1 unknown", back.ErrMessage);
		Assert.Equal (1, back.ErrDataCt);
		Assert.Equal ("extra", back.ErrData (0));
		Assert.Null (back.ErrData (1));
		// With no format arguments the message is kept as written, so braces do not throw.
		Assert.Equal ("{literal}", FhMessage.MakeError (1, "T", "X", "{literal}").ErrMessage);
		Assert.Null (FhMessage.MakeResponse ("OK", 1).ErrCode);
	}

	[Fact]
	public void SerializeRefusesTheSeparatorAndShortDataIsNoMessage ()
	{
		// '\0' separates the fields on the wire, so an argument holding it cannot be serialized.
		Assert.Throws<Exception> (() => FhMessage.MakeRequest ("X").PushArg ("a\0b").Serialize ());
		// Data too short to be a message yields null rather than an exception.
		Assert.Null (FhMessage.Deserilize ("1\0S\03"));
	}
}

public class FhConfigRecTests
{
	[Fact]
	public void ConNameListsTheSetKeysInOrder ()
	{
		var rec = new FhConfigRec (@"C:\db") { SchedApiKey = "s", MobileApiKey = "m" };
		// The keys follow the path in a fixed order, MOBILE before SCHED, whatever order they were
		// set in.
		Assert.Equal (@"C:\db|MOBILE:m|SCHED:s", rec.ConName);
		Assert.True (rec.HaveAnyApiKeys ());
		Assert.False (new FhConfigRec ("P").HaveAnyApiKeys ());
	}

	[Fact]
	public void SameConnectionComparesPathAndKeysOnlyIgnoringCase ()
	{
		// Only the path and the API keys count, compared without case. The template path and poll
		// interval do not.
		var a = new FhConfigRec (@"C:\DB") { DralanoApiKey = "KEY", TemplatePath = "x", HL7PollIntervalSecs = 5 };
		var b = new FhConfigRec (@"c:\db") { DralanoApiKey = "key" };
		Assert.True (a.SameConnection (b));
		b.DralerexPlusApiKey = "other";
		Assert.False (a.SameConnection (b));
	}

	[Fact]
	public void CloneIsADeepCopy ()
	{
		var a = new FhConfigRec (@"C:\db") { PracticeGuid = "g", MobileApiKey = "m", HL7SendPatients = true };
		var c = a.Clone ();
		Assert.NotSame (a, c);
		Assert.Equal (@"C:\db", c.PracticeDbPath);
		Assert.Equal ("g", c.PracticeGuid);
		Assert.True (c.HL7SendPatients);
		Assert.Equal (a.ConName, c.ConName);
	}
}

public class MobileApiKeyUtilTests
{
	[Fact]
	public void SystemAndUserKeysConvertBothWays ()
	{
		// The key is 22 characters long, starts with '$' and ends in '#' plus the upper-cased type
		// letter.
		string sys = MobileApiKeyUtil.GenerateNewSystemApiKey ("0f8fad5b-d9cb-469f-a165-70867728950e", 'm', true);
		Assert.Equal (22, sys.Length);
		Assert.StartsWith ("$", sys);
		Assert.EndsWith ("#M", sys);
		Assert.NotEqual ('T', sys[19]);
		string user = MobileApiKeyUtil.ConvertSystemToUserApiKey (sys);
		Assert.Equal (20, user.Length);
		Assert.Equal (sys, MobileApiKeyUtil.ConvertUserToSystemApiKey (user));
		// Passing false puts 'T' at index 19. A type letter of '1' gives an empty string.
		Assert.Equal ('T', MobileApiKeyUtil.GenerateNewSystemApiKey ("0f8fad5b-d9cb-469f-a165-70867728950e", 'm', false)[19]);
		Assert.Equal ("", MobileApiKeyUtil.GenerateNewSystemApiKey ("0f8fad5b-d9cb-469f-a165-70867728950e", '1', true));
	}

	[Fact]
	public void PinIsSixDigitsForAValidUserKeyOnly ()
	{
		string user = MobileApiKeyUtil.ConvertSystemToUserApiKey (MobileApiKeyUtil.GenerateNewSystemApiKey (Guid.NewGuid ().ToString (), 'M', true));
		// A valid user key gets a six-digit PIN even in lower case. An altered or malformed key
		// gets an empty string.
		Assert.Matches ("^[0-9]{6}$", MobileApiKeyUtil.GetPinForApiKey (user.ToLower ()));
		Assert.Equal ("", MobileApiKeyUtil.GetPinForApiKey ("not-a-key"));
		Assert.Equal ("", MobileApiKeyUtil.GetPinForApiKey (user.Substring (0, 4) + "1" + user.Substring (5)));
	}
}

public class GuiBinderTests
{
	/// <summary>
	/// Rec has one member of each kind the binder handles: field, property, readonly field, null
	/// string, DateTime, and a getter/setter method pair.
	/// </summary>
	public class Rec
	{
		public string Name = "";
		public bool Active;
		public int Count { get; set; }
		public readonly string Fixed = "ro";
		public string Note;
		public DateTime Due;
		int level = 5;
		public int Level () { return level; }
		public void Level (int val) { level = val; }
	}

	[Fact]
	public void LoadsAndSavesControlsNamedAfterMembers ()
	{
		using (var form = new Form ()) {
			var panel = new Panel ();
			var name = new TextBox { Name = "Name" };
			var active = new CheckBox { Name = "Active" };
			var count = new NumericUpDown { Name = "Count", Maximum = 100 };
			var fixd = new TextBox { Name = "Fixed" };
			var note = new Label { Name = "Note" };
			var due = new DateTimePicker { Name = "Due" };
			var level = new NumericUpDown { Name = "Level", Maximum = 100 };
			panel.Controls.AddRange (new Control[] { name, active, count, fixd, note, due, level });
			form.Controls.Add (panel);
			var rec = new Rec { Name = "Ann", Active = true, Count = 3 };
			// Controls are matched to members by Name, including controls nested in a panel.
			var binder = new GuiBinder (form, rec);
			binder.LoadCtls ();
			Assert.Equal ("Ann", name.Text);
			Assert.True (active.Checked);
			Assert.Equal (3, (int)count.Value);
			Assert.Equal ("ro", fixd.Text);
			// A null string, an unset date and a getter/setter method pair load too.
			Assert.Equal ("", note.Text);
			Assert.Equal (DateTime.Today, due.Value.Date);
			Assert.Equal (5, (int)level.Value);

			name.Text = "Bob";
			active.Checked = false;
			count.Value = 7;
			fixd.Text = "changed";
			level.Value = 8;
			// SaveCtls writes every control back, except into the readonly field, which keeps
			// "ro".
			Assert.True (binder.SaveCtls ());
			Assert.Equal ("Bob", rec.Name);
			Assert.False (rec.Active);
			Assert.Equal (7, rec.Count);
			Assert.Equal ("ro", rec.Fixed);
			Assert.Equal (8, rec.Level ());
			// MemberAccess treats the Level method pair as a single readable and writable member.
			MemberAccess.Set (rec, "Level", 9);
			Assert.Equal (9, MemberAccess.Get (rec, "Level"));

			// Loading another record rebinds the controls to it, and its null string shows as
			// empty.
			binder.LoadCtls (new Rec { Name = null });
			Assert.Equal ("", name.Text);
		}
	}

	[Fact]
	public void TransformsApplyOnLoadAndSave ()
	{
		using (var form = new Form ()) {
			var name = new TextBox { Name = "Name" };
			form.Controls.Add (name);
			var rec = new Rec { Name = "ann" };
			// Each transform applies to one control: the load transform runs on its way into the
			// control, the save transform on its way back to the record.
			var binder = new GuiBinder (form, rec)
				.SetLoadTransform (name, v => ((string)v).ToUpper ())
				.SetSaveTransform (name, v => ((string)v).ToLower ());
			binder.LoadCtls ();
			Assert.Equal ("ANN", name.Text);
			name.Text = "BOB";
			binder.SaveCtls ();
			Assert.Equal ("bob", rec.Name);
		}
	}
}
