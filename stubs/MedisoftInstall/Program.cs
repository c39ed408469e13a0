// Stands in for a Medisoft installation: lays out what the service and the plug-in look for
// (FhCoreMedisoft.GetProductInfo, EnumSharedDbPractices, NewPracticeCon; CoreMedisoft of the plug-in):
// - HKLM (32-bit view) Software\Medisoft\24\Install: BINDESTINATIONDIRECTORY = <folder>/Bin, MEDIDATADIR = <folder>/Data
//   (Mono's emulated registry; as root it lives under /etc/mono/registry/LocalMachine);
// - <folder>/Bin/OHP.EXE (a copy of this program, file version 24.0.0.0) and <folder>/Bin/LastCon.cfg (Type=REMOTE);
// - <folder>/Data: the free table MWDBList listing each practice's [Data Path] (<folder>/Data\<practice>) and
//   SharedData.add (the plug-in's RGNPDS, empty);
// - <folder>/Data/<practice>/MWDDF.ADD: the Medisoft tables and columns the code reads and writes, empty.
// The files are SQLite databases as the Advantage stand-in (stubs/Advantage) opens them; existing ones are made anew.
// Run: mono MedisoftInstall.exe <folder> <practice>...
// The tests lay out their own practices in a temp folder with PracticeTables and Create.
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Reflection;
using Advantage.Data.Provider;
using Microsoft.Win32;

namespace MedisoftInstall {
	internal static class Program {
		private const string MajorVersion = "24";

		private static readonly string Address = "[Street 1] char, [Street 2] char, [City] char, [State] char, [Zip Code] char";
		private static readonly string Person = "[Last Name] char, [First Name] char, [Middle Name] char, [Middle Initial] char";

		// "{0}" in a column list stands for 1, 2 and 3.
		private static string ThreeOf(string columns) {
			return string.Join(", ", new[] { 1, 2, 3 }.Select(n => string.Format(columns, n)));
		}

		internal static readonly string[] PracticeTables = {
			"create table [system.dictionary] ([version_major] integer, [version_minor] integer)",
			"insert into [system.dictionary] values (" + MajorVersion + ", 0)",
			"create table MWSEC ([Code] char, [Name] char, [Password] char, [Access Level] integer, [Inactive] boolean, [MobilePIN] char)",
			"create table MWPRA ([Practice Name] char, " + Address + ", [Phone] char, [Email] char)",
			"create table MWOPT ([Case Default] integer, [Copay_Remainder] integer)",
			"create table MWPAT ([Chart Number] char, " + Person + ", [Suffix] char, " + Address + ", [Country] char, [Phone 1] char, [Phone 2] char, [Phone 3] char, [Email] char, [Date of Birth] date, [Sex] char, [Social Security Number] char, [Ethnicity] char, [Language] char, [Race] char, [Contact Name] char, [Contact Phone 1] char, [Contact Phone 2] char, [Employer] char, [Employment Status] char, [Patient Type] char, [EntityType] integer, [Inactive] boolean, [In Collections] boolean, [Date of Death] date, [Date Created] date, [Web Enabled] boolean, [Appointments Allowed] integer)",
			"create table MWCAS ([Case Number] integer primary key, [Chart Number] char, [Description] char, [Case Closed] boolean, [Guarantor] char, [Marital Status] char, [Assigned Provider] char, [Referring Provider] char, [Referral Source] char, [Employer] char, [Employment Status] char, [Copayment Amount] money, [Date Modified] timestamp, "
				+ ThreeOf("[Insurance Carrier #{0}] char, [Policy Number #{0}] char, [Group Number #{0}] char, [Group Name {0}] char, [Insured #{0}] char, [Insured Relationship #{0}] char, [Insured Relationship Code #{0}] char, [Policy #{0} Start Date] date, [Policy #{0} End Date] date") + ", "
				+ string.Join(", ", Enumerable.Range(1, 12).Select(n => string.Format(n <= 4 ? "[Diagnosis {0}] char" : "[Diagnosis_Code{0}] char", n))) + ")",
			"create table MWTRN ([Chart Number] char, [Case Number] integer, [Transaction Type] char, [Date From] date, [Procedure Code] char, [Modifier 1] char, [Modifier 2] char, [Modifier 3] char, [Modifier 4] char, [Units] double, [Attending Provider] char, [Facility] char, "
				+ "[Diagnosis 1] char, [Diagnosis 2] char, [Diagnosis 3] char, [Diagnosis 4] char, [Note] text, [Date Created] timestamp, [Date Modified] timestamp, [Amount] money, "
				+ ThreeOf("[Insurance {0} Amount Paid] money, [Insurance {0} Paid] boolean") + ", [Guarantor Amount Paid] money, [Attorney Amount Paid] money, [Adjustment Amount] money, [Copayment_Expected_Amount] money, [Copayment_Amount_Paid] money)",
			"create table MWINS ([Code] char, [Name] char, " + Address + ", [Phone] char)",
			"create table MWPHY ([Code] char, " + Person + ", [Credentials] char, " + Address + ", [Phone] char, [Cell] char, [Email] char, [Inactive] boolean)",
			"create table MWRPH ([Code] char, " + Person + ", [Credentials] char, " + Address + ", [Office] char, [Phone] char, [Cell] char, [Email] char)",
			"create table MWADD ([Code] char, [Name] char, [Type] char, " + Address + ", [Phone] char, [Inactive] boolean)",
			"create table MWDIA ([Code 1] char, [Description] char, [Inactive] boolean)",
			"create table MWPRO ([Code 1] char, [Description] char, [Default Modifier 1] char, [Default Modifier 2] char, [Default Modifier 3] char, [Default Modifier 4] char, [Default Units] integer, [Inactive] boolean)",
			"create table MWREV ([Code] char, [Description] char, [Inactive] boolean)",
			"create table MWEDI_ID ([ID] integer primary key, [ID Type] integer, [Code] char, [NPI] char, [Insurance Code] char, [Ins Category] char, [Facility Code] char)",
			"create table MWEVS14 ([ID] integer primary key, [EDITransactionID] integer, [Appointment ID] integer, [VerificationStatus] integer, [VerificationDetails] text, [BatchID] char, [Chart Number] char, [Insurance Code] char, [Provider Code] char, [Case Number] integer, [User_Code] char, [Date_Created] timestamp, [Date_Modified] timestamp)",
			"create table MWEDITransactions ([ID] integer primary key, [Status] char, [TransactionDate] timestamp, [TransactionDetails] text, [Request] text, [Response] text, [RawResponse] text)",
			"create table MWMPP ([MPPID] char, [ApptDate] date, [ApptTime] time, [User Code] char, [Chart Number] char, [Last Name] char, [First Name] char, [Middle Name] char, " + Address + ", [Country] char, [Phone 1] char, [Phone 2] char, [Phone 3] char, [EMail] char, [Date of Birth] date, [Sex] char, [Social Security Number] char, [Marital Status] char, [Ethnicity] char, [Language] char, [Race] char, [Assigned Provider] char, [Referring Provider] char, [Referral Source] char, "
				+ "[Employment Status] char, [Employer] char, [EMP Street 1] char, [EMP Street 2] char, [EMP City] char, [EMP State] char, [EMP Zip Code] char, [Self] char, [Guar Last Name] char, [Guar First Name] char, [Guar Middle Name] char, [Guar Street 1] char, [Guar Street 2] char, [Guar City] char, [Guar State] char, [Guar Zip Code] char, [Guar Country] char, [Guar Phone 1] char, [Guar Phone 2] char, [Guar Phone 3] char, [Contact Name] char, [Contact Phone 1] char, "
				+ ThreeOf("[INS{0} Name] char, [Insured Relationship #{0}] char, [INS{0} Last Name] char, [INS{0} First Name] char, [INS{0} Middle Name] char, [INS{0} Street 1] char, [INS{0} Street 2] char, [INS{0} City] char, [INS{0} State] char, [INS{0} Zip Code] char, [INS{0} Country] char") + ", [Web Request] boolean, [SignedForms] text, [IntakeData] text)",
			"create table OHAPP ([ID] integer primary key, [Date] date, [Start Time] time, [Length] integer, [Status] char, [Resource] integer, [Provider] char, [Chart Number] char, [Case Number] integer, [Name] char, [Procedure Code] char, [Color] integer, [Reason Code] char, [RepeatID] integer, [Phone] char, [Cell Phone] char, [Note] text, [Web Appointment] boolean, [Is Break] boolean, [ModifiedUser] char, [User Code] char, [Date Created] timestamp, [Date Modified] timestamp)",
			"create table OHRSN ([Code] char, [Description] char, [Default Appointment Color] integer, [Default Appointment Length] integer, [Web Enabled] boolean)",
			"create table OHRM ([Resource] integer, [Description] char)",
			"create table OHOPT ([Default Interval] integer, [Start Time] time, [End Time] time)",
			"create table OHWAI ([Name] char, [Note] text, [Reason] char, [Length] integer, [Provider] char, [Date Created] timestamp, [Date Modified] timestamp, [Color] integer, [Phone] char, [Case Number] integer, [Need Referral] boolean, [Status] char, [Web Request] boolean, [User Code] char)",
			"create table HL7Trigger ([ID] char, [HL7MsgType] integer, [EventType] integer, [CreateDt] timestamp, [CharID] char, [IntID] integer, [CaseID] integer, [TableType] integer, [Status] integer, [CreatedBy] char)"
		};

		private static int Main(string[] args) {
			if (args.Length < 2) {
				Console.Error.WriteLine("usage: mono MedisoftInstall.exe <folder> <practice>...");
				return 1;
			}
			string bin = Path.Combine(Path.GetFullPath(args[0]), "Bin"), data = Path.Combine(Path.GetFullPath(args[0]), "Data");
			Directory.CreateDirectory(bin);
			File.Copy(Assembly.GetEntryAssembly().Location, Path.Combine(bin, "OHP.EXE"), true);
			File.WriteAllText(Path.Combine(bin, "LastCon.cfg"), "Type=REMOTE\r\n");
			using (var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
			using (var install = hklm.CreateSubKey(@"Software\Medisoft\" + MajorVersion + @"\Install")) {
				install.SetValue("BINDESTINATIONDIRECTORY", bin);
				install.SetValue("MEDIDATADIR", data);
			}
			var practices = args.Skip(1).ToArray();
			// Medisoft's folder of common application data, where the service keeps its own Mobile.db.
			Directory.CreateDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Medisoft"));
			Directory.CreateDirectory(data);
			Create(Path.Combine(data, AdsConnection.FreeTablesFile), new[] { "create table MWDBList ([Data Path] char)" }, practices.Select(p => data + @"\" + p));
			Create(Path.Combine(data, "SharedData.add"), new[] { "create table RGNPDS ([Version] char, [Prefix] char, [Serial Number] char, [Upgrade From Serial Number] char)" });
			foreach (string practice in practices) {
				Directory.CreateDirectory(Path.Combine(data, practice));
				Create(Path.Combine(data, practice, "MWDDF.ADD"), PracticeTables);
			}
			Console.WriteLine("Medisoft {0} laid out in {1} with {2}", MajorVersion, Path.GetFullPath(args[0]), string.Join(", ", practices));
			return 0;
		}

		// A new SQLite file made by the statements; each of dataPaths (if given) becomes a row of MWDBList.
		internal static void Create(string file, string[] statements, IEnumerable<string> dataPaths = null) {
			foreach (string old in new[] { file, file + "-wal", file + "-shm" })
				File.Delete(old);
			using (var con = new SQLiteConnection("Data Source=" + file)) {
				con.Open();
				foreach (string sql in statements)
					using (var cmd = new SQLiteCommand(sql, con))
						cmd.ExecuteNonQuery();
				foreach (string path in dataPaths ?? new string[0])
					using (var cmd = new SQLiteCommand("insert into MWDBList values (@path)", con)) {
						cmd.Parameters.AddWithValue("@path", path);
						cmd.ExecuteNonQuery();
					}
			}
		}
	}
}
