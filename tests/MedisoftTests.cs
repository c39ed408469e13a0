using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Reflection;
using Advantage.Data.Provider;
using DallaLia.Model;
using DallaLia.PelraLix;
using ELLERA.Common.Models;
using Xunit;
using Mobile = ELLERA.Common.Models;

namespace Tests
{
   // The locks of the Advantage stand-in and DbStmt.ParamChar are shared by all connections.
   [CollectionDefinition("Medisoft practice", DisableParallelization = true)]
   public class MedisoftCollection { }

   // The Medisoft jobs through FhCoreMedisoft on the Advantage stand-in: a practice PRACTICE1 laid out in a temp
   // folder (as stubs/MedisoftInstall lays it out) with its practice and option rows; each test inserts its own rows.
   [Collection("Medisoft practice")]
   public class MedisoftTests : IDisposable
   {
      /// <summary>
      /// Each test gets a fresh folder, and Dispose deletes the whole folder.
      /// </summary>
      readonly string root = Path.Combine(Path.GetTempPath(), "medisoft-" + Guid.NewGuid().ToString("N"));
      readonly string dataDir, dbPath;
      readonly FhCoreMedisoft core;
      readonly FhConnection fhCon;

      public MedisoftTests()
      {
         dataDir = Path.Combine(root, "Data");
         dbPath = dataDir + @"\PRACTICE1";
         Directory.CreateDirectory(Path.Combine(dataDir, "PRACTICE1"));
         // The shared list names PRACTICE2 with a trailing backslash and no folder on disk. The
         // practice list returns it without the backslash.
         MedisoftInstall.Program.Create(Path.Combine(dataDir, AdsConnection.FreeTablesFile), new[] { "create table MWDBList ([Data Path] char)" }, new[] { dataDir + @"\PRACTICE2\", dbPath });
         MedisoftInstall.Program.Create(Path.Combine(dataDir, "PRACTICE1", "MWDDF.ADD"), MedisoftInstall.Program.PracticeTables);
         // The constructor is not public. Its arguments are the data folder, the program folder,
         // and two values passed as they stand.
         core = (FhCoreMedisoft)Activator.CreateInstance(typeof(FhCoreMedisoft), BindingFlags.NonPublic | BindingFlags.Instance, null, new object[] { dataDir, Path.Combine(root, "Bin"), "24", "REMOTE" }, null);
         fhCon = new FhConnection(core, new PelraLix.FhConfigRec(dbPath) { DralanoApiKey = "KEY1", HL7SendPatients = true, HL7SendAppointments = true });
         // SMIPA000 is inactive, so the "smi" search finds only SMIJO000. The scheduler test
         // depends on the OHOPT row.
         Sql("insert into MWPRA ([Practice Name]) values ('Lake Clinic')",
            "insert into OHOPT values (15, '08:00:00', '17:00:00')",
            "insert into MWOPT values (1, 0)",
            "insert into MWPHY ([Code], [Last Name], [First Name], [Inactive]) values ('DR1', 'Hale', 'Ann', 0)",
            "insert into MWPAT ([Chart Number], [Last Name], [First Name], [Date of Birth], [Sex], [Inactive]) values ('SMIJO000', 'Smith', 'John', '1980-02-03', 'Male', 0)",
            "insert into MWPAT ([Chart Number], [Last Name], [First Name], [Inactive]) values ('SMIPA000', 'Smithers', 'Paul', 1)");
      }

      public void Dispose()
      {
         fhCon.Dispose();
         // Pooled SQLite connections keep the practice file open, so they are cleared before the
         // folder is deleted.
         SQLiteConnection.ClearAllPools();
         Directory.Delete(root, true);
      }

      // Runs statements on the practice database, past the stand-in; gives the first column of the last one's first row.
      object Sql(params string[] statements)
      {
         object ret = null;
         // This opens the file directly, so none of the core's handling applies. Integers come
         // back as long, and a query with no rows gives null.
         using (var con = new SQLiteConnection("Data Source=" + Path.Combine(dataDir, "PRACTICE1", "MWDDF.ADD")))
         {
            con.Open();
            foreach (string sql in statements)
               using (var cmd = new SQLiteCommand(sql, con))
                  ret = cmd.ExecuteScalar();
         }
         return ret;
      }

      [Fact]
      public void PracticesAreTheDataPathsOfTheSharedList()
      {
         var practices = new List<string>();
         core.EnumSharedDbPractices(practices.Add);
         Assert.Equal(new[] { dbPath, dataDir + @"\PRACTICE2" }, practices);
      }

      [Fact]
      public void AppointmentIsCreatedFoundLockedUpdatedAndDeleted()
      {
         var ses = new FhConnection.MobileSession("ADMIN", null);
         fhCon.RegisterMobileSession("S1", ses);
         var appt = new Mobile.AppointmentInfo
         {
            StartDateTime = new DateTime(2025, 3, 4, 9, 30, 0), EndDateTime = new DateTime(2025, 3, 4, 10, 0, 0),
            Patient = new Mobile.PatientInfo { ChartId = "SMIJO000", LastName = "Smith", FirstName = "John" },
            ProviderCode = "DR1", Reason = "", AppointmentColor = new AppointmentColor(), ResourceId = "1"
         };
         int id = core.CreateAppointmentMobile(fhCon, ses, appt, "first");

         // The 08:00–17:00 window finds the 09:30–10:00 appointment. The window starting at 10:00
         // finds nothing, so an appointment ending at the window's start is not included.
         var found = core.QueryAppointmentsMobile(fhCon, new[] { "DR1" }, null, new DateTime(2025, 3, 4, 8, 0, 0), new DateTime(2025, 3, 4, 17, 0, 0));
         Assert.Equal(new[] { id }, found.Select(a => a.Id));
         Assert.Equal("SMIJO000", found[0].Patient.ChartId);
         Assert.Empty(core.QueryAppointmentsMobile(fhCon, null, null, new DateTime(2025, 3, 4, 10, 0, 0), new DateTime(2025, 3, 5, 17, 0, 0)));

         var locked = core.MobileLockAppointment(fhCon, "S1", id);
         Assert.Equal("first", locked.Item2);
         // While S1 holds the lock, another session gets LOCKED. Deletion is refused too, even for
         // ADMIN, the user of the lock's session.
         Assert.Equal("LOCKED", core.MobileLockAppointment(fhCon, "S2", id).Item2);
         Assert.Equal("LOCKED", core.DeleteAppointment(fhCon, id, "ADMIN"));

         appt.Id = id;
         // 30 minutes plus 15 gives a Length of 45, and the note is replaced. After the update,
         // the delete below is no longer refused.
         appt.EndDateTime = appt.EndDateTime.AddMinutes(15);
         core.UpdateAppointmentMobile(fhCon, ses, appt, "second");
         Assert.Equal("45 second", Sql("select [Length] || ' ' || [Note] from OHAPP"));
         Assert.Equal(1L, Sql("select count(*) from HL7Trigger where [IntID] = " + id));

         // An empty string means success. Once the appointment is deleted, both delete and lock
         // answer NOTFOUND.
         Assert.Equal("", core.DeleteAppointment(fhCon, id, "ADMIN"));
         Assert.Equal("NOTFOUND", core.DeleteAppointment(fhCon, id, "ADMIN"));
         Assert.Equal("NOTFOUND", core.MobileLockAppointment(fhCon, "S1", id).Item2);
      }

      [Fact]
      public void PatientIsSearchedReadAndCreatedWithTheNextChartNumber()
      {
         Assert.Equal(new[] { "SMIJO000" }, core.QueryPatientsMobile(fhCon, "smi").Select(p => p.ChartId.Trim()));

         // The chart number takes 3 letters of the last name and 2 of the first. SMIJO000 is
         // taken, so the next is SMIJO001. Chart numbers come back padded, hence the Trim.
         var created = core.CreatePatient(fhCon, new Mobile.PatientInfo { LastName = "Smith", FirstName = "Joan", DOB = new DateTime(1990, 5, 6) });
         Assert.Equal("SMIJO001", created.ChartId.Trim());

         // Without an open case the patient is read by chart number; with one, through the case.
         var pat = core.QueryPatientInfo(fhCon, "SMIJO001", true);
         Assert.Equal("Joan", pat.ContactInfo.FirstName);
         Assert.Equal(new DateTime(1990, 5, 6), pat.DOB);
         // Case 7 is open, so the insurance is read through its carrier, AET.
         Sql("insert into MWCAS ([Case Number], [Chart Number], [Case Closed], [Guarantor], [Insurance Carrier #1]) values (7, 'SMIJO000', 0, 'SMIJO000', 'AET')",
            "insert into MWINS ([Code], [Name]) values ('AET', 'Aetna')");
         pat = core.QueryPatientInfo(fhCon, "SMIJO000", true);
         Assert.Equal("Smith", pat.ContactInfo.LastName);
         Assert.Equal("Aetna", pat.Insurances.Single().Name);
      }

      [Fact]
      public void IntakeIsSavedForImport()
      {
         // The appointment supplies the intake's provider and date. The intake HTML names the
         // provider first name first.
         Sql("insert into OHAPP ([ID], [Date], [Start Time], [Provider], [Chart Number]) values (5, '2025-03-04', '09:30:00', 'DR1', 'SMIJO000')");
         core.SavePatientIntake(fhCon, new PatientIntake { ChartNumber = "SMIJO000", LastName = "Smith", FirstName = "John", AppointmentID = 5, Race1 = "", Race2 = "", Sex = "Male" }, false);
         Assert.Equal("SMIJO000|Smith|DR1|2025-03-04|0", Sql("select [Chart Number] || '|' || [Last Name] || '|' || [Assigned Provider] || '|' || [ApptDate] || '|' || [Web Request] from MWMPP"));
         Assert.Contains("<td>Ann Hale</td>", (string)Sql("select [IntakeData] from MWMPP"));
      }

      [Fact]
      public void ChargeIsPostedByTheProcedureOnTheOpenCase()
      {
         Assert.True(core.RunPracticeDbScripts(fhCon.LogTag, dbPath));
         // Case 4 is closed, so the charge goes on case 3. A diagnosis posts its ICD-10 code when
         // it has one, otherwise its ICD-9 code.
         Sql("insert into MWCAS ([Case Number], [Chart Number], [Case Closed]) values (3, 'SMIJO000', 0)",
            "insert into MWCAS ([Case Number], [Chart Number], [Case Closed]) values (4, 'SMIJO000', 1)");
         var charge = new ChargeInfo { ChartID = "SMIJO000", ProviderID = "DR1", ProcedureCode = "99213", DateFrom = new DateTime(2025, 3, 4), Units = 1, LastName = "Smith", FirstName = "John", AppointmentId = -1, BillingNote = "note" };
         charge.DiagnosisCodes.Add(new ChargeInfo.Diagnosis { Icd9Code = "461.9", Icd10Code = "J01.90" });
         charge.DiagnosisCodes.Add(new ChargeInfo.Diagnosis { Icd9Code = "780.6" });
         core.ImportTransaction(fhCon, charge, 1, false);
         Assert.Equal("SMIJO000|3|99213|2025-03-04|1.0|DR1|J01.90|780.6|note", Sql("select [Chart Number] || '|' || [Case Number] || '|' || [Procedure Code] || '|' || [Date From] || '|' || [Units] || '|' || [Attending Provider] || '|' || [Diagnosis 1] || '|' || [Diagnosis 2] || '|' || [Note] from MWTRN"));
      }

      [Fact]
      public void TriggerRowsBecomeAdtAndSiuMessages()
      {
         Assert.True(core.RunPracticeDbScripts(fhCon.LogTag, dbPath));
         // Before triggers.enabled is set, changes leave no trigger row, so the first row read
         // belongs to the second update.
         Sql("update MWPAT set [First Name] = 'Johnny' where [Chart Number] = 'SMIJO000'");   // triggers not enabled yet
         Sql("insert into MSLSVC_GT ([Key], [Val]) values ('triggers.enabled', '1')",
            "update MWPAT set [First Name] = 'John' where [Chart Number] = 'SMIJO000'",
            "insert into OHAPP ([ID], [Date], [Start Time], [Length], [Provider], [Chart Number], [Status], [User Code]) values (5, '2025-03-04', '09:30:00', 30, 'DR1', 'SMIJO000', '0', 'ADMIN')");

         var tr = core.GetNextTrigger(fhCon);
         Assert.Equal(TriggerRec.TableTypeEnum.Patient, tr.TableType);
         Assert.Equal(TriggerRec.ActionEnum.Update, tr.Action);
         var msg = core.CreateHL7ForTrigger(fhCon, tr);
         Assert.Equal("ADT^A08", msg.Get(0, 9, 1, 1) + "^" + msg.Get(0, 9, 2, 1));
         Assert.Equal("SMIJO000", msg.Get(msg.FindNextSeg("PID", 0), 3, 1, 1));
         // GetNextTrigger moves on only after the status is set, and once both rows are Sent it
         // returns null.
         core.SetTriggerStatus(fhCon, tr, TriggerRec.StatusEnum.Sent);

         tr = core.GetNextTrigger(fhCon);
         Assert.Equal(TriggerRec.ActionEnum.Insert, tr.Action);
         Assert.Equal("0", tr.Values["Status"].NewValue);
         msg = core.CreateHL7ForTrigger(fhCon, tr);
         Assert.Equal("SIU^S12", msg.Get(0, 9, 1, 1) + "^" + msg.Get(0, 9, 2, 1));
         core.SetTriggerStatus(fhCon, tr, TriggerRec.StatusEnum.Sent);
         Assert.Null(core.GetNextTrigger(fhCon));
      }

      [Fact]
      public void ScriptsRunOnceAndRecordTheirVersions()
      {
         Assert.True(core.RunPracticeDbScripts(fhCon.LogTag, dbPath));
         // Each script's version is recorded in MSLSVC_GT under ver. followed by the script name.
         Assert.Equal("ver.GT=0 ver.ImportTransaction=1 ver.Triggers=1", Sql("select group_concat(k, ' ') from (select trim([Key]) || '=' || [Val] k from MSLSVC_GT order by [Key])"));
         // A second run leaves the versioned scripts alone: the dropped trigger table is not made again.
         Sql("drop table MSLSVC_Trigger");
         Assert.True(core.RunPracticeDbScripts(fhCon.LogTag, dbPath));
         Assert.Equal(0L, Sql("select count(*) from sqlite_master where name = 'MSLSVC_Trigger'"));
         // A failing statement fails the run: set back to version 0, the trigger script meets its own triggers.
         Sql("update MSLSVC_GT set [Val] = '0' where [Key] = 'ver.Triggers'");
         Assert.False(core.RunPracticeDbScripts(fhCon.LogTag, dbPath));
      }

      [Fact]
      public void SchedulerOffersSlotsThatEndWithinTheDay()
      {
         // Hours 08:00-17:00 in 15-minute slots; on the first day DR1 is booked until 16:50.
         fhCon.Cfg.SchedApiKey = "SKEY";
         // The token lasts five minutes and is passed as the request's second argument. SKEY must
         // match strGUID.
         fhCon.RegisterSchedToken("T1", DateTime.Now.AddMinutes(5), "ADMIN");
         // 08:00 plus 530 minutes is 16:50. The last 15-minute slot that ends by 17:00 starts at
         // 16:45, and the booking overlaps it on the first day, so only the second day is listed,
         // with its last slot at 16:45.
         Sql("insert into OHAPP ([ID], [Date], [Start Time], [Length], [Status], [Provider]) values (5, '2025-03-04', '08:00:00', 530, '0', 'DR1')");
         var res = core.DispatchMessage(fhCon, global::PelraLix.FhMessage.MakeRequest("SCHED.GetAvailableAppointment")
            .PushArg("{\"strGUID\":\"SKEY\",\"strDate1\":\"2025-03-04\",\"strDate2\":\"2025-03-05\",\"strProvider\":\"DR1\",\"strReason\":\"\"}").PushArg("T1"));
         var day = Newtonsoft.Json.Linq.JObject.Parse(res.GetArg<string>(0))["strAvailability"].Single();
         Assert.Equal("2025-03-05", (string)day["strDate"]);
         Assert.Equal("16:45", (string)day["strTime"].Last());
      }
   }
}
