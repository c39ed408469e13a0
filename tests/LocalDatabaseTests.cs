using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using DallaLia;
using DallaLia.PelraLix;
using Xunit;

namespace Tests
{
	// LocalDatabase's rules on a real SQLite file. The file is the one of the Lytec core, set as the
	// service's core: <CommonApplicationData>/Lytec/Mobile.db; a file already there is put back afterwards.
	[Collection("Service statics")]
	public class LocalDatabaseTests : IDisposable
	{
		/// <summary>
		/// The core type selects the database file. The core object is created without running its
		/// constructor, and both statics are restored in Dispose.
		/// </summary>
		internal static readonly FieldInfo ImplField = typeof(DallaLia.PelraLix.PelraLix).GetField("_Impl", BindingFlags.NonPublic | BindingFlags.Static);
		static readonly FieldInfo DbVerCheckedField = typeof(LocalDatabase).GetField("DbVerChecked", BindingFlags.NonPublic | BindingFlags.Static);
		readonly object savedImpl = ImplField.GetValue(null);
		readonly object savedDbVerChecked = DbVerCheckedField.GetValue(null);
		readonly string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Lytec");
		readonly string file;
		readonly bool madeDir;

		public LocalDatabaseTests()
		{
			file = Path.Combine(dir, "Mobile.db");
			// The folder is deleted afterwards only when this test created it.
			madeDir = !Directory.Exists(dir);
			Directory.CreateDirectory(dir);
			if (File.Exists(file))
				File.Move(file, file + ".saved");
			ImplField.SetValue(null, FormatterServices.GetUninitializedObject(typeof(FhCoreLytec)));
			// This is emptied so the version check runs again on each test's fresh file.
			DbVerCheckedField.SetValue(null, new HashSet<string>(StringComparer.OrdinalIgnoreCase));
		}

		public void Dispose()
		{
			ImplField.SetValue(null, savedImpl);
			DbVerCheckedField.SetValue(null, savedDbVerChecked);
			File.Delete(file);
			if (File.Exists(file + ".saved"))
				File.Move(file + ".saved", file);
			if (madeDir)
				Directory.Delete(dir, true);
		}

		/// <summary>
		/// Raw bypasses LocalDatabase, so it neither creates nor converts the file.
		/// </summary>
		DbCon Raw() => new DbCon(new SQLiteConnection(), "Data Source=" + file + ";FailIfMissing=False");

		int Count(string sql)
		{
			using (var con = Raw())
			using (var s = con.NewStmt()) {
				s.Open(sql);
				// Queries passed to Count must name their count column n.
				return s.I("n");
			}
		}

		[Fact]
		public void AFreshFileIsCreatedAtTheLatestVersion()
		{
			// The first LocalDatabase call creates the file at version 5 with both CPT tables.
			// Keys match in any case.
			LocalDatabase.SetGT("Some.Key", "1");
			Assert.Equal("1", LocalDatabase.GetGT("some.KEY"));
			Assert.Equal("5", LocalDatabase.GetGT("db.ver"));
			Assert.Equal(2, Count("select count(*) n from sqlite_master where name in ('CPTCode', 'CPTCat')"));
			// a second product's file in the same process, as the Medisoft core reads its data folder
			string other = "Tests" + Guid.NewGuid().ToString("N"), otherDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), other);
			Directory.CreateDirectory(otherDir);
			try {
				Assert.Equal("5", LocalDatabase.GetGT(other, "db.ver"));
			} finally {
				// Pooled connections keep the file open, and the folder cannot be deleted until
				// they are cleared.
				SQLiteConnection.ClearAllPools();
				Directory.Delete(otherDir, true);
			}
		}

		[Fact]
		public void AnOlderFileIsConvertedToTheLatestVersion()
		{
			string systemKey = MobileApiKeyUtil.GenerateNewSystemApiKey(Guid.NewGuid().ToString(), 'M', true);
			string userKey = MobileApiKeyUtil.ConvertSystemToUserApiKey(systemKey);
			using (var con = Raw())
			using (var s = con.NewStmt()) {
				// This builds a version 2 file by hand. Converting it rewrites the system keys
				// inside the intake and charge keys to user keys, drops prod.name, keeps the fhcon
				// record, leaves no GTold table, and rebuilds CPTCode empty with 6 columns.
				s.Exec("create table GT (key text primary key collate nocase, val text)");
				s.Exec("create table CPTCode (Code text)");
				s.Exec("insert into CPTCode values ('99213')");
				s.AddPar("key", systemKey);
				s.Exec("insert into GT values ('db.ver', '2'), ('intake.7.' || @key, '1'), ('charge.8.' || @key, '1'), ('prod.name', 'Lytec'), ('fhcon.C:\\P', '{}')");
			}
			Assert.Equal("5", LocalDatabase.GetGT("db.ver"));
			Assert.Equal("1", LocalDatabase.GetGT("intake.7." + userKey));
			Assert.Equal("1", LocalDatabase.GetGT("charge.8." + userKey));
			Assert.Null(LocalDatabase.GetGT("intake.7." + systemKey));
			Assert.Null(LocalDatabase.GetGT("prod.name"));
			Assert.Equal("{}", LocalDatabase.GetGT("FHCON.c:\\p"));
			Assert.Equal(0, Count("select count(*) n from sqlite_master where name = 'GTold'"));
			Assert.Equal(0, Count("select count(*) n from CPTCode"));
			Assert.Equal(6, Count("select count(*) n from pragma_table_info('CPTCode')"));
			Assert.Equal(5, Count("select count(*) n from pragma_table_info('CPTCat')"));
		}

		[Fact]
		public void ReadWriteCfgRecWritesOnlyWhenTheRecordChanges()
		{
			LocalDatabase.ReadWriteCfgRec(@"C:\P1", rec => { });
			Assert.Null(LocalDatabase.GetGT(@"fhcon.C:\P1"));
			using (var con = Raw())
			using (var s = con.NewStmt()) {
				// The trigger counts inserts into GT. Two identical updates cause only one write,
				// and an unchanged default record causes none.
				s.Exec("create table Writes (n int)");
				s.Exec("create trigger GTWrite after insert on GT begin insert into Writes values (1); end");
			}
			LocalDatabase.ReadWriteCfgRec(@"C:\P1", rec => rec.PracticeGuid = "G1");
			LocalDatabase.ReadWriteCfgRec(@"C:\P1", rec => rec.PracticeGuid = "G1");
			Assert.Contains("\"PracticeGuid\":\"G1\"", LocalDatabase.GetGT(@"fhcon.C:\P1"));
			Assert.Equal(1, Count("select count(*) n from Writes"));
		}

		[Fact]
		public void GetConnectionsDropsRecordsWhosePracticeIsGone()
		{
			foreach (string path in new[] { @"C:\P1", @"C:\P2", @"C:\P3" })
				LocalDatabase.SetPracticeGuid(path, "G");
			// A Medisoft core reads its practices from MWDBList in its shared data folder; with none known it lists none.
			var medisoft = (FhCoreMedisoft)FormatterServices.GetUninitializedObject(typeof(FhCoreMedisoft));
			// An empty practice list drops nothing. Only a list that lacks a path drops that
			// path's record, here P2.
			Assert.Empty(LocalDatabase.GetConnections(medisoft));
			Assert.NotNull(LocalDatabase.GetGT(@"fhcon.C:\P2"));

			string dataDir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
			Directory.CreateDirectory(dataDir);
			try {
				using (var con = new DbCon(new SQLiteConnection(), "Data Source=" + Path.Combine(dataDir, "FreeTables.sqlite") + ";FailIfMissing=False"))
				using (var s = con.NewStmt()) {
					s.Exec("create table MWDBList ([Data Path] text)");
					s.Exec("insert into MWDBList values ('C:\\P1'), ('C:\\P3')");
				}
				typeof(FhCoreMedisoft).GetField("DataDir", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(medisoft, dataDir);
				var recs = LocalDatabase.GetConnections(medisoft);
				Assert.Equal(new[] { @"C:\P1", @"C:\P3" }, recs.Select(rec => rec.PracticeDbPath).OrderBy(path => path));
				Assert.Null(LocalDatabase.GetGT(@"fhcon.C:\P2"));
			} finally {
				Directory.Delete(dataDir, true);
			}
		}

		[Fact]
		public void CptCodesArePagedByEffectiveDate()
		{
			// This creates the tables at the latest version before rows are inserted by hand.
			LocalDatabase.GetGT("db.ver");
			using (var con = Raw())
			using (var s = con.NewStmt())
				s.Exec("insert into CPTCode values ('B', 0, 'Bee', 'Bee', 20240101, 99991231), ('A', 0, 'Ay', 'Ay bill', 20240101, 99991231), "
					+ "('A', 1, 'Ay HCPCS', 'Ay HCPCS bill', 20240101, 99991231), ('C', 0, 'Cee', 'Cee bill', 20240601, 99991231), ('D', 0, 'Dee', 'Dee bill', 20200101, 20240601)");
			var codes = new List<string>();
			// On the first date, D, whose end is that date, is left out, and C, whose start is
			// that date, is included. A bill text equal to the description reads as empty. On the
			// day before, the list is A, A, B, D, and skipping 2 leaves B and D.
			LocalDatabase.EnumCptCodes(new DateTime(2024, 6, 1), 0, 10, codes.Add);
			Assert.Equal(new[] { "A|Ay HCPCS|Ay HCPCS bill", "A|Ay|Ay bill", "B|Bee|", "C|Cee|Cee bill" }, codes);
			codes.Clear();
			LocalDatabase.EnumCptCodes(new DateTime(2024, 5, 31), 2, 5, codes.Add);
			Assert.Equal(new[] { "B|Bee|", "D|Dee|Dee bill" }, codes);
		}
	}
}
