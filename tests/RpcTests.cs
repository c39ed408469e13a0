extern alias plugin;
using System;
using System.IO;
using System.Reflection;
using System.Threading;
using Advantage.Data.Provider;
using DallaLia;
using DallaLia.PelraLix;
using Xunit;
using Client = plugin::LorvoNo.LorvoNo;
using FhMessage = plugin::PelraLix.FhMessage;

namespace Tests
{
	// The service's RPC pipe and dispatcher (PelraLix.ThreadMain), asked by the plug-in's client as the practice
	// program asks it, with a Medisoft core on a practice laid out in a temp folder.
	[Collection("Medisoft practice")]
	public class RpcTests
	{
		/// <summary>
		/// These static fields are shared with the configuration and local database tests, so each
		/// test saves them before swapping them and puts them back in the finally block.
		/// </summary>
		static readonly FieldInfo ConfigurationField = ConfigurationTests.ConfigurationField, ImplField = LocalDatabaseTests.ImplField;

		[Fact]
		public void ServiceAnswersOverThePipe()
		{
			string root = Path.Combine(Path.GetTempPath(), "rpc-" + Guid.NewGuid().ToString("N")), dataDir = Path.Combine(root, "Data"), dbPath = dataDir + @"\PRACTICE1";
			string localDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Medisoft");
			bool madeLocalDir = !Directory.Exists(localDir);
			string localDb = Path.Combine(localDir, "Mobile.db"), savedLocalDb = localDb + ".rpctests";
			if (File.Exists(localDb))
				File.Copy(localDb, savedLocalDb, true);		// the service's own store on this machine comes back afterwards
			Directory.CreateDirectory(Path.Combine(dataDir, "PRACTICE1"));
			Directory.CreateDirectory(localDir);
			MedisoftInstall.Program.Create(Path.Combine(dataDir, AdsConnection.FreeTablesFile), new[] { "create table MWDBList ([Data Path] char)" }, new[] { dbPath });
			MedisoftInstall.Program.Create(Path.Combine(dataDir, "PRACTICE1", "MWDDF.ADD"), MedisoftInstall.Program.PracticeTables);
			string cfg = Path.Combine(root, "DallaLia.exe.config");
			File.WriteAllText(cfg, "<configuration><appSettings><add key=\"FhCloudUrl\" value=\"wss://127.0.0.1:1/calveza\" /><add key=\"CptKey\" value=\"K1\" /></appSettings></configuration>");
			object savedImpl = ImplField.GetValue(null), savedCfg = ConfigurationField.GetValue(null);
			ImplField.SetValue(null, Activator.CreateInstance(typeof(FhCoreMedisoft), BindingFlags.NonPublic | BindingFlags.Instance, null, new object[] { dataDir, Path.Combine(root, "Bin"), "24.0.0.0", "REMOTE" }, null));
			ConfigurationField.SetValue(null, ConfigurationTests.OpenSettings(cfg));
			var service = new Thread(global::DallaLia.PelraLix.PelraLix.ThreadMain) { IsBackground = true };
			service.Start();
			try
			{
				FhMessage ping = null;
				// The pipe needs time to open after the thread starts. This allows up to 50 tries
				// 200 ms apart, about 10 s in all, and the sleep in the iterator also runs once
				// after a success.
				for (int i = 0; i < 50 && (ping == null || ping.Type != "OK"); i++, Thread.Sleep(200))
					ping = Client.SendReceiveRPC(".", FhMessage.MakeRequest("PING"));
				Assert.Equal("OK", ping.Type);

				var prod = Client.SendReceiveRPC(".", FhMessage.MakeRequest("GET.PROD.NAME"));
				Assert.Equal(new[] { "Medisoft", "24.0.0.0" }, prod.GetRawArgs());
				Assert.Equal("K1", Client.SendReceiveRPC(".", FhMessage.MakeRequest("GET.SETTING").PushArg("CptKey")).GetArg<string>(0));
				var cfgRec = Client.SendReceiveRPC(".", FhMessage.MakeRequest("FHCONFIG.LOAD").PushArg(dbPath)).GetArg<plugin::PelraLix.FhConfigRec>(0);
				Assert.Equal(dbPath, cfgRec.PracticeDbPath);
				// the form's record as it began holds an unset string
				var edited = cfgRec.Clone();
				var started = cfgRec.Clone();
				edited.HL7PollIntervalSecs = 45;
				started.TemplatePath = null;
				// FHCONFIG.SAVE takes the practice path, the edited record and the record as the
				// form started.
				Assert.Equal("OK", Client.SendReceiveRPC(".", FhMessage.MakeRequest("FHCONFIG.SAVE").PushArg(dbPath).PushArg(edited).PushArg(started)).Type);
				Assert.Equal(45, Client.SendReceiveRPC(".", FhMessage.MakeRequest("FHCONFIG.LOAD").PushArg(dbPath)).GetArg<plugin::PelraLix.FhConfigRec>(0).HL7PollIntervalSecs);

				var err = Client.SendReceiveRPC(".", FhMessage.MakeRequest("GET.SETTING").PushArg("NoSuchSetting"));
				// An unknown setting comes back as a response of type ERR, not as an exception in
				// the client.
				Assert.Equal(new[] { "ERR", "P", "Exception" }, new[] { err.Type, err.ErrType, err.ErrCode });
				var unknown = Client.SendReceiveRPC(".", FhMessage.MakeRequest("NO.SUCH.REQUEST"));
				Assert.Equal("ProcessRpcRequest - Unknown request 'NO.SUCH.REQUEST'", unknown.ErrMessage);
			}
			finally
			{
				// ThreadMain watches this flag to stop. The join is bounded so a hung service
				// cannot stall the run. The flag is cleared so later tests can start the service
				// again.
				global::DallaLia.DallaLia.Exiting = true;
				service.Join(15000);
				global::DallaLia.DallaLia.Exiting = false;
				ImplField.SetValue(null, savedImpl);
				ConfigurationField.SetValue(null, savedCfg);
				// Pooled SQLite connections keep their files open, and Directory.Delete would fail
				// on those files.
				System.Data.SQLite.SQLiteConnection.ClearAllPools();
				Directory.Delete(root, true);
				if (madeLocalDir)
					Directory.Delete(localDir, true);
				else if (File.Exists(savedLocalDb))
					File.Copy(savedLocalDb, localDb, true);
				else
					File.Delete(localDb);
				// This runs on every path, and File.Delete does nothing when the copy was never
				// made.
				File.Delete(savedLocalDb);
			}
		}
	}
}
