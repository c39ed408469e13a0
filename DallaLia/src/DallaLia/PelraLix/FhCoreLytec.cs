/*
 * Connects a scheduling and patient front end, including a mobile app, to a practice database on
 * SQL Server. Appointment methods read rows, lock a row for editing, then create, update or delete
 * it; they keep slot numbers per resource and time and write an audit trail row for each change.
 * Patient methods search patients, load detail and intake forms, create patients and queue intake
 * data. Lookup methods list providers, resources, facilities, reasons and codes, and HL7 helpers
 * map stored codes to HL7 values. MobileApptStatusMap, the PendingPatientFieldLen cache and each
 * mobile session's RecordLocks are shared. An edit must start with MobileLockAppointment in the
 * same session, followed by UpdateAppointmentMobile or MobileUnlockAppointment.
 */
using DallaLia.Model;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using CrossProduct.Core;

namespace DallaLia.PelraLix
{
	/// <summary>
	/// Most public members override FhCoreBase. Private builder methods append column lists to
	/// StringBuilder queries, and the Load…Rec readers then read those columns by name. Any alias
	/// written in a builder must match the name its reader asks for, or the read fails at run time.
	/// </summary>
	class FhCoreLytec : FhCoreBase
	{
		/// <summary>
		/// Builds an appointment from the current row of s. The row must hold the columns from
		/// AddAppointmentInfoFields, and also the patient columns from AddPatientInfoFields when
		/// the row has a chart number. loadChargesSent adds flags from the local database, keyed by
		/// the mobile API key. The list query passes false, so it makes no per-row call to the
		/// local database.
		/// </summary>
		private ELLERA.Common.Models.AppointmentInfo LoadAppointmentInfoRec(DbStmt s, FhConnection fhCon, bool loadChargesSent)
		{
			ELLERA.Common.Models.AppointmentInfo appt = new ELLERA.Common.Models.AppointmentInfo()
			{
				Id = s.I("Unique ID"),
				Reason = s.S("Reason Description"),
				ProviderCode = s.S("Provider"),
			};

			// The date and time are stored in separate columns. The start takes the date part of
			// one and the hour, minute and second of the other. A time of 09:05:00 becomes "<short
			// date> 09:05:00", which is then parsed back. ToShortDateString and DateTime.Parse
			// both use the current culture, so the two steps agree.
			DateTime apptDate = s.T("Appt Date");
			DateTime apptTime = s.T("Appt Time");
			int len = s.I("Length");
			appt.StartDateTime = DateTime.Parse(string.Format("{0} {1:D2}:{2:D2}:{3:D2}", apptDate.ToShortDateString(), apptTime.Hour, apptTime.Minute, apptTime.Second));
			// A stored length of 0 falls back to the resource's Base interval, read through the
			// ResourceInterval alias. For example, a length of 0, a Base of 15 and a start of
			// 10:00 give an end of 10:15.
			if (len == 0)
				len = s.I("ResourceInterval");
			// The end is the start plus the length, so a length that carries past midnight ends on
			// the next day.
			appt.EndDateTime = appt.StartDateTime.AddMinutes(len);

			// DbToPhone returns "" for a blank phone mask, so an empty home phone falls through to
			// the work phone. The work extension follows a comma: a work phone "(123) 456-7890"
			// with extension "12" gives "(123) 456-7890,12".
			string apptPhone = DbToPhone(s.S("Appt Home Phone"));
			if (apptPhone == "")
			{
				apptPhone = DbToPhone(s.S("Appt Work Phone"));
				var ext = s.S("Appt Work Extension");
				if (!string.IsNullOrEmpty(ext))
					apptPhone += "," + ext;
			}

			bool hasPhone = (apptPhone != "");
			// An appointment counts as a patient appointment only when its chart number is
			// non-empty. The patient fields come from the same joined row. Otherwise the
			// appointment's own text, such as a blocked-time title, becomes its description.
			bool isPatientAppt = (s.S("Chart Number", "") != "");
			if (isPatientAppt)
				appt.Patient = LoadPatientInfoRec(s);
			else
				appt.AppointmentDescription = s.S("Appointment");
			if (hasPhone)
				appt.AppointmentPhone = apptPhone;

			// A stored background of 0 is read as no color and shown as white (255, 255, 255). A
			// text color of 0 is passed on unchanged.
			int bgColor = s.I("Background Color", 0);
			if (bgColor == 0)
				appt.AppointmentColor = new ELLERA.Common.Models.AppointmentColor() { Red = 255, Green = 255, Blue = 255 };
			else
				appt.AppointmentColor = new ELLERA.Common.Models.AppointmentColor() { RGB = bgColor };
			appt.ResourceId = s.S("Resource");

			int textColor = s.I("Text Color", 0);
			appt.AppointmentTextColor = new ELLERA.Common.Models.AppointmentColor() { RGB = textColor };

			// Reverse lookup from the stored code to the mobile status. The first pair with that
			// code wins. A code missing from the map, such as -1 or a null read as 0, falls back
			// to Unconfirmed_Pending.
			var statusPair = MobileApptStatusMap.FirstOrDefault(p => p.Item2 == s.I("Status", 0));
			appt.AppointmentStatus = statusPair == null ? ELLERA.Common.Models.AppointmentStatusEnum.Unconfirmed_Pending : statusPair.Item1;
			appt.IsRepeating = (s.I("RepeatID", 0) != 0);
			appt.CopayAmount = s.D("Patient Copay", 0);
			// VerificationStatus comes from the correlated subquery that takes the newest
			// eligibility row. When the appointment has no such row the value is -3, which is cast
			// straight to the enum.
			appt.EligibilityStatus = (ELLERA.Common.Models.EligibilityStatusEnum)s.I("VerificationStatus", -3);
			// Only the single-appointment paths ask for these flags. The local database call takes
			// an array, so the one appointment is wrapped in a one-element array.
			if(loadChargesSent)
				LocalDatabase.LoadAppointmentFlags(fhCon.Cfg.MobileApiKey, new ELLERA.Common.Models.AppointmentInfo[] { appt });

			return appt;
		}

		/// <summary>
		/// These item IDs go into the Item column of Audit Trail. AuditLog also looks them up in
		/// Audit Activity to decide whether that kind of change is logged at all.
		/// </summary>
		private const int ATI_APPOINTMENT_ADD = 22;
		private const int ATI_APPOINTMENT_MODIFY = 23;
		private const int ATI_APPOINTMENT_DELETE = 24;

		/// <summary>
		/// The numeric values are written to the Location column of Audit Trail, so they must keep
		/// their numbers. Appointment changes in this class all use ATL_SCHEDULE_APPOINTMENTS_20XX.
		/// </summary>
		public enum AuditTrailLocation_Enum_20XX
		{
			ATL_PATIENTS_20XX = 0,					//!< Loaction = Patient Lookup Dialog
			ATL_TRANSACTION_CODES_20XX = 1,			//!< Loaction = Transaction Code Lookup Dialog
			ATL_CHARGES_AND_PAYMENTS_20XX = 2,		//!< Loaction = Charges and Payments Dialog
			ATL_APPLY_ITEM_PAYMENT_20XX = 3,		//!< Loaction = Apply Item Payment Dialog
			ATL_APPLY_INSURANCE_PAYMENT_20XX = 4,	//!< Loaction = Apply Insurance Payment Dialog
			ATL_MANAGED_CARE_PAYMENTS_20XX = 5,		//!< Loaction = Managed Care Payments Log
			ATL_BILLING_20XX = 6,					//!< Loaction = Billing Tab
			ATL_SCHEDULE_APPOINTMENTS_20XX = 7,		//!< Loaction = Schedule Appointments
			ATL_ELECTRONIC_CLAIMS_20XX = 8,			//!< Loaction = Electronic Claims Dialog
			ATL_ACTIVITIES_20XX = 9,				//!< Loaction = Activities Tab
			ATL_CREDIT_CARD_20XX = 10,				//!< Loaction = Credit Card Dialog
			ATL_POST_20XX = 11,						//!< Loaction = Post Dialog
			ATL_REPORTS_20XX = 12,					//!< Loaction = Reports Dialog
			ATL_APPLY_PATIENT_PAYMENT_20XX = 13,	//!< Loaction = Apply Patient Payment Dialog
			ATL_FEE_SCHEDULES_20XX = 14,			//!< Loaction = Fee Schedules
			ATL_SMALL_BALANCE_WRITE_OFF_20XX = 15,	//!< Loaction = Small Balance Write Off Dialog
			ATL_LOOKUP_DIALOGS_20XX = 16,			//!< Loaction = Lookup Dialogs
			ATL_FEE_SCHEDULES_TYPES_20XX = 17,		//!< Loaction = Fee Schedules Types
			ATL_PREPAYMENTS_20XX = 18,				//!< Loaction = Prepayments
			ATL_CLAIMS_MANAGEMENT_20XX = 19,		//!< Loaction = Claims Management
			ATL_MANUAL_ARRA_AUDIT_20XX = 20,		//!< Loaction = Manual ARRA Audit
			ATL_PRINT_INSURANCE_CLAIMS_20XX = 21,	//!< Loaction = Print Insurance Claims
			ATL_PRINT_STATEMENTS_20XX = 22,			//!< Loaction = Print Statements
			ATL_MOVE_PATIENT_CREDIT = 23,			//!< Loaction = Move Patient Credit
		};

		/// <summary>
		/// Writes one Audit Trail row, subject to two gates: the practice-wide Enable Audit Trail
		/// flag, then the per-item Log flag. It opens its own connection, so the row is written
		/// outside any transaction the caller holds, including the one open in
		/// CreateAppointmentMobile.
		/// </summary>
		public void AuditLog(FhConnection fhCon, string user, string chartNo, int billing, int item, AuditTrailLocation_Enum_20XX location, string description)
		{
			using (var con = NewPracticeCon(fhCon))
			using (var s = con.NewStmt())
			{
				// No Practice row, or a flag of 0, means no auditing at all.
				if(!s.Open("select [Enable Audit Trail] from [Practice]") || s.I("Enable Audit Trail", 0) == 0)
					return;
				s.AddPar("item", item);
				// Only an existing Audit Activity row with Log = 0 stops the write. When the item
				// has no row there, the entry is still written.
				if (s.Open("select [Log] from [Audit Activity] where [Audit ID] = @item") && s.I("Log") == 0)
					return;

				// Ranges is always written as an empty string. billing is passed as 0 by every
				// appointment caller.
				s.AddPars("user", user, "location", location, "item", item, "chartNo", chartNo, "billing", billing, "desc", description);
				// The new id is max+1, taken inside the insert. The lock hints hold the table's range
				// until the insert ends, so two writers at the same moment can't compute the same id.
				s.Exec(@"insert into [Audit Trail] ([Unique ID], [Audited User], [Audit Date], [Location], [Item], [Chart Number], [Billing], [Description], [Ranges])
values((select isnull(max([Unique Id]), 0) + 1 from [Audit Trail] with(updlock, holdlock)), @user, getdate(), @location, @item, @chartNo, @billing, @desc, '')");
			}
		}

		/// <summary>
		/// Statuses 6 through 9 are inactive and every other value is active. A null status is
		/// active too, because null differs from each constant. For example, "4" is active and "7"
		/// is not.
		/// </summary>
		bool IsActiveApptStatus(string status)
		{ 
			return (status != LT_MISSED && status != LT_CANCEL && status != LT_RESCHEDULED && status != LT_RECALL);
		}

		/// <summary>
		/// Each pair is a mobile status and its database status code. Lookups run in both
		/// directions with FirstOrDefault, so the first match wins. Database code 9 reads as
		/// Unconfirmed_Pending; writing Unconfirmed_Pending stores 0, because the entry for 0 comes
		/// first, except where an edit keeps the stored 9 that already reads as that status.
		/// </summary>
		static List<Tuple<ELLERA.Common.Models.AppointmentStatusEnum, int>> MobileApptStatusMap = new List<Tuple<ELLERA.Common.Models.AppointmentStatusEnum, int>>()
		{
			new Tuple<ELLERA.Common.Models.AppointmentStatusEnum,int>(ELLERA.Common.Models.AppointmentStatusEnum.Unconfirmed_Pending, 0),
			new Tuple<ELLERA.Common.Models.AppointmentStatusEnum,int>(ELLERA.Common.Models.AppointmentStatusEnum.Confirmed, 1),
			new Tuple<ELLERA.Common.Models.AppointmentStatusEnum,int>(ELLERA.Common.Models.AppointmentStatusEnum.CheckedIn_Waiting, 2),
			new Tuple<ELLERA.Common.Models.AppointmentStatusEnum,int>(ELLERA.Common.Models.AppointmentStatusEnum.BeingSeen, 3),
			new Tuple<ELLERA.Common.Models.AppointmentStatusEnum,int>(ELLERA.Common.Models.AppointmentStatusEnum.CheckedOut_Completed, 4),
			new Tuple<ELLERA.Common.Models.AppointmentStatusEnum,int>(ELLERA.Common.Models.AppointmentStatusEnum.Late, 5),
			new Tuple<ELLERA.Common.Models.AppointmentStatusEnum,int>(ELLERA.Common.Models.AppointmentStatusEnum.Missed, 6),
			new Tuple<ELLERA.Common.Models.AppointmentStatusEnum,int>(ELLERA.Common.Models.AppointmentStatusEnum.Cancelled, 7),
			new Tuple<ELLERA.Common.Models.AppointmentStatusEnum,int>(ELLERA.Common.Models.AppointmentStatusEnum.Rescheduled, 8),
			new Tuple<ELLERA.Common.Models.AppointmentStatusEnum,int>(ELLERA.Common.Models.AppointmentStatusEnum.Unconfirmed_Pending, 9),
		};

		/// <summary>
		/// A static cache of the maximum character length of each PendingPatient column, shared by
		/// all instances. SavePatientIntake fills it once, on its first call, and never refreshes
		/// it. Columns with no character length are stored as 0, and max-length columns as -1. Both
		/// mean no truncation.
		/// </summary>
		static Dictionary<string, int> PendingPatientFieldLen = new Dictionary<string, int>();

		/// <summary>
		/// The codes are strings so they can be compared directly with the trigger values in
		/// AppointmentTriggerToHL7EventType. They match the list in InactiveApptStatuses.
		/// </summary>
		const string LT_MISSED = "6";
		const string LT_CANCEL = "7";
		const string LT_RESCHEDULED = "8";
		const string LT_RECALL = "9";

		/// <summary>
		/// Returns an unfinished select over Appointment with fixed aliases, so callers can add
		/// their own where clause. The aliases passed to AddAppointmentDetailFields must match the
		/// join aliases below. Left joins keep appointments with no chart or reason and leave their
		/// patient and insurance columns null.
		/// </summary>
		StringBuilder MakeAppointmentQuery()
		{
			var query = new StringBuilder("select ");
			AddAppointmentDetailFields(query, "a", "r", "rc", "p", "d", "i1", "i2", "i3");
			query.Append(" FROM [Appointment] a");
			query.Append(" LEFT JOIN [Patient] p ON p.[Chart Number] = a.[Chart]");
			query.Append(" LEFT JOIN [Appointment Reason] r ON a.[Reason] = r.[Code]");
			query.Append(" LEFT JOIN [Insurance] i1 ON p.[Primary Code] = i1.[Code]");
			query.Append(" LEFT JOIN [Insurance] i2 ON p.[Secondary Code] = i2.[Code]");
			query.Append(" LEFT JOIN [Insurance] i3 ON p.[Tertiary Code] = i3.[Code]");
			query.Append(" LEFT JOIN [Address] d ON p.[Ref Physician Code] = d.[Code]");
			query.Append(" LEFT JOIN [Resource] rc on rc.[Resource Key] = a.[Resource]");
			return query;
		}

		/// <summary>
		/// The column aliases are the names LoadAppointmentInfoRec reads: Chart becomes Chart
		/// Number, the appointment's phones become Appt Home/Work Phone, and the resource Base
		/// becomes ResourceInterval. The subquery picks the eligibility row with the highest ID, or
		/// null when none exists.
		/// </summary>
		void AddAppointmentInfoFields(StringBuilder sb, string apptAlias, string apptReasonAlias, string resourceAlias)
		{
			sb.AppendFormat(@"{0}.[Unique ID],{0}.[Resource],{0}.[Appt Date],{0}.[Status], {0}.[Appt Time],{0}.[Slot],{0}.[Length],{0}.[Appointment],
{0}.[Chart] as [Chart Number],{0}.[Provider],{0}.[Procedure Code],{0}.[Text Color],{0}.[Background Color],{0}.[Reason],{0}.[Home Phone] as [Appt Home Phone],{0}.[Work Phone] as [Appt Work Phone],
{0}.[Work Extension] as [Appt Work Extension],{0}.[RepeatID],{1}.[Description] as [Reason Description],{2}.[Base] as ResourceInterval,
(select top 1 evs.[VerificationStatus] from [EligibilityVerificationStatus14] evs where evs.[Appointment ID] = {0}.[Unique ID] order by [ID] desc) as [VerificationStatus]",
				apptAlias, apptReasonAlias, resourceAlias);
		}

		/// <summary>
		/// Joins three column lists with commas: the appointment fields, the patient detail fields,
		/// and finally the note. The order matters only for the commas, since readers look columns
		/// up by name.
		/// </summary>
		void AddAppointmentDetailFields(StringBuilder sb, string apptAlias, string apptReasonAlias, string resourceAlias, string patAlias, string refPhysAlias, string ins1Alias, string ins2Alias, string ins3Alias)
		{
			AddAppointmentInfoFields(sb, apptAlias, apptReasonAlias, resourceAlias);
			sb.Append(",");
			AddPatientDetailFields(sb, patAlias, refPhysAlias, ins1Alias, ins2Alias, ins3Alias);
			sb.Append(",");
			sb.AppendFormat("{0}.[Appointment Note]", apptAlias);
		}

		/// <summary>
		/// Combines the appointment, its note and, when the chart is non-blank, the patient detail.
		/// The patient detail runs one more balance query through CalculatePatientBalance on its
		/// own connection.
		/// </summary>
		ELLERA.Common.Models.AppointmentDetail LoadAppointmentDetailRec(DbStmt s, FhConnection fhCon)
		{
			var detail = new ELLERA.Common.Models.AppointmentDetail();
			detail.AppointmentInfo = LoadAppointmentInfoRec(s, fhCon, true);
			detail.ApptNote = s.S("Appointment Note");
			if(string.IsNullOrWhiteSpace(s.S("Chart Number")))
				detail.PatientDetail = null;
			else
				detail.PatientDetail = LoadPatientDetailRec(s, fhCon);
			return detail;
		}

		/// <summary>
		/// Returns null when no row matches the ID. The ID is an int, so concatenating it adds only
		/// digits and an optional minus sign to the SQL text.
		/// </summary>
		public override ELLERA.Common.Models.AppointmentDetail QueryAppointmentDetail(FhConnection fhCon, int appointmentId)
		{
			using (var con = NewPracticeCon(fhCon, true))
			using (var s = con.NewStmt())
			{
				var query = MakeAppointmentQuery();
				query.Append(" where [Unique ID] = " + appointmentId.ToString());
				if (!s.Open(query.ToString()))
					return null;
				return LoadAppointmentDetailRec(s, fhCon);
			}
		}

		/// <summary>
		/// Lists appointments for the mobile schedule. Status 7 and 8 (Cancelled and Rescheduled in
		/// the map) are left out, while Missed and code 9 still appear. Null or empty provider and
		/// resource arrays mean no filter. Charge flags are not loaded for list rows.
		/// </summary>
		public override ELLERA.Common.Models.AppointmentInfo[] QueryAppointmentsMobile(FhConnection fhCon, string[] providers, string[] resources, DateTime startDate, DateTime endDate)
		{
			using (var con = NewPracticeCon(fhCon, true))
			using (var s = con.NewStmt())
			{
				var query = MakeAppointmentQuery();
				query.Append(" where a.[status] not in (7, 8)");
				if (providers != null && providers.Length > 0)
				{
					query.Append(" and Provider in(");
					for (int i = 0; i < providers.Length; i++)
					{
						query.AppendFormat("{0}@prov{1}", i == 0 ? "" : ",", i);
						s.AddPar("prov" + i, providers[i]);
					}
					query.Append(")");
				}
				if (resources != null && resources.Length > 0)
				{
					query.AppendFormat(" and a.Resource in(");
					for (int i = 0; i < resources.Length; i++)
					{
						query.AppendFormat("{0}@res{1}", i == 0 ? "" : ",", i);
						s.AddPar("res" + i, resources[i]);
					}
					query.Append(")");
				}
				// Casting the time column to time and back to datetime drops its own date part.
				// Added to Appt Date, it gives the start moment, and the range test includes both
				// ends.
				query.Append(" and [Appt Date] + cast(cast([Appt Time] as time) as datetime) between @startDt and @endDt");
				s.AddPar("startDt", startDate);
				s.AddPar("endDt", endDate);
				var apptList = new List<ELLERA.Common.Models.AppointmentInfo>();
				// Rows sort by date, time and then slot, so appointments that share a time keep
				// their slot order.
				s.Open(query.ToString() + " order By [Appt Date], [Appt Time], [Slot]");
				while (s.Read())
					apptList.Add(LoadAppointmentInfoRec(s, fhCon, false));
				return apptList.ToArray();
			}
		}

		public override ELLERA.Common.Models.AppointmentInfo[] QueryAppointments(FhConnection fhCon, string[] providers, string[] resources, DateTime startDate, DateTime endDate)
		{
			throw new NotImplementedException();
		}

		/// <summary>
		/// Ends an edit begun by MobileLockAppointment without saving. The key
		/// "Appointment_&lt;id&gt;" is the same one the lock and update methods use. The record is
		/// removed inside the dictionary lock and disposed after it, so other threads wait only for
		/// the removal. A missing session or lock throws.
		/// </summary>
		public override void MobileUnlockAppointment(FhConnection fhCon, string mobileSessionId, int appointmentId)
		{
			var ses = fhCon.GetMobileSession(mobileSessionId);
			if (ses == null)
				throw new Exception(string.Format("Session {0} not found", mobileSessionId));
			LockRec lockRec;
			lock (ses.RecordLocks)
			{
				string lkey = "Appointment_" + appointmentId.ToString();
				if (!ses.RecordLocks.ContainsKey(lkey))
					throw new Exception("Appointment lock not found for appt " + appointmentId.ToString());
				lockRec = ses.RecordLocks[lkey];
				ses.RecordLocks.Remove(lkey);
			}
			lockRec.Dispose();
		}

		/// <summary>
		/// On success, returns the appointment and its note and leaves the connection,
		/// RepeatableRead transaction and statement open in the session's RecordLocks. A later
		/// UpdateAppointmentMobile or MobileUnlockAppointment frees them. On failure it returns
		/// null with "NOTFOUND", "LOCKED" or "REPEATING". keepLocked stays false on every path
		/// except success, so the finally block disposes the partial record, including when an
		/// exception is thrown.
		/// </summary>
		public override Tuple<ELLERA.Common.Models.AppointmentInfo, string> MobileLockAppointment(FhConnection fhCon, string mobileSessionId, int appointmentId)
		{
			LockRec newLockRec = new LockRec();
			bool keepLocked = false;
			try
			{
				newLockRec.Con = NewPracticeCon(fhCon, true);
				// RepeatableRead keeps the locks taken by reads until the transaction ends, so the
				// update lock below lasts for the whole edit.
				newLockRec.Tran = new DbTran(newLockRec.Con, IsolationLevel.RepeatableRead);
				newLockRec.Stmt = newLockRec.Con.NewStmt();

				//! Lock the row
				try
				{
					// With a 3000 ms lock timeout, waiting on another session's lock fails with
					// error 1222 instead of blocking without limit.
					newLockRec.Stmt.Exec("set lock_timeout 3000");
					newLockRec.Stmt.AddPar("id", appointmentId);
					// rowlock and updlock take an update lock on just this row. A second
					// MobileLockAppointment on the same row waits and then times out, while plain
					// readers that take shared locks are not blocked.
					if (!newLockRec.Stmt.Open("select [Unique ID] from Appointment with (rowlock,updlock) where [Unique ID] = @id"))
					{
						Log.Error(fhCon.LogTag, "MobileLockAppointment - appointment {0} not found", appointmentId);
						return new Tuple<ELLERA.Common.Models.AppointmentInfo, string>(null, "NOTFOUND");
					}
				}
				catch (SqlException ex)
				{
					// 1222 is the SQL Server lock request timeout. Any other SQL error is
					// rethrown, and the finally block still releases the partial lock.
					if (ex.Number == 1222)
					{
						Log.Exception(fhCon.LogTag, ex, "Record locked");
						return new Tuple<ELLERA.Common.Models.AppointmentInfo, string>(null, "LOCKED");
					}
					throw;
				}

				//! Get appointment
				var query = MakeAppointmentQuery();
				query.Append(" where [Unique ID] = @id");
				newLockRec.Stmt.AddPar("id", appointmentId);
				newLockRec.Stmt.Open(query.ToString());
				// Repeating appointments can't be edited here. Returning here leaves keepLocked
				// false, so the row lock is released.
				if (newLockRec.Stmt.I("RepeatID", 0) != 0)
				{
					return new Tuple<ELLERA.Common.Models.AppointmentInfo, string>(null, "REPEATING");
				}
				var appt = LoadAppointmentInfoRec(newLockRec.Stmt, fhCon, true);
				string apptNote = newLockRec.Stmt.S("Appointment Note", "");

				//! The transaction stays open to keep the row locked long term
				//! So save off the whole lock structure in the session
				var ses = fhCon.GetMobileSession(mobileSessionId);
				// The session is checked only after the row is locked. A missing session throws,
				// and the finally block releases the lock just taken.
				if (ses == null)
					throw new Exception(string.Format("Mobile session {0} not found", mobileSessionId));
				lock (ses.RecordLocks)
				{
					string lkey = "Appointment_" + appointmentId.ToString();
					// A second lock on the same appointment in the same session throws. The new
					// record is disposed, and the one already stored is left in place.
					if (ses.RecordLocks.ContainsKey(lkey))
						throw new Exception("Appointment lock already exists for appt " + appointmentId.ToString());
					ses.RecordLocks.Add(lkey, newLockRec);
				}
				keepLocked = true; 
				return new Tuple<ELLERA.Common.Models.AppointmentInfo, string>(appt, apptNote);
			}
			finally
			{
				if (!keepLocked)
				{
					if (newLockRec.Stmt != null) newLockRec.Stmt.Dispose();
					if (newLockRec.Tran != null) newLockRec.Tran.Dispose();
					if (newLockRec.Con != null) newLockRec.Con.Dispose();
				}
			}
		}

		/// <summary>
		/// Creates the appointment in one serializable transaction: choose the slot and ID, insert
		/// the row, set the status, write the audit entry, then commit. Returns the new ID.
		/// ResourceId must parse as an int, or int.Parse throws before any write.
		/// </summary>
		public override int CreateAppointmentMobile(FhConnection fhCon, FhConnection.MobileSession ses, ELLERA.Common.Models.AppointmentInfo appt, string apptNote)
		{
			// A non-patient appointment, such as a block of time, has no patient: its title and phone
			// stand in for the patient's name and phone.
			var pat = appt.Patient ?? new ELLERA.Common.Models.PatientInfo() { FirstName = appt.AppointmentDescription ?? "", ChartId = "", HomePhone = appt.AppointmentPhone };

			using (var con = NewPracticeCon(fhCon, true))
			using(var tran = new DbTran(con, IsolationLevel.Serializable))
			using (var ts = con.NewStmt())
			{
				//! Attempt to create appt
				ts.AddPar("apptDt", appt.StartDateTime);
				ts.AddPar("resId", int.Parse(appt.ResourceId));
				// The next slot is counted within the resource at this exact time, as updates and
				// deletes count it. The result is 0 when the time is empty. The update lock
				// stops another writer from taking the same slot until commit.
				ts.Open("select isnull(max(Slot) + 1, 0) slot from Appointment with(updlock) where [Appt Date] + cast(cast([Appt Time] as time) as datetime) = @apptDt and [Resource] = @resId");
				int slot = ts.I("slot");
				// The new ID is the highest existing ID plus one, or 1 when the table is empty.
				// For example, a highest ID of 41 gives 42. The update lock and serializable
				// isolation keep the read range held until commit.
				ts.Open("select isnull(max([Unique ID] + 1), 1) id from Appointment with(updlock)");
				int newId = ts.I("id");
				// Builds the display name from trimmed parts: "Ann" and "Lee" give "Ann Lee", and
				// an empty first name gives just "Lee". FirstName must not be null, since Trim is
				// called on it.
				string name = pat.FirstName.Trim();
				if (!string.IsNullOrWhiteSpace(pat.LastName))
					name += (name == "" ? "" : " ") + pat.LastName.Trim();
				// The user comes from the session's Identity1. With no session or identity, the
				// error is logged, the row is still written, and Create User and Modify User are
				// "".
				var userId = ses == null ? "" : ses.Identity1 ?? "";
				if(userId == "")
					Log.Error(fhCon.LogTag, "CreateAppointmentMobile - no user!");

				//! Find Lytec status code
				var statusPair = MobileApptStatusMap.FirstOrDefault(p => p.Item1 == appt.AppointmentStatus);
				int dbStatusCode = statusPair == null ? 0 : statusPair.Item2;

				// Appt Date holds only the date, and Appt Time holds the time of day on a fixed
				// base date. The length is whole minutes, truncated by the cast, so 30.5 minutes
				// becomes 30. Eligibility starts at -3, the same value LoadAppointmentInfoRec uses
				// when none is stored.
				ts.Insert("Appointment",
					"Unique ID", newId,
					"Resource", int.Parse(appt.ResourceId),
					"Appt Date", appt.StartDateTime.Date,
					"Appt Time", new DateTime(1753, 1, 1).Add(appt.StartDateTime.TimeOfDay),
					"Slot", slot,
					"Length", (int)(appt.EndDateTime - appt.StartDateTime).TotalMinutes,
					"Appointment", name,
					"Chart", pat.ChartId,
					"Provider", appt.ProviderCode,
					"Procedure Code", "",
					"Home Phone", PhoneToDb(pat.HomePhone),
					"Work Phone", PhoneToDb(pat.WorkPhone),
					"Work Extension", "",
					"Alarm", 0,
					"Status", -1,
					"Appointment Note", apptNote ?? "",
					"Text Color", appt.AppointmentTextColor.RGB,
					"Background Color", appt.AppointmentColor.RGB,
					"Authorization", "",
					"Reason", appt.Reason ?? "",
					"Eligibility Verification Status", -3,
					"Create User", userId,
					"Modify User", userId,
					"ServiceTypeCode", ""
				);
				// The row goes in with Status -1 and gets its mapped code in a separate update on
				// the same row, still inside the transaction.
				ts.Update("Appointment", "*Unique ID", newId, "Status", dbStatusCode);

				// The resource name is only used for the audit text. A missing resource row gives
				// "".
				ts.AddPar("resId", int.Parse(appt.ResourceId));
				ts.Open("select [Name] from [Resource] where [Resource Key] = @resId");
				string resName = ts.S("Name", "");
				// The time is padded to 8 characters, so "9:05 AM" becomes " 9:05 AM" and lines up
				// with "10:05 AM". The text reads "<resource>: Added (<name>; MM/dd/yyyy; h:mm
				// tt)".
				string desc = string.Format("{0}: Added ({1}; {2}; {3})", resName, name, appt.StartDateTime.ToString("MM/dd/yyyy"), appt.StartDateTime.ToString("h:mm tt").PadLeft(8, ' '));
				AuditLog(fhCon, userId, pat.ChartId, 0, ATI_APPOINTMENT_ADD, AuditTrailLocation_Enum_20XX.ATL_SCHEDULE_APPOINTMENTS_20XX, desc);

				ts.Close();
				// Commit ends the serializable range locks taken for the slot and ID reads.
				tran.End(true);

				return newId;
			}
		}

		/// <summary>
		/// Saves an edit begun with MobileLockAppointment and runs every statement on that lock's
		/// connection and transaction. The lock record is removed from the session first and
		/// disposed in the finally block, so it is used up whether the save succeeds or throws. A
		/// later unlock for the same ID then finds no lock.
		/// </summary>
		public override void UpdateAppointmentMobile(FhConnection fhCon, FhConnection.MobileSession ses, ELLERA.Common.Models.AppointmentInfo appt, string apptNote)
		{
			LockRec lockRec;
			lock (ses.RecordLocks)
			{
				string lkey = "Appointment_" + appt.Id.ToString();
				if (!ses.RecordLocks.ContainsKey(lkey))
					throw new Exception("Appointment lock not found for appt " + appt.Id.ToString());
				lockRec = ses.RecordLocks[lkey];
				ses.RecordLocks.Remove(lkey);
			}
			try
			{
				var pat = appt.Patient ?? new ELLERA.Common.Models.PatientInfo() { FirstName = appt.AppointmentDescription ?? "", ChartId = "", HomePhone = appt.AppointmentPhone };

				//! We'll need the original values
				lockRec.Stmt.AddPar("id", appt.Id);
				// The stored values are read before the update. They decide whether the slot
				// changes, which code 9 or 0 to keep for the status, and what the audit text says.
				if (!lockRec.Stmt.Open("select [Appt Date] + cast(cast([Appt Time] as time) as datetime) oldDt, [Slot] oldSlot, [Resource] oldResource, r.[Name] oldResourceName, [Appointment] oldName, a.[Status] oldStatus from Appointment a left join [Resource] r on r.[Resource Key] = a.[Resource] where [Unique ID] = @id"))
					throw new Exception("Appointment " + appt.Id + " not found");
				int oldSlot = lockRec.Stmt.I("oldSlot");
				int oldResource = lockRec.Stmt.I("oldResource");
				string oldResourceName = lockRec.Stmt.S("oldResourceName");
				DateTime oldDt = lockRec.Stmt.T("oldDt");
				string oldName = lockRec.Stmt.S("oldName", "");
				int oldStatus = lockRec.Stmt.I("oldStatus", 0);

				//! If date / resource changed, get non-conflicting slot
				//! Also fixup old resource's slots
				int slot;
				// Only a change of start moment or resource moves the appointment to a new slot. A
				// change of length, reason or name keeps the old slot.
				if (oldDt != appt.StartDateTime || oldResource != int.Parse(appt.ResourceId))
				{
					//! Get slot for new time / resource
					lockRec.Stmt.AddPar("apptDt", appt.StartDateTime);
					lockRec.Stmt.AddPar("resId", int.Parse(appt.ResourceId));
					// Here the next slot is counted within the new resource and time, as on the
					// insert path.
					lockRec.Stmt.Open("select isnull(max(Slot) + 1, 0) [nextSlot] from Appointment with(updlock) where [Appt Date] + cast(cast([Appt Time] as time) as datetime) = @apptDt and [Resource] = @resId");
					slot = lockRec.Stmt.I("nextSlot");

					//! Close slot gaps in old time / resource
					lockRec.Stmt.AddPar("apptDt", oldDt);
					lockRec.Stmt.AddPar("resId", oldResource);
					lockRec.Stmt.AddPar("slot", oldSlot);

					//! Have to load all id's into memory
					var idList = new List<int>();
					lockRec.Stmt.Open("select [Unique ID] from [Appointment] where [Appt Date] + cast(cast([Appt Time] as time) as datetime) = @apptDt and [Resource] = @resId and [Slot] > @slot order by [Slot]");
					while (lockRec.Stmt.Read())
						idList.Add(lockRec.Stmt.I("Unique ID"));
					foreach (var id in idList)
					{
						lockRec.Stmt.AddPar("id", id);
						lockRec.Stmt.Exec("update [Appointment] set [Slot] = [Slot] - 1 where [Unique ID] = @id");
					}

					//! Get new resource names
					if (oldResource != int.Parse(appt.ResourceId))
					{
						lockRec.Stmt.AddPar("resId", int.Parse(appt.ResourceId));
						if (lockRec.Stmt.Open("select [Name] from [Resource] where [Resource Key] = @resId"))
							oldResourceName = lockRec.Stmt.S("Name", "");
					}
				}
				else
				{
					slot = oldSlot;
				}

				string name = pat.FirstName.Trim();
				if (!string.IsNullOrWhiteSpace(pat.LastName))
					name += (name == "" ? "" : " ") + pat.LastName.Trim();
				var userId = ses == null ? "" : ses.Identity1 ?? "";
				if(userId == "")
					Log.Error(fhCon.LogTag, "UpdateAppointmentMobile - no user!");
				
				//! Find Lytec status code
				var statusPair = MobileApptStatusMap.FirstOrDefault(p => p.Item1 == appt.AppointmentStatus && p.Item2 == oldStatus) ?? MobileApptStatusMap.FirstOrDefault(p => p.Item1 == appt.AppointmentStatus);
				int dbStatusCode = statusPair == null ? 0 : statusPair.Item2;

				// Procedure Code, Work Extension, Alarm, Authorization, Create User and the
				// eligibility status are not in this update, so they keep their stored values.
				lockRec.Stmt.Update("Appointment",
					"*Unique ID", appt.Id,
					"Resource", int.Parse(appt.ResourceId),
					"Appt Date", appt.StartDateTime.Date,
					"Appt Time", new DateTime(1753, 1, 1).Add(appt.StartDateTime.TimeOfDay),
					"Slot", slot,
					"Length", (int)(appt.EndDateTime - appt.StartDateTime).TotalMinutes,
					"Appointment", name,
					"Chart", pat.ChartId,
					"Provider", appt.ProviderCode,
					"Home Phone", PhoneToDb(pat.HomePhone),
					"Work Phone", PhoneToDb(pat.WorkPhone),
					"Status", dbStatusCode,
					"Appointment Note", apptNote,
					"Text Color", appt.AppointmentTextColor.RGB,
					"Background Color", appt.AppointmentColor.RGB,
					"Reason", appt.Reason ?? "",
					"Modify User", userId
				);

				// The text lists the old name, date and time and then the new ones, with both
				// times padded to 8 characters as in the insert path.
				string desc = string.Format("{0}: Changed ({1}; {2}; {3}) to ({4}; {5}; {6})", oldResourceName, oldName,
					oldDt.ToString("MM/dd/yyyy"), oldDt.ToString("h:mm tt").PadLeft(8, ' '), name, appt.StartDateTime.ToString("MM/dd/yyyy"), appt.StartDateTime.ToString("h:mm tt").PadLeft(8, ' '));
				AuditLog(fhCon, userId, pat.ChartId, 0, ATI_APPOINTMENT_MODIFY, AuditTrailLocation_Enum_20XX.ATL_SCHEDULE_APPOINTMENTS_20XX, desc);

				lockRec.Stmt.Close();
				// Committing the edit's transaction also ends the row lock held since
				// MobileLockAppointment.
				lockRec.Tran.End(true);
			}
			finally
			{
				lockRec.Dispose();
			}
		}

		/// <summary>
		/// Deletes one appointment. Returns "" on success, or "NOTFOUND", "REPEATING" or "LOCKED".
		/// id1 is written as the audit user. If anything returns or throws before End(true),
		/// nothing is committed.
		/// </summary>
		public override string DeleteAppointment(FhConnection fhCon, int apptId, string id1)
		{
			using (var con = NewPracticeCon(fhCon, true))
			using (var tran = new DbTran(con))
			using (var s = con.NewStmt())
			{
				try
				{
					// A 3000 ms lock timeout turns a long wait on another session's lock into
					// error 1222, which the catch below returns as "LOCKED".
					s.Exec("set lock_timeout 3000");

					s.AddPar("id", apptId);
					if (!s.Open("select a.[Appointment], a.[Appt Date] + cast(cast(a.[Appt Time] as time) as datetime) dt, a.[Slot], a.[Resource], a.[RepeatID], a.[Chart], r.[Name] ResName from Appointment a left join [Resource] r on r.[Resource Key] = a.[Resource] where a.[Unique ID] = @id"))
					{
						Log.Error(fhCon.LogTag, "Appointment {0} not found", apptId);
						return "NOTFOUND";
					}
					// Repeating appointments are refused before any write.
					if (s.I("RepeatID", 0) != 0)
					{
						return "REPEATING";
					}

					var apptDt = s.T("dt");
					int slot = s.I("Slot");
					int resource = s.I("Resource");
					var resName = s.S("ResName", "");
					var apptName = s.S("Appointment", "");
					var chart = s.S("Chart", "");

					s.AddPar("id", apptId);
					// A delete that affects 0 rows, because another session removed the row in the
					// meantime, is reported as "NOTFOUND".
					if (s.Exec("delete from [Appointment] where [Unique ID] = @id") == 0)
					{
						Log.Error(fhCon.LogTag, "Appointment {0} not found", apptId);
						return "NOTFOUND";
					}

					//! Close slot gap in this time / resource
					s.AddPar("apptDt", apptDt);
					s.AddPar("resId", resource);
					s.AddPar("slot", slot);

					//! Have to load all id's into memory
					var idList = new List<int>();
					s.Open("select [Unique ID] from [Appointment] where [Appt Date] + cast(cast([Appt Time] as time) as datetime) = @apptDt and [Resource] = @resId and [Slot] > @slot order by [Slot]");
					while (s.Read())
						idList.Add(s.I("Unique ID"));
					foreach (var id in idList)
					{
						s.AddPar("id", id);
						s.Exec("update [Appointment] set [Slot] = [Slot] - 1 where [Unique ID] = @id");
					}

					// The text reads "<resource>: Deleted (<name>; MM/dd/yyyy; h:mm tt)", with the
					// time padded to 8 characters. The chart passed is "" for non-patient
					// appointments.
					string desc = string.Format("{0}: Deleted ({1}; {2}; {3})", resName, apptName, apptDt.ToString("MM/dd/yyyy"), apptDt.ToString("h:mm tt").PadLeft(8, ' '));
					AuditLog(fhCon, id1, chart, 0, ATI_APPOINTMENT_DELETE, AuditTrailLocation_Enum_20XX.ATL_SCHEDULE_APPOINTMENTS_20XX, desc);

					s.Close();
					tran.End(true);
					return "";
				}
				catch (SqlException ex)
				{
					// A lock timeout on any statement in the try, including the delete and the
					// slot updates, gives "LOCKED" with nothing committed. Other SQL errors are
					// rethrown.
					if (ex.Number == 1222)
					{
						Log.Exception(fhCon.LogTag, ex, "Delete failed (record locked)");
						return "LOCKED";
					}
					throw;
				}
			}
		}

		/// <summary>
		/// Lists only active providers, sorted by last, first and middle name. Default length and
		/// working hours are always zero, because none are read from the Provider table.
		/// </summary>
		public override ELLERA.Common.Models.ProviderInfo[] QueryProviders(FhConnection fhCon)
		{
			using (var con = NewPracticeCon(fhCon, true))
			using (var s = con.NewStmt())
			{
				var provList = new List<ELLERA.Common.Models.ProviderInfo>();
				s.Open("SELECT [Code],[First Name],[Middle Name],[Last Name],[Phone] FROM [Provider] where Inactive = 0 order by [Last Name],[First Name],[Middle Name]");
				while (s.Read())
				{
					provList.Add(new ELLERA.Common.Models.ProviderInfo()
					{
						UserId = s.S("Code"),
						FirstName = s.S("First Name"),
						MiddleName = s.S("Middle Name"),
						LastName = s.S("Last Name"),
						Phone = DbToPhone(s.S("Phone")),
						DefaultAppointmentLengthMinutes = 0,
						StartTime = new TimeSpan(0, 0, 0),
						EndTime = new TimeSpan(0, 0, 0)
					});
				}
				return provList.ToArray();
			}
		}

		/// <summary>
		/// Lists every resource, including those without a name. A null Base gives a 60-minute
		/// length, and null first and last times give 08:00 and 16:00.
		/// </summary>
		public override ELLERA.Common.Models.ResourceInfo[] QueryResources(FhConnection fhCon)
		{
			using (var con = NewPracticeCon(fhCon, true))
			using (var s = con.NewStmt())
			{
				var resList = new List<ELLERA.Common.Models.ResourceInfo>();
				s.Open("select [Resource Key], [Name], [Base] lenMinutes, [First Time], [Last Time] from [Resource] order by [Name], [Resource Key]");
				while (s.Read())
				{
					resList.Add(new ELLERA.Common.Models.ResourceInfo()
					{
						Id = s.S("Resource Key"),
						Name = s.S("Name"),
						DefaultAppointmentLengthMinutes = s.I("lenMinutes", 60),
						StartTime = s.IsNull("First Time") ? new TimeSpan(8, 0, 0) : s.T("First Time").TimeOfDay,
						EndTime = s.IsNull("Last Time") ? new TimeSpan(16, 0, 0) : s.T("Last Time").TimeOfDay
					});
				}
				return resList.ToArray();
			}
		}

		/// <summary>
		/// The facility list is read and the connection closed before the array is built.
		/// </summary>
		public override ELLERA.Common.Models.FacilityInfo[] QueryFacilities(FhConnection fhCon)
		{
			var facList = new List<ELLERA.Common.Models.FacilityInfo>();
			using (var con = NewPracticeCon(fhCon, true))
			using (var s = con.NewStmt())
			{
				//! 2 = Facility
				s.Open("select [Code],[Name] from [Address] where [Inactive] = 0 and [Type] = 2 order by [Name]");
				while (s.Read())
				{
					facList.Add(new ELLERA.Common.Models.FacilityInfo()
					{
						Code = s.S("Code"),
						Name = s.S("Name"),
					});
				}
			}
			return facList.ToArray();
		}

		/// <summary>
		/// Lists active reasons, sorted by description and then code. The colors are stored RGB
		/// integers passed on unchanged.
		/// </summary>
		public override List<ELLERA.Common.Models.AppointmentReason> QueryAppointmentReasons(FhConnection fhCon)
		{
			var reasonList = new List<ELLERA.Common.Models.AppointmentReason>();
			using (var con = NewPracticeCon(fhCon, true))
			using (var s = con.NewStmt())
			{
				s.Open("select [Code], [Description], [Length], [Text Color], [Background Color] from [Appointment Reason] where [Inactive] = 0 order by [Description], [Code]");
				while (s.Read())
				{
					reasonList.Add(new ELLERA.Common.Models.AppointmentReason()
					{
						Code = s.S("Code"),
						Description = s.S("Description"),
						DefaultAppointmentLengthMinutes = s.I("Length"),
						AppointmentColor = new ELLERA.Common.Models.AppointmentColor { RGB = s.I("Background Color") },
						AppointmentTextColor = new ELLERA.Common.Models.AppointmentColor { RGB = s.I("Text Color") },
					});
				}
			}
			return reasonList;
		}

		/// <summary>
		/// Unlike most lookups here, a missing chart throws instead of returning null. Building the
		/// detail runs one more query for the balance.
		/// </summary>
		public override ELLERA.Common.Models.PatientDetail QueryPatientDetail(FhConnection fhCon, string chartNo)
		{
			using (var con = NewPracticeCon(fhCon, true))
			using (var s = con.NewStmt())
			{
				var query = new StringBuilder("select ");
				AddPatientDetailFields(query, "p", "rp", "i1", "i2", "i3");
				query.Append(" from Patient p");
				query.Append(" left join [Address] rp on p.[Ref Physician Code] = rp.[Code]");
				query.Append(" left join [Insurance] i1 ON p.[Primary Code] = i1.[Code]");
				query.Append(" left join [Insurance] i2 ON p.[Secondary Code] = i2.[Code]");
				query.Append(" left join [Insurance] i3 ON p.[Tertiary Code] = i3.[Code]");
				query.Append(" where [Chart Number] = @chartNo");
				s.AddPar("chartNo", chartNo);
				if (s.Open(query.ToString()))
				{
					return LoadPatientDetailRec(s, fhCon);
				}
				else
				{
					throw new Exception(string.Format("Patient '{0}' not found", chartNo));
				}
			}
		}

		/// <summary>
		/// The Copay column is aliased as Patient Copay, which both LoadPatientDetailRec and
		/// LoadAppointmentInfoRec read as the copay amount.
		/// </summary>
		void AddPatientInfoFields(StringBuilder sb, string patAlias)
		{
			var sql =
@"{0}.[Chart Number],{0}.[First Name],{0}.[Middle Name],{0}.[Last Name],{0}.[Birth Date],{0}.[Sex],{0}.[Address 1],{0}.[Address 2],{0}.[City],{0}.[State],{0}.[Zip Code],{0}.[Zip Plus 4],{0}.[Home Phone],{0}.[Work Phone],{0}.[Work Extension],{0}.[Mobile Phone],{0}.[Social Security],{0}.[Copay] as [Patient Copay], {0}.[Primary Code], {0}.[Ref Physician Code]";
			sb.AppendFormat(sql, patAlias);
		}

		/// <summary>
		/// Reads the columns from AddPatientInfoFields. Id and ChartId both hold the chart number.
		/// Sex 0 reads as "Male", 1 as "Female", and anything else, including a null read as -1, as
		/// "Unknown".
		/// </summary>
		ELLERA.Common.Models.PatientInfo LoadPatientInfoRec(DbStmt s)
		{
			var pat = new ELLERA.Common.Models.PatientInfo()
			{
				ChartId = s.S("Chart Number"),
				Id = s.S("Chart Number"),
				FirstName = s.S("First Name"),
				LastName = s.S("Last Name"),
				MiddleName = s.S("Middle Name"),
				Weight = "",
				DOB = s.T("Birth Date", DateTime.MinValue),
				Gender = s.I("Sex", -1) == 0 ? "Male" : s.I("Sex", -1) == 1 ? "Female" : "Unknown",
				SocialSecurity = s.S("Social Security"),
				PrimaryAddress = new ELLERA.Common.Models.AddressInfo()
				{
					Address1 = s.S("Address 1"),
					Address2 = s.S("Address 2"),
					City = s.S("City"),
					State = s.S("State"),
					Zip = LytecUtil.MakeZip(s.S("Zip Code"), s.S("Zip Plus 4"))
				},
				MobilePhone = DbToPhone(s.S("Mobile Phone")),
				HomePhone = DbToPhone(s.S("Home Phone")),
				WorkPhone = DbToPhone(s.S("Work Phone")),
			};

			// Age is the difference in years, minus one if this year's birthday is still ahead. A
			// difference of 40 with the birthday next month gives 39. With no birth date, Age
			// stays unset.
			if (pat.DOB > DateTime.MinValue)
			{
				DateTime today = DateTime.Today;
				int age = today.Year - pat.DOB.Year;
				if (pat.DOB > today.AddYears(-age)) age--;
				pat.Age = age.ToString();
			}

			// The primary phone is the first non-empty of mobile, home, and work plus
			// ",extension".
			pat.PrimaryPhone = DbToPhone(s.S("Mobile Phone", ""));
			if (pat.PrimaryPhone == "")
				pat.PrimaryPhone = DbToPhone(s.S("Home Phone", ""));
			if (pat.PrimaryPhone == "")
				pat.PrimaryPhone = DbToPhone(s.S("Work Phone", "")) + (s.S("Work Extension", "") != "" ? "," + s.S("Work Extension") : "");

			return pat;
		}

		/// <summary>
		/// The ref physician and insurance aliases take placeholders 0 to 3. The policy ID columns
		/// take placeholder 4, the patient alias, because they live on the Patient row.
		/// </summary>
		void AddPatientDetailFields(StringBuilder sb, string patAlias, string refPhysAlias, string ins1Alias, string ins2Alias, string ins3Alias)
		{
			AddPatientInfoFields(sb, patAlias);

			var sql2 =
@"{0}.[Name] as [Ref Physician Name],{0}.[Phone] as [Ref Physician Phone],{0}.[Main Phone] as [Ref Physician Main Phone], {0}.[Mobile Phone] as [Ref Physician Mobile Phone],
{1}.[Name] as [Primary Insurance Name], {4}.[Primary ID],{2}.[Name] as [Secondary Insurance Name], {4}.[Secondary ID],{3}.[Name] as [Tertiary Insurance Name], {4}.[Tertiary ID]";

			sb.Append(",");
			sb.AppendFormat(sql2, refPhysAlias, ins1Alias, ins2Alias, ins3Alias, patAlias);
		}

		/// <summary>
		/// The balance comes from a separate query on its own connection. The ref provider phone is
		/// the first non-empty of the Phone, Main Phone and Mobile Phone columns.
		/// </summary>
		ELLERA.Common.Models.PatientDetail LoadPatientDetailRec(DbStmt s, FhConnection fhCon)
		{
			var detail = new ELLERA.Common.Models.PatientDetail();
			detail.Patient = LoadPatientInfoRec(s);

			detail.PatientBilling = new ELLERA.Common.Models.PatientBillingInfo()
			{
				AccountBalance = this.CalculatePatientBalance(s.S("Chart Number"), fhCon),
				CopayAmount = s.D("Patient Copay", 0),
				PrimaryInsCarrier = s.S("Primary Insurance Name", ""),
				PrimaryPolicyNo = s.S("Primary ID", ""),
				SecondaryInsCarrier = s.S("Secondary Insurance Name", ""),
				SecondaryPolicyNo = s.S("Secondary ID", ""),
				TertiaryInsCarrier = s.S("Tertiary Insurance Name", ""),
				TertiaryPolicyNo = s.S("Tertiary ID", ""),
				RefProvider = s.S("Ref Physician Name", ""),
			};

			var refProviderPhone = DbToPhone(s.S("Ref Physician Phone"));
			if(refProviderPhone == "")
				refProviderPhone = DbToPhone(s.S("Ref Physician Main Phone"));
			if (refProviderPhone == "")
				refProviderPhone = DbToPhone(s.S("Ref Physician Mobile Phone"));
			detail.PatientBilling.RefProviderPhone = refProviderPhone;

			return detail;
		}

		/// <summary>
		/// Searches active patients. Input that parses as a date with DateTime.TryParse, under the
		/// current culture, is matched against birth dates. Any other input must appear within the
		/// last or the first name. searchCriteria must not be null.
		/// </summary>
		public override ELLERA.Common.Models.PatientInfo[] QueryPatientsMobile(FhConnection fhCon, string searchCriteria)
		{
			using (var con = NewPracticeCon(fhCon, true))
			using (var s = con.NewStmt())
			{
				var query = new StringBuilder("select ");
				AddPatientInfoFields(query, "p");
				query.Append(" from Patient p where [Inactive] = 0 and ");

				//search criteria should either be a date or a search string
				string searchCrit = searchCriteria.Trim();

				DateTime crit;
				if (DateTime.TryParse(searchCrit, out crit))
				{
					// Style 126 renders the birth date as yyyy-mm-ddThh:mi:ss…, so the
					// 'yyyy-mm-dd%' prefix matches any time part. The pattern is built from
					// integers, so only digits and dashes enter the SQL text.
					query.AppendFormat("CONVERT(VARCHAR(25), [Birth Date], 126) LIKE '{0:D4}-{1:D2}-{2:D2}%' ", crit.Year, crit.Month, crit.Day);
				}
				else
				{
					query.Append("([Last Name] like '%' + @name + '%' or [First Name] like '%' + @name + '%')");
					s.AddPar("name", searchCrit);
				}
				query.Append(" order by [Last Name], [First Name], [Middle Name]");
				var patList = new List<ELLERA.Common.Models.PatientInfo>();
				s.Open(query.ToString());
				while (s.Read())
					patList.Add(LoadPatientInfoRec(s));
				return patList.ToArray();
			}
		}

		/// <summary>
		/// Finds possible duplicates by exact match on every field that is filled in, combined with
		/// "and". With no field filled in, it returns all active patients.
		/// </summary>
		public override ELLERA.Common.Models.PatientInfo[] QueryDupPatientsMobile(FhConnection fhCon, ELLERA.Common.Models.PatientInfo searchCriteria)
		{
			using (var con = NewPracticeCon(fhCon, true))
			using (var s = con.NewStmt())
			{
				var query = new StringBuilder("select ");
				AddPatientInfoFields(query, "p");
				query.Append(" from Patient p where [Inactive] = 0");

				if (!string.IsNullOrEmpty(searchCriteria.LastName))
				{
					query.Append(" and [Last Name] = @lastName");
					s.AddPar("lastName", searchCriteria.LastName);
				}

				if (!string.IsNullOrEmpty(searchCriteria.FirstName))
				{
					query.Append(" and [First Name] = @firstName");
					s.AddPar("firstName", searchCriteria.FirstName);
				}

				if (searchCriteria.DOB != DateTime.MinValue)
				{
					query.AppendFormat(" and convert(varchar(25), [Birth Date], 126) like '{0:D4}-{1:D2}-{2:D2}%'", 
						searchCriteria.DOB.Year, searchCriteria.DOB.Month, searchCriteria.DOB.Day);
				}

				if (!string.IsNullOrEmpty(searchCriteria.Gender))
				{
					// The gender label is turned into its stored code through GenderList, so
					// "Male" becomes "0". A label with no code drops the gender filter.
					var genderVal = FhCoreBase.LookupDropdownCode(DropdownLists.GenderList, searchCriteria.Gender, null);
					if (genderVal != null)
					{
						query.AppendFormat(" and [Sex] = @sex");
						s.AddPar("sex", genderVal);
					}
				}

				query.Append(" order by [Last Name],[First Name],[Birth Date],[Sex]");

				var patList = new List<ELLERA.Common.Models.PatientInfo>();
				s.Open(query.ToString());
				while (s.Read())
					patList.Add(LoadPatientInfoRec(s));
				return patList.ToArray();
			}
		}

		/// <summary>
		/// Loads the data for the intake form for one chart, or null when no patient row exists.
		/// The join fills the guarantor from the responsible-party patient first and from the
		/// Guarantor table second, and the employer from the Address table first and the typed
		/// employer fields second.
		/// </summary>
		public override ELLERA.Common.Models.PatientIntake QueryPatientIntake(FhConnection fhCon, string chartNumber)
		{
			using (var con = NewPracticeCon(fhCon, true))
			using (var ds = con.NewStmt())
			{
				ds.AddPar("chartNo", chartNumber);
				ds.Open(string.Format(@"select p.*,i1.Name Ins1Name,i2.Name Ins2Name,i3.Name Ins3Name,
rpa.Name ReferringProviderName,ea.Name EmployerCodeName, ea.[Address 1] EmployerCodeAdr1, ea.[Address 2] EmployerCodeAdr2, ea.City EmployerCodeCity, ea.State EmployerCodeState, ea.[Zip Code] EmployerCodeZip, ea.[Zip Plus 4] EmployerCodeZip4,
isnull(rpp.[Last Name],rpg.[Last Name]) GuarLastName, isnull(rpp.[First Name],rpg.[First Name]) GuarFirstName, isnull(rpp.[Middle Name],rpg.[Middle Name]) GuarMiddleName,
isnull(rpp.[Address 1],rpg.[Address 1]) GuarAdr1, isnull(rpp.[Address 2],rpg.[Address 2]) GuarAdr2,
isnull(rpp.City,rpg.City) GuarCity, isnull(rpp.State,rpg.State) GuarState, isnull(rpp.[Zip Code],rpg.[Zip Code]) GuarZip, isnull(rpp.[Zip Plus 4],rpg.[Zip Plus 4]) GuarZip4,
isnull(rpp.[Home Phone],rpg.[Home Phone]) GuarHomePhone, isnull(rpp.[Work Phone],rpg.[Work Phone]) GuarWorkPhone, isnull(rpp.[Mobile Phone],'') GuarMobilePhone,
i1p.[Last Name] Ins1PatLname, i1p.[First Name] Ins1PatFname, i1p.[Middle Name] Ins1PatMname,
i1p.[Address 1] Ins1PatAdr1, i1p.[Address 2] Ins1PatAdr2, i1p.City Ins1PatCity, i1p.State Ins1PatState, i1p.[Zip Code] Ins1PatZip, i1p.[Zip Plus 4] Ins1PatZip4,

i2p.[Last Name] Ins2PatLname, i2p.[First Name] Ins2PatFname, i2p.[Middle Name] Ins2PatMname,
i2p.[Address 1] Ins2PatAdr1, i2p.[Address 2] Ins2PatAdr2, i2p.City Ins2PatCity, i2p.State Ins2PatState, i2p.[Zip Code] Ins2PatZip, i2p.[Zip Plus 4] Ins2PatZip4,

i3p.[Last Name] Ins3PatLname, i3p.[First Name] Ins3PatFname, i3p.[Middle Name] Ins3PatMname,
i3p.[Address 1] Ins3PatAdr1, i3p.[Address 2] Ins3PatAdr2, i3p.City Ins3PatCity, i3p.State Ins3PatState, i3p.[Zip Code] Ins3PatZip, i3p.[Zip Plus 4] Ins3PatZip4,

i1g.[Last Name] Ins1GuarLname, i1g.[First Name] Ins1GuarFname, i1g.[Middle Name] Ins1GuarMname,
i1g.[Address 1] Ins1GuarAdr1, i1g.[Address 2] Ins1GuarAdr2, i1g.City Ins1GuarCity, i1g.State Ins1GuarState, i1g.[Zip Code] Ins1GuarZip, i1g.[Zip Plus 4] Ins1GuarZip4,

i2g.[Last Name] Ins2GuarLname, i2g.[First Name] Ins2GuarFname, i2g.[Middle Name] Ins2GuarMname,
i2g.[Address 1] Ins2GuarAdr1, i2g.[Address 2] Ins2GuarAdr2, i2g.City Ins2GuarCity, i2g.State Ins2GuarState, i2g.[Zip Code] Ins2GuarZip, i2g.[Zip Plus 4] Ins2GuarZip4,

i3g.[Last Name] Ins3GuarLname, i3g.[First Name] Ins3GuarFname, i3g.[Middle Name] Ins3GuarMname,
i3g.[Address 1] Ins3GuarAdr1, i3g.[Address 2] Ins3GuarAdr2, i3g.City Ins3GuarCity, i3g.State Ins3GuarState, i3g.[Zip Code] Ins3GuarZip, i3g.[Zip Plus 4] Ins3GuarZip4

from Patient P
left join Insurance i1 on i1.Code = p.[Primary Code]
left join Insurance i2 on i2.Code = p.[Secondary Code]
left join Insurance i3 on i3.Code = p.[Tertiary Code]

left join Address rpa on rpa.Code = p.[Ref Physician Code] and rpa.Type = 3
left join Address ea on ea.Code = p.[Employer Code] and ea.Type = 1
left join Patient rpp on rpp.[Chart Number] = p.[Responsible Party - Patient]
left join Guarantor rpg on rpg.[Code] = p.[Responsible Party - Guarantor]
left join Patient i1p on i1p.[Chart Number] = p.[Primary Insured - Patient]
left join Guarantor i1g on i1g.[Code] = p.[Primary Insured - Guarantor]
left join Patient i2p on i2p.[Chart Number] = p.[Secondary Insured - Patient]
left join Guarantor i2g on i2g.[Code] = p.[Secondary Insured - Guarantor]
left join Patient i3p on i3p.[Chart Number] = p.[Tertiary Insured - Patient]
left join Guarantor i3g on i3g.[Code] = p.[Tertiary Insured - Guarantor]
where p.[Chart Number] = @chartNo"));

				if (ds.IsEof)
					return null;

				// An insurance counts as present only when its code is non-empty. All fields for a
				// missing insurance are "", whatever the joined rows hold.
				var hasPri = ds.S("Primary Code", "") != "";
				var hasSec = ds.S("Secondary Code", "") != "";
				var hasTert = ds.S("Tertiary Code", "") != "";

				var dropdowns = DropdownLists;
				string race1, race2;
				SplitRaceString(ds.S("Race"), out race1, out race2);
				// Dropdown fields pass through FixupCode with their list. The SSN is blank unless
				// it has a digit, so a stored mask of only spaces and dashes becomes "". Self is
				// "Y" only when Responsible Is is 0. Each insured-person field takes the
				// insured-patient column and falls back to the insured-guarantor column. The ZIP
				// uses the guarantor columns only when the patient ZIP is null.
				return new ELLERA.Common.Models.PatientIntake()
				{
					ChartNumber = ds.S("Chart Number"),
					LastName = ds.S("Last Name"),
					FirstName = ds.S("First Name"),
					MiddleName = ds.S("Middle Name"),
					Street1 = ds.S("Address 1"),
					Street2 = ds.S("Address 2"),
					City = ds.S("City"),
					State = ds.S("State"),
					ZipCode = LytecUtil.MakeZip(ds.S("Zip Code"), ds.S("Zip Plus 4")),
					HomePhone = DbToPhone(ds.S("Home Phone")),
					CellPhone = DbToPhone(ds.S("Mobile Phone")),
					WorkPhone = DbToPhone(ds.S("Work Phone")),
					EMail = ds.S("Home Email"),
					DateOfBirth = ds.IsNull("Birth Date") ? "" : ds.T("Birth Date").ToString("MM/dd/yyyy"),
					Sex = FixupCode(dropdowns.GenderList, ds.S("Sex")),
					SocialSecurityNumber = ds.S("Social Security").Any(c => char.IsDigit(c)) ? ds.S("Social Security") : "",
					MaritalStatus = FixupCode(dropdowns.MaritalStatusList, ds.S("Marital Status")),
					Ethnicity = FixupCode(dropdowns.EthnicityList, ds.S("Ethnicity")),
					Language = FixupCode(dropdowns.LanguageList, ds.S("Language")),
					Race1 = race1,
					Race2 = race2,
					AssignedProvider = ds.S("Provider Code"),
					ReferringProvider = ds.S("ReferringProviderName"), //! Code is 10 chars, Lname+Fname is 25
					EmploymentStatus = FixupCode(dropdowns.EmploymentStatusList, ds.S("Employment Status")),
					Employer = ds.S("EmployerCodeName", ds.S("Employer Name")),
					EmpStreet1 = ds.S("EmployerCodeAdr1", ds.S("Employer Address 1")),
					EmpStreet2 = ds.S("EmployerCodeAdr2", ds.S("Employer Address 2")),
					EmpCity = ds.S("EmployerCodeCity", ds.S("Employer City")),
					EmpState = ds.S("EmployerCodeState", ds.S("Employer State")),
					EmpZipCode = !ds.IsNull("EmployerCodeZip") ? LytecUtil.MakeZip(ds.S("EmployerCodeZip"), ds.S("EmployerCodeZip4")) : LytecUtil.MakeZip(ds.S("Employer Zip"), ds.S("Employer Zip Plus 4")),
					Self = ds.I("Responsible Is") == 0 ? "Y" : "N",
					GuarLastName = ds.S("GuarLastName"),
					GuarFirstName = ds.S("GuarFirstName"),
					GuarMiddleName = ds.S("GuarMiddleName"),
					GuarStreet1 = ds.S("GuarAdr1"),
					GuarStreet2 = ds.S("GuarAdr2"),
					GuarCity = ds.S("GuarCity"),
					GuarState = ds.S("GuarState"),
					GuarZipCode = LytecUtil.MakeZip(ds.S("GuarZip"), ds.S("GuarZip4")),
					GuarHomePhone = DbToPhone(ds.S("GuarHomePhone")),
					GuarWorkPhone = DbToPhone(ds.S("GuarWorkPhone")),
					GuarCellPhone = DbToPhone(ds.S("GuarMobilePhone")),
					ContactName = ds.S("Contact Name"),
					ContactPhone = DbToPhone(ds.S("Contact Phone")),
					Ins1Name = hasPri ? ds.S("Ins1Name", "") : "",
					Ins1Relationship = FixupCode(dropdowns.RelationshipList, hasPri ? InsuredRelationship(ds.S("Primary Ins Relation")) : ""),
					Ins1LastName = hasPri ? ds.S("Ins1PatLname", ds.S("Ins1GuarLname", "")) : "",
					Ins1FirstName = hasPri ? ds.S("Ins1PatFname", ds.S("Ins1GuarFname", "")) : "",
					Ins1MiddleName = hasPri ? ds.S("Ins1PatMname", ds.S("Ins1GuarMname", "")) : "",
					Ins1Street1 = hasPri ? ds.S("Ins1PatAdr1", ds.S("Ins1GuarAdr1", "")) : "",
					Ins1Street2 = hasPri ? ds.S("Ins1PatAdr2", ds.S("Ins1GuarAdr2", "")) : "",
					Ins1City = hasPri ? ds.S("Ins1PatCity", ds.S("Ins1GuarCity", "")) : "",
					Ins1State = hasPri ? ds.S("Ins1PatState", ds.S("Ins1GuarState", "")) : "",
					Ins1ZipCode = hasPri ? (!ds.IsNull("Ins1PatZip") ? LytecUtil.MakeZip(ds.S("Ins1PatZip"), ds.S("Ins1PatZip4")) : LytecUtil.MakeZip(ds.S("Ins1GuarZip"), ds.S("Ins1GuarZip4"))) : "",
					Ins2Name = hasSec ? ds.S("Ins2Name", "") : "",
					Ins2Relationship = FixupCode(dropdowns.RelationshipList, hasSec ? InsuredRelationship(ds.S("Second Ins Relation")) : ""),
					Ins2LastName = hasSec ? ds.S("Ins2PatLname", ds.S("Ins2GuarLname", "")) : "",
					Ins2FirstName = hasSec ? ds.S("Ins2PatFname", ds.S("Ins2GuarFname", "")) : "",
					Ins2MiddleName = hasSec ? ds.S("Ins2PatMname", ds.S("Ins2GuarMname", "")) : "",
					Ins2Street1 = hasSec ? ds.S("Ins2PatAdr1", ds.S("Ins2GuarAdr1", "")) : "",
					Ins2Street2 = hasSec ? ds.S("Ins2PatAdr2", ds.S("Ins2GuarAdr2", "")) : "",
					Ins2City = hasSec ? ds.S("Ins2PatCity", ds.S("Ins2GuarCity", "")) : "",
					Ins2State = hasSec ? ds.S("Ins2PatState", ds.S("Ins2GuarState", "")) : "",
					Ins2ZipCode = hasSec ? (!ds.IsNull("Ins2PatZip") ? LytecUtil.MakeZip(ds.S("Ins2PatZip"), ds.S("Ins2PatZip4")) : LytecUtil.MakeZip(ds.S("Ins2GuarZip"), ds.S("Ins2GuarZip4"))) : "",
					Ins3Name = hasTert ? ds.S("Ins3Name", "") : "",
					Ins3Relationship = FixupCode(dropdowns.RelationshipList, hasTert ? InsuredRelationship(ds.S("Tert Ins Relation")) : ""),
					Ins3LastName = hasTert ? ds.S("Ins3PatLname", ds.S("Ins3GuarLname", "")) : "",
					Ins3FirstName = hasTert ? ds.S("Ins3PatFname", ds.S("Ins3GuarFname", "")) : "",
					Ins3MiddleName = hasTert ? ds.S("Ins3PatMname", ds.S("Ins3GuarMname", "")) : "",
					Ins3Street1 = hasTert ? ds.S("Ins3PatAdr1", ds.S("Ins3GuarAdr1", "")) : "",
					Ins3Street2 = hasTert ? ds.S("Ins3PatAdr2", ds.S("Ins3GuarAdr2", "")) : "",
					Ins3City = hasTert ? ds.S("Ins3PatCity", ds.S("Ins3GuarCity", "")) : "",
					Ins3State = hasTert ? ds.S("Ins3PatState", ds.S("Ins3GuarState", "")) : "",
					Ins3ZipCode = hasTert ? (!ds.IsNull("Ins3PatZip") ? LytecUtil.MakeZip(ds.S("Ins3PatZip"), ds.S("Ins3PatZip4")) : LytecUtil.MakeZip(ds.S("Ins3GuarZip"), ds.S("Ins3GuarZip4"))) : ""
				};
			}
		}

		/// <summary>
		/// Queues intake data as one PendingPatient row. In a single pass it builds an HTML summary
		/// and the insert. Each AddVal call can add a table row (its title), a column and parameter
		/// (its field name), or both, so the column list and the parameters p0, p1, … stay in the
		/// same order.
		/// </summary>
		public override void SavePatientIntake(FhConnection fhCon, ELLERA.Common.Models.PatientIntake data, bool fromScheduler, string schedulerNotes = "")
		{
			if(fromScheduler) //! Function is not really used.  App uses PostMobilePatientIntake
				throw new NotImplementedException();
			
			using (var con = NewPracticeCon(fhCon, true))
			using (var s = con.NewStmt())
			{
				var sbDoc = new StringBuilder();
				var sbSql = new StringBuilder();
				bool newGroup = false;

				//! There are db constraints that fail if data is too long
				lock (PendingPatientFieldLen)
				{
					// The cache is filled under the lock the first time, from whichever database
					// this connection points at, and then reused for every later call.
					if (PendingPatientFieldLen.Count == 0)
					{
						s.Open("select COLUMN_NAME, CHARACTER_MAXIMUM_LENGTH from information_schema.columns where table_name = 'PendingPatient'");
						while (s.Read())
							PendingPatientFieldLen.Add(s.S("COLUMN_NAME"), s.I("CHARACTER_MAXIMUM_LENGTH", 0));
					}
				}

				//! Grab practice and appointment info
				var practiceName = GetPracticeInfo(fhCon.LogTag, s).Name;
				string providerName, providerId;
				DateTime apptDt;
				// A negative AppointmentID skips the lookup, which leaves the date at
				// DateTime.MinValue and the provider id and name null.
				GetAppointmentInfo(s, data.AppointmentID, out apptDt, out providerId, out providerName);

				//! Lambdas for adding data
				Action<string, string, object> AddVal = (title, fieldName, val) =>
				{
					if (title != null)
					{
						if (title != "" && title.Substring(title.Length - 1) != ":")
							title = title + ":";
						sbDoc.AppendFormat(@"<tr{0}><td>{1}</td><td>{2}</td></tr>", newGroup ? " class='newsect'" : "",
							System.Net.WebUtility.HtmlEncode(title), System.Net.WebUtility.HtmlEncode(Convert.ToString(val)));
						newGroup = false;
					}
					// The first column gets no leading comma because no parameter exists yet, and
					// its parameter is named p0. Every field name must be a PendingPatient column,
					// since the length lookup indexes the cache directly.
					if (fieldName != null)
					{
						sbSql.Append((s.GetPars().Count == 0 ? "" : ",") + "[" + fieldName + "]");
						string pname = "p" + s.GetPars().Count;

						//! Truncate constrained fields
						if (val is string)
						{
							int fldLen = PendingPatientFieldLen[fieldName];
							// A string longer than its column is cut to fit: a 30-character street
							// in a 25-character column keeps its first 25 characters.
							// DateTime.MinValue is sent as null.
							if (fldLen > 0 && ((string)val).Length > fldLen)
							{
								val = ((string)val).Substring(0, fldLen);
							}
						}
						else if (val is DateTime && (DateTime)val == DateTime.MinValue)
						{
							val = null;
						}

						s.AddPar(pname, val);
					}
				};
				// The summary shows the dropdown label for the code, with "" when the code has no
				// label, while the column stores the raw code.
				Action<string, string, object, ELLERA.Common.Models.PickerOption[]> AddEnum = (title, fieldName, val, enumVals) =>
				{
					AddVal(title, null, FhCoreBase.LookupDropdownValue(enumVals, (string)val, ""));
					AddVal(null, fieldName, val);
				};
				Action AddGroup = () => { newGroup = true; };

				//! Prepare data
				var dropdowns = DropdownLists;
				// Joins the two race codes with a caret: "A" and "W" give "A^W", and "A" with an
				// empty second code gives "A". Both must be non-null, since they are compared with
				// "".
				string race = string.Format("{0}{1}{2}", data.Race1 != "" ? data.Race1 : "", data.Race1 != "" && data.Race2 != "" ? "^" : "", data.Race2 != "" ? data.Race2 : "");

				//! Build the summary
				sbDoc.Append(@"<!DOCTYPE HTML PUBLIC ""-//W3C//DTD HTML 4.01//EN"" ""http://www.w3.org/TR/html4/strict.dtd"">");
				sbDoc.Append(@"<html>");
				sbDoc.Append(@"<head>");
				sbDoc.Append(@"<title>Mobile Patient Intake</title>");
				sbDoc.Append(@"<style>* { font-family: arial; font-size: 10pt } td + td { padding-left: 10px } tr.newsect td { padding-top: 10px }</style>");
				sbDoc.Append(@"</head>");
				sbDoc.Append(@"</h1>");
				sbDoc.Append(@"<body>");
				sbDoc.Append(@"<table>");
				sbSql.Append("insert into PendingPatient (");

				// The record ID is a new GUID with its dashes removed, 32 hex characters, and is
				// bound as p0.
				AddVal(null, "RecId", Guid.NewGuid().ToString().Replace("-", ""));
				// The summary shows the appointment in the general "g" format. With no appointment
				// the value is null, and Convert.ToString turns it into an empty cell.
				AddVal("Appointment Date", null, apptDt == DateTime.MinValue ? null : apptDt.ToString("g"));
				AddVal(null, "ApptDate", apptDt);

				AddVal("User Code", "User Code", data.UserCode);
				AddGroup();
				AddVal("Chart Number", "Chart Number", data.ChartNumber);
				AddVal("Last Name", "Last Name", data.LastName);
				AddVal("First Name", "First Name", data.FirstName);
				AddVal("Middle Name", "Middle Name", data.MiddleName);
				AddVal("Street 1", "Street 1", data.Street1);
				AddVal("Street 2", "Street 2", data.Street2);
				AddVal("City", "City", data.City);
				AddVal("State", "State", data.State);
				AddVal("Zip Code", "Zip Code", data.ZipCode);
				AddVal("Home Phone", "Home Phone", data.HomePhone);
				AddVal("Cell Phone", "Cell Phone", data.CellPhone);
				AddVal("Work Phone", "Work Phone", data.WorkPhone);
				AddVal("E-Mail", "EMail", data.EMail);
				AddVal("Date of Birth", "Date of Birth", data.DateOfBirth);
				AddEnum("Sex", "Sex", data.Sex, dropdowns.GenderList);
				AddVal("Social Security Number", "Social Security Number", data.SocialSecurityNumber);
				AddEnum("Marital Status", "Marital Status", data.MaritalStatus, dropdowns.MaritalStatusList);
				AddEnum("Ethnicity", "Ethnicity", data.Ethnicity, dropdowns.EthnicityList);
				AddEnum("Language", "Language", data.Language, dropdowns.LanguageList);
				// The summary shows race labels from MakeRaceString, while the Race column keeps
				// the raw caret-joined codes.
				AddVal("Race", null, MakeRaceString(race));
				AddVal(null, "Race", race);
				// The summary shows the provider's name, and the Assigned Provider column gets the
				// provider code from the appointment.
				AddGroup(); AddVal("Provider", null, providerName);
				AddVal(null, "Assigned Provider", providerId);
				AddVal("Referring Provider", "Referring Provider", data.ReferringProvider);
				AddGroup();
				AddEnum("Employment Status", "Employment Status", data.EmploymentStatus, dropdowns.EmploymentStatusList);
				AddVal("Employer", "Employer", data.Employer);
				AddVal("Employer Street 1", "EMP Street 1", data.EmpStreet1);
				AddVal("Employer Street 2", "EMP Street 2", data.EmpStreet2);
				AddVal("Employer City", "EMP City", data.EmpCity);
				AddVal("Employer State", "EMP State", data.EmpState);
				AddVal("Employer Zip Code", "EMP Zip Code", data.EmpZipCode);
				AddGroup();
				AddVal("Self?", "Self", data.Self);
				AddVal("Guarantor Last name", "Guar Last Name", data.GuarLastName);
				AddVal("Guarantor First Name", "Guar First Name", data.GuarFirstName);
				AddVal("Guarantor Middle Name", "Guar Middle Name", data.GuarMiddleName);
				AddVal("Guarantor Street 1", "Guar Street 1", data.GuarStreet1);
				AddVal("Guarantor Street 2", "Guar Street 2", data.GuarStreet2);
				AddVal("Guarantor City", "Guar City", data.GuarCity);
				AddVal("Guarantor State", "Guar State", data.GuarState);
				AddVal("Guarantor Zip Code", "Guar Zip Code", data.GuarZipCode);
				AddVal("Guarantor Home Phone", "Guar Home Phone", data.GuarHomePhone);
				AddVal("Guarantor Cell Phone", "Guar Cell Phone", data.GuarCellPhone);
				AddVal("Guarantor Work Phone", "Guar Work Phone", data.GuarWorkPhone);
				AddGroup();
				AddVal("Contact Name", "Contact Name", data.ContactName);
				AddVal("Contact Phone", "Contact Phone", data.ContactPhone);
				AddGroup();
				AddVal("Primary Insurance", "INS1 Name", data.Ins1Name);
				AddEnum("Primary Insured Relationship", "INS1 Insured Relationship", data.Ins1Relationship, dropdowns.RelationshipList);
				AddVal("Primary Insured Last Name", "INS1 Last Name", data.Ins1LastName);
				AddVal("Primary Insured First Name", "INS1 First Name", data.Ins1FirstName);
				AddVal("Primary Insured Middle Name", "INS1 Middle Name", data.Ins1MiddleName);
				AddVal("Primary Insured Street 1", "INS1 Street 1", data.Ins1Street1);
				AddVal("Primary Insured Street 2", "INS1 Street 2", data.Ins1Street2);
				AddVal("Primary Insured City", "INS1 City", data.Ins1City);
				AddVal("Primary Insured State", "INS1 State", data.Ins1State);
				AddVal("Primary Insured Zip Code", "INS1 Zip Code", data.Ins1ZipCode);
				AddGroup();
				AddVal("Secondary Insurance", "INS2 Name", data.Ins2Name);
				AddEnum("Secondary Insured Relationship", "INS2 Insured Relationship", data.Ins2Relationship, dropdowns.RelationshipList);
				AddVal("Secondary Insured Last Name", "INS2 Last Name", data.Ins2LastName);
				AddVal("Secondary Insured First Name", "INS2 First Name", data.Ins2FirstName);
				AddVal("Secondary Insured Middle Name", "INS2 Middle Name", data.Ins2MiddleName);
				AddVal("Secondary Insured Street 1", "INS2 Street 1", data.Ins2Street1);
				AddVal("Secondary Insured Street 2", "INS2 Street 2", data.Ins2Street2);
				AddVal("Secondary Insured City", "INS2 City", data.Ins2City);
				AddVal("Secondary Insured State", "INS2 State", data.Ins2State);
				AddVal("Secondary Insured Zip Code", "INS2 Zip Code", data.Ins2ZipCode);
				AddGroup();
				AddVal("Tertiary Insurance", "INS3 Name", data.Ins3Name);
				AddEnum("Tertiary Insured Relationship", "INS3 Insured Relationship", data.Ins3Relationship, dropdowns.RelationshipList);
				AddVal("Tertiary Insured Last Name", "INS3 Last Name", data.Ins3LastName);
				AddVal("Tertiary Insured First Name", "INS3 First Name", data.Ins3FirstName);
				AddVal("Tertiary Insured Middle Name", "INS3 Middle Name", data.Ins3MiddleName);
				AddVal("Tertiary Insured Street 1", "INS3 Street 1", data.Ins3Street1);
				AddVal("Tertiary Insured Street 2", "INS3 Street 2", data.Ins3Street2);
				AddVal("Tertiary Insured City", "INS3 City", data.Ins3City);
				AddVal("Tertiary Insured State", "INS3 State", data.Ins3State);
				AddVal("Tertiary Insured Zip Code", "INS3 Zip Code", data.Ins3ZipCode);
				AddGroup();
				// Medical history goes only into the HTML, one row per entry, with no column of
				// its own. A null or empty history shows "(none entered)".
				AddVal("Medical History", null, data.MedicalHistory != null && data.MedicalHistory.Count > 0 ? "" : "(none entered)");
				if (data.MedicalHistory != null)
				{
					foreach (var item in data.MedicalHistory)
					{
						AddVal(item.Key, null, item.Value);
					}
				}
				AddGroup();
				AddVal("Signed Forms", null, data.SignedFormNames == null ? "" : string.Join(", ", data.SignedFormNames));
				AddVal("Signature Last Name", null, data.PatientSignatureLastName ?? "");
				AddVal("Signature First Name", null, data.PatientSignatureFirstName ?? "");
				// The SignedForms column is bound only when at least one form was signed.
				// Otherwise the column is left out of the insert.
				if (data.SignedFormNames != null && data.SignedFormNames.Length > 0)
				{
					AddVal(null, "SignedForms", GetSignedFormData(fhCon, data.SignedFormNames, data.PatientSignatureFirstName, data.PatientSignatureLastName, practiceName));
				}
				sbDoc.Append(@"</table>");
				sbDoc.Append(@"</body>");
				sbDoc.Append(@"</html> ");

				// The finished HTML is the last parameter, so it is added only after the closing
				// tags are appended.
				AddVal(null, "IntakeData", sbDoc.ToString());

				sbSql.Append(") values (");
				// The values list repeats the parameters in the order they were added, so
				// "@p0,@p1,…" lines up with the column list built earlier.
				for (int i = 0; i < s.GetPars().Count; i++)
					sbSql.Append((i == 0 ? "@" : ",@") + s.GetPars()[i].ParameterName);
				sbSql.Append(")");

				s.Exec(sbSql.ToString());
			}
		}

		/// <summary>
		/// Returns at most MobileDiagnosisQueryLimit active codes, sorted by code. A non-empty
		/// search keeps codes whose code or description contains the text. An empty search returns
		/// the first codes in order.
		/// </summary>
		public override ELLERA.Common.Models.DiagnosisCode[] QueryDiagnosisCodes(FhConnection fhCon, string searchCriteria)
		{
			using (var con = NewPracticeCon(fhCon, true))
			using (var s = con.NewStmt())
			{
				var query = "select top " + Configuration.MobileDiagnosisQueryLimit.ToString() + " [Code], [Description] from [Diagnosis] where [Inactive] = 0";
				if (!string.IsNullOrEmpty(searchCriteria))
				{
					s.AddPar("crit", searchCriteria);
					query += " and ([Code] like '%'+@crit+'%' or [Description] like '%'+@crit+'%')";
				}
				query += " order by [Code]";

				var queryData = new List<ELLERA.Common.Models.DiagnosisCode>();
				s.Open(query);
				while (s.Read())
				{
					queryData.Add(new ELLERA.Common.Models.DiagnosisCode() { Code = s.S("Code"), Description = s.S("Description") });
				}
				return queryData.ToArray();
			}
		}

		/// <summary>
		/// Works like QueryDiagnosisCodes, but on the Transaction Code table with the procedure
		/// limit.
		/// </summary>
		public override ELLERA.Common.Models.ProcedureCode[] QueryProcedureCodes(FhConnection fhCon, string searchCriteria)
		{
			using (var con = NewPracticeCon(fhCon, true))
			using (var s = con.NewStmt())
			{
				var query = "select top " + Configuration.MobileProcedureQueryLimit.ToString() + " [Code], [Description] from [Transaction Code] where [Inactive] = 0";
				if (!string.IsNullOrEmpty(searchCriteria))
				{
					s.AddPar("crit", searchCriteria);
					query += " and ([Code] like '%'+@crit+'%' or [Description] like '%'+@crit+'%')";
				}
				query += " order by [Code]";

				var queryData = new List<ELLERA.Common.Models.ProcedureCode>();
				s.Open(query);
				while (s.Read())
				{
					queryData.Add(new ELLERA.Common.Models.ProcedureCode() { Code = s.S("Code"), Description = s.S("Description") });
				}
				return queryData.ToArray();
			}
		}

		/// <summary>
		/// Creates a patient in one serializable transaction, commits, then reads the new row back
		/// through the same reader as the patient search. The hold code check and the chart number
		/// generator run first on the same statement.
		/// </summary>
		public override ELLERA.Common.Models.PatientInfo CreatePatient(FhConnection fhCon, ELLERA.Common.Models.PatientInfo p)
		{
			using (var con = NewPracticeCon(fhCon, true))
			using (var tran = new DbTran(con, IsolationLevel.Serializable))
			using (var s = con.NewStmt())
			{
				// The MOBILE hold code is used when it exists and is active, or when this call has
				// just created it. An inactive code leaves Hold Code 1 empty.
				var mobileHoldCode = VerifyMobileHoldCode(fhCon.LogTag, s) ? "MOBILE" : "";
				var chartNo = LytecUtil.GeneratePatientChartNumber(fhCon.LogTag, s, p.LastName);

				//! First, generate sql
				s.GetPars().Clear();
				var sql = StartSql(true, "Patient");

				//! Populate some fields
				var addr = p.PrimaryAddress ?? new ELLERA.Common.Models.AddressInfo();
				string zip5, zip4;
				LytecUtil.ParseZip(addr.Zip, out zip5, out zip4);

				var today = DateTime.Now;
				var empty = "";
				int gender;
				// Gender is compared without case: "male" is 0, "female" 1 and "unknown" 2. Any
				// other text gives -1. Gender must not be null.
				if (p.Gender.ToLower() == "male")
					gender = 0;
				else if (p.Gender.ToLower() == "female")
					gender = 1;
				else if (p.Gender.ToLower() == "unknown")
					gender = 2;
				else
					gender = -1;

				// Name and value pairs for every column of the new row. The patient is its own
				// responsible party and the insured for all three slots, with relationship 18,
				// which is "Self" in RelationshipList. The middle initial is the first letter of
				// MiddleName, so "Ann" gives "A". A null SSN is stored as the blank mask, and a
				// missing birth date as null.
				var fldList = new object[] {
					"Chart Number", chartNo,
					"Last Name", p.LastName,
					"First Name", p.FirstName,
					"Middle Initial", (p.MiddleName ?? "").Length > 0 ? p.MiddleName.Substring(0, 1) : "",
					"Address 1", addr.Address1 ?? "",
					"Address 2", addr.Address2 ?? "",
					"City", addr.City ?? "",
					"State", addr.State ?? "",
					"Zip Code", zip5,
					"Zip Plus 4", zip4,
					"Home Phone", PhoneToDb(p.HomePhone),
					"Work Phone", PhoneToDb(p.WorkPhone),
					"Social Security", p.SocialSecurity ?? "   -  -    ",
					"Birth Date", p.DOB == DateTime.MinValue ? null : (object)p.DOB,
					"Marital Status", -1,
					"Sex", gender,
					"Responsible Is", 0,
					"Responsible Party - Patient", chartNo,
					"Responsible Party - Guarantor", empty,
					"Employer Code", empty,
					"Employer Name", empty,
					"Employer Address 1", empty,
					"Employer Address 2", empty,
					"Employer City", empty,
					"Employer State", empty,
					"Employer Zip", empty,
					"Employer Zip Plus 4", empty,
					"Provider Code", empty,
					"Balance", 0,
					"Charges", 0,
					"Payments", 0,
					"Primary Code", empty,
					"Primary Type", 0,
					"Primary Policy", empty,
					"Primary ID", empty,
					"Primary Auto Bill", 1,
					"Primary Accept Assig", 1,
					"Primary Auth", empty,
					"Primary Insured Is", 0,
					"Primary Insured - Patient", chartNo,
					"Primary Insured - Guarantor", empty,
					"Prim PCA Claim Num", empty,
					"Primary Insurance - Effective Date From", null,
					"Primary Insurance - Effective Date To", null,
					"Secondary Code", empty,
					"Secondary Type", 0,
					"Secondary Policy", empty,
					"Secondary ID", empty,
					"Secondary Auto Bill", 1,
					"Second Accept Assign", 1,
					"Secondary Auth", empty,
					"Secondary Insred Is", 0,
					"Secondary Insured - Patient", chartNo,
					"Secondary Insured - Guarantor", empty,
					"Sec PCA Claim Num", empty,
					"Secondary Insurance - Effective Date From", null,
					"Secondary Insurance - Effective Date To", null,
					"Tertiary Code", empty,
					"Tertiary Type", 0,
					"Tertiary Policy", empty,
					"Tertiary ID", empty,
					"Tertiary Auto Bill", 1,
					"Tert Accept Assig", 1,
					"Tertiary Auth", empty,
					"Tertiary Insred Is", 0,
					"Tertiary Insured - Patient", chartNo,
					"Tertiary Insured - Guarantor", empty,
					"Ter PCA Claim Num", empty,
					"Tertiary Insurance - Effective Date From", null,
					"Tertiary Insurance - Effective Date To", null,
					"Last Payment Date", null,
					"Last Xray", null,
					"Symptom Type", -1,
					"Symptom Date", null,
					"Consultation 1", null,
					"Consultation 2", null,
					"Return Work Type", -1,
					"Return Work Date", null,
					"Accident Type", -1,
					"Accident State", empty,
					"Accident Date", null,
					"Total Disabilty 1", null,
					"Total Disabilty 2", null,
					"Part Disability 1", null,
					"Part Disability 2", null,
					"Hospitalization 1", null,
					"Hospitalization 2", null,
					"Status", -1,
					"Death Date", null,
					"Facility Code", empty,
					"Lab Charge", 0,
					"Lab Charge Amount", 0,
					"Ref Physician Code", empty,
					"Similar Symptom", 0,
					"Employment Related", 0,
					"Emergency", 0,
					"Percent Disability", 0,
					"Employment Status", -1,
					"Student Status", -1,
					"Signature On File", 1,
					"Release Info", 0,
					"EPSDT", 0,
					"Family Planning", 0,
					"Third Party Liable", 0,
					"Service Branch", -1,
					"Service Grade", empty,
					"Service Crd Eff 1", null,
					"Service Crd Eff 2", null,
					"Service Status", -1,
					"Service Handicap", empty,
					"Ambulatory Surgery", 0,
					"Attorney Code", empty,
					"Months Treated", 0,
					"Non Available", -1,
					"Last Payment", 0,
					"Subluxation 1", empty,
					"Subluxation 2", empty,
					"Similar Date", null,
					"Perm Diagnosis 1", empty,
					"Perm Diagnosis 2", empty,
					"Perm Diagnosis 3", empty,
					"Perm Diagnosis 4", empty,
					"Perm Diagnosis 5", empty,
					"Hold Code 1", mobileHoldCode,
					"Hold Code 2", empty,
					"Hold Code 3", empty,
					"Hold Code 4", empty,
					"Hold Code 5", empty,
					"Patient Code", empty,
					"Patient Type", empty,
					"Work Extension", empty,
					"Last Visit", null,
					"Ref Patient Code", empty,
					"Managed Care", 0,
					"Managed Care Code", empty,
					"Managed Care Amount", 0,
					"Inactive", 0,
					"Auto Bill Patient", 1,
					"Copay", 0,
					"Release Info Date", null,
					"Resubmission No", empty,
					"Original Ref No", empty,
					"Last Seen PCP", null,
					"Primary Care Provide", empty,
					"Condition Nature", empty,
					"Complication Ind", empty,
					"EPSDT Findings", empty,
					"EPSDT Referral Ind", empty,
					"External Acc Cause", empty,
					"Podiatry Type", empty,
					"Systemic Condition", empty,
					"Class Findings", empty,
					"New Patient Date", today,
					"Note Reminder", empty,
					"Created Date", today,
					"Modified Date", today,
					"Main Phone", PhoneToDb(""),
					"Fax Phone", PhoneToDb(""),
					"Mobile Phone", PhoneToDb(p.MobilePhone),
					"Pager Phone", PhoneToDb(""),
					"Other Phone", PhoneToDb(""),
					"Home Email", empty,
					"Work Email", empty,
					"Contact Name", empty,
					"Contact Phone", PhoneToDb(""),
					"Contact Note", empty,
					"Patient Weight", 0,
					"Weight Units", empty,
					"Referral Date", null,
					"Pregnancy Indicator", 0,
					"Estimated Date Birth", null,
					"Prescription Date", null,
					"Last Worked Date", null,
					"Date Assumed Care", null,
					"Date Released Care", null,
					"Ref ID Qualifier", empty,
					"Srvc Auth Excpt Code", empty,
					"Homebound Indicator", 0,
					"Supervising Phys", empty,
					"IDE Number", empty,
					"Fee Schedule Type", empty,
					"Collection Status", empty,
					"Entity Type", 1,
					"Images Reminder", empty,
					"Patient Nick Name", empty,
					"Perm Diagnosis 6", empty,
					"Perm Diagnosis 7", empty,
					"Perm Diagnosis 8", empty,
					"Billing Status Code", empty,
					"Medicaid Referral Number", empty,
					"Date of Manifestation", null,
					"Demonstration Code", 0,
					"EPSDT Referral Code 1", empty,
					"EPSDT Referral Code 2", empty,
					"EPSDT Referral Code 3", empty,
					"Timely Filing Indicator", empty,
					"Primary Ins Relation", 18,
					"Second Ins Relation", 18,
					"Tert Ins Relation", 18,
					"Suffix", empty,
					"Extension", empty,
					"Middle Name", p.MiddleName,
					"Race", empty,
					"Ethnicity", empty,
					"Language", empty,
					"Medicare Secondary Reason", empty,
					"Primary Group Name", empty,
					"Secondary Group Name", empty,
					"Tertiary Group Name", empty,
					"Patient Signature Source", 0,
					"Special Program Code", empty,
					"Initial Treatment Date", null,
					"First Contact Date", null,
					"Condition Code 1", empty,
					"Condition Code 2", empty,
					"Condition Code 3", empty,
					"Condition Code 4", empty,
					"Condition Code 5", empty,
					"Condition Code 6", empty,
					"Condition Code 7", empty,
					"Condition Code 8", empty,
					"Condition Code 9", empty,
					"Condition Code 10", empty,
					"Condition Code 11", empty,
					"Condition Code 12", empty,
					"EPSDT Referral Code 4", empty,
					"EPSDT Referral Code 5", empty,
					"Condition Description 1", empty,
					"Condition Description 2", empty,
					"Perm Diagnosis 9", empty,
					"Perm Diagnosis 10", empty,
					"Perm Diagnosis 11", empty,
					"Perm Diagnosis 12", empty,
					"Pat Custom Field1", 0,
					"Pat Custom Field2", 0,
					"Pat Custom Field3", 0,
					"Pat Custom Field4", 0,
					"Pat Custom Field5", 0,
					"Pat Custom Field6", 0,
					"Pat Custom Field7", 0,
					"Pat Custom Field8", 0,
					"Pat Custom Field9", 0,
					"Pat Custom Field10", 0
				};
				// Steps through the list in pairs, so the list must have an even length, with each
				// name directly before its value.
				for (int i = 0; i < fldList.Length; i += 2)
				{
					AddFld(true, s, sql, (string)fldList[i], fldList[i + 1]);
				}

				EndSql(true, s, sql, null, null);

				//! Insert the record
				s.Exec(sql.ToString());

				//! Release the lock
				tran.End(true);

				//! Now generate the query
				sql.Clear();
				sql.Append("select ");
				AddPatientInfoFields(sql, "p");
				sql.Append(" from Patient p where p.[Chart Number] = @chartNo");
				s.AddPar("chartNo", chartNo);
				// The new row is read back with the same columns the patient search uses. A
				// missing row throws instead of returning null.
				if (s.Open(sql.ToString()))
				{
					return LoadPatientInfoRec(s);
				}
				else
				{
					throw new Exception(string.Format("FhCoreLytec:CreatePatient - Can't find new patient '{0}'", chartNo));
				}
			}
		}

		/// <summary>
		/// Returns the stored PIN only when it is non-blank and parses as an int after trimming.
		/// The trimmed text is returned, so "0042" stays "0042". A missing user, a blank PIN or a
		/// non-numeric PIN gives null.
		/// </summary>
		public override string GetMobilePin(FhConnection fhCon, string userId)
		{
			using (var con = NewPracticeCon(fhCon, true))
			using (var s = con.NewStmt())
			{
				s.AddPar("userId", userId);
				if (!s.Open("select [MobilePin] from [NDCLytec User] where [Code] = @userId"))
					return null;

				string pin = s.S("MobilePin", "").Trim();
				int val;
				if (pin == "" || !int.TryParse(pin, out val))
					return null;
				return pin;
			}
		}

		/// <summary>
		/// Stores the PIN as given, without the numeric check that GetMobilePin applies. An unknown
		/// user updates no rows and raises no error.
		/// </summary>
		public override void SetMobilePin(FhConnection fhCon, string userId, string pin)
		{
			using (var con = NewPracticeCon(fhCon, true))
			using (var s = con.NewStmt())
			{
				s.AddPar("userId", userId);
				s.AddPar("pin", pin);
				s.Exec("update [NDCLytec User] set [MobilePin] = @pin where [Code] = @userId");
			}
		}

		/// <summary>
		/// Imports one charge per billing detail. All charges share one new GUID as MessageId, and
		/// each gets its 1-based position in Details as its line number. A detail with a billing
		/// note is sent with procedure code "MOBIL0000" and no diagnoses. Every other detail
		/// carries its diagnosis codes.
		/// </summary>
		public override void CreateBilling(FhConnection fhCon, ELLERA.Common.Models.BillingPost billing)
		{
			var guid = System.Guid.NewGuid().ToString();

			for (int n = 0; n < billing.Details.Length; n++)
			{
				var detail = billing.Details[n];
				var charge = new ChargeInfo()
				{
					AppointmentId = billing.AppointmentId,
					BillingNote = detail.BillingNote,
					BirthDate = billing.BirthDate,
					CaseNumber = billing.CaseNumber,
					ChartID = billing.ChartID,
					DateFrom = billing.DateFrom,
					Facility = billing.Facility,
					FirstName = billing.PatientFirstName,
					LastName = billing.PatientLastName,
					MessageId = guid,
					Mod1 = detail.ProcedureModifier1,
					Mod2 = detail.ProcedureModifier2,
					Mod3 = detail.ProcedureModifier3,
					Mod4 = detail.ProcedureModifier4,
					ProcedureCode = detail.ProcedureCode,
					ProviderID = billing.ProviderID,
					SSN = billing.PatientSocialSecurity,
					Units = detail.Units
				};
				if (!string.IsNullOrWhiteSpace(detail.BillingNote))
				{
					charge.ProcedureCode = "MOBIL0000"; 
				}
				else
				{
					charge.DiagnosisCodes.AddRange(detail.DiagnosisCodes.Select(code => new ChargeInfo.Diagnosis() { Icd9Code = code }));
				}
				ImportTransaction(fhCon, charge, n + 1, true);
			}
		}

		public override ELLERA.Common.Models.CaseInfo[] QueryCases(FhConnection fhCon, string chartId)
		{
			throw new NotImplementedException();
		}

		/// <summary>
		/// Reads the twelve Perm Diagnosis columns, each joined to Diagnosis under its own alias d1
		/// to d12. Blank codes are skipped, and the rest keep column order. A code with no
		/// Diagnosis row gets an empty description.
		/// </summary>
		public override ELLERA.Common.Models.DiagnosisCode[] QueryPatientDiagnosisCodes(FhConnection fhCon, string chartNo)
		{
			using (var con = NewPracticeCon(fhCon, true))
			using (var s = con.NewStmt())
			{
				var query = new StringBuilder("select ");
				for (int i = 1; i <= 12; i++)
					query.AppendFormat("{0}[Perm Diagnosis {1}],d{1}.[Description] desc{1}", i == 1 ? "" : ",", i);
				query.Append(" from [Patient]");
				for (int i = 1; i <= 12; i++)
					query.AppendFormat(" left join [Diagnosis] d{0} on d{0}.[Code] = [Perm Diagnosis {0}]", i);
				query.Append(" where [Chart Number] = @chartNo");
				s.AddPar("chartNo", chartNo);
				s.Open(query.ToString());
				var diagCodes = new List<ELLERA.Common.Models.DiagnosisCode>();
				for (int i = 1; i <= 12; i++)
				{
					string code = s.S("Perm Diagnosis " + i.ToString(), "");
					if (!string.IsNullOrWhiteSpace(code))
					{
						diagCodes.Add(new ELLERA.Common.Models.DiagnosisCode()
						{
							Code = code,
							Description = s.S("desc" + i.ToString(), "")
						});
					}
				}
				return diagCodes.ToArray();
			}
		}




		#region Construction

		/// <summary>
		/// Private, so instances come only from Create. ClaimFieldLengths gives the maximum length
		/// for each named claim field.
		/// </summary>
		FhCoreLytec() : base('@')
		{
			ClaimFieldLengths = new Dictionary<string, int>
			{
				{ "chartNumber", 15 },
				{ "provider", 15 },
				{ "transactionCode", 15 },
				{ "lastName", 20 },
				{ "firstName", 20 },
				{ "*icdCode", 9 },
				{ "*icdDesc", 60 }
			};

			PartialConstructor();
		}

		/// <summary>
		/// Each dropdown is a list of label and code pairs. DropdownDefaults is keyed by the list
		/// arrays themselves, so a lookup must pass the same array instance held in DropdownLists.
		/// </summary>
		void PartialConstructor()
		{
			DropdownLists = new ELLERA.Common.Models.PatientDropDownLists()
			{
				GenderList = DropdownVals(
					" ", "2",
					"Male", "0",
					"Female", "1"
				),
				MaritalStatusList = DropdownVals(
					" ", "-1",
					"Divorced", "0",
					"Legally Separated", "1",
					"Married", "2",
					"Single", "3",
					"Widowed", "4"
				),
				EthnicityList = DropdownVals(
					" ", "",
					"Hispanic or Latino", "H",
					"Not Hispanic or Latino", "N",
					"Declined", "7"
				),
				LanguageList = DropdownVals(
					" ", "",
					"English", "English",
					"Spanish", "Spanish",
					"Other", "Other",
					"Arabic", "Arabic",
					"Cantonese", "Cantonese",
					"French", "French",
					"German", "German",
					"Hindi", "Hindi",
					"Italian", "Italian",
					"Japanese", "Japanese",
					"Korean", "Korean",
					"Mandarin", "Mandarin",
					"Persian", "Persian",
					"Polish", "Polish",
					"Portuguese", "Portuguese",
					"Romanian", "Romanian",
					"Russian", "Russian",
					"Tagalog", "Tagalog",
					"Ukrainian", "Ukrainian",
					"Urdu", "Urdu",
					"Vietnamese", "Vietnamese"
				),
				RaceList = DropdownVals(
					" ", "",
					"American Indian or Alaska Native", "I",
					"Asian", "A",
					"Black or African American", "B",
					"Native Hawaiian or Other Pacific Islander", "P",
					"White", "W",
					"Other", "E",
					"Declined", "7"
				),
				RelationshipList = DropdownVals(
					" ", "",
					"Self", "18",
					"Spouse", "01",
					"Child", "19",
					"Employee", "20",
					"Other", "G8",
					"Unknown", "21"
				),
				EmploymentStatusList = DropdownVals(
					" ", "-1",
					"Full time", "0",
					"Not employed", "1",
					"Part time", "2",
					"Retired", "3"
				),
			};
			DropdownDefaults = new Dictionary<ELLERA.Common.Models.PickerOption[], string>()
			{
				{ DropdownLists.GenderList, "2" },
				{ DropdownLists.MaritalStatusList, "-1" },
				{ DropdownLists.EthnicityList, "" },
				{ DropdownLists.LanguageList, "" },
				{ DropdownLists.RaceList, "" },
				{ DropdownLists.RelationshipList, "" },
				{ DropdownLists.EmploymentStatusList, "-1" },
			};
		}

		/// <summary>
		/// Returns null, and builds no instance, when CheeseGrater.Setup fails.
		/// </summary>
		public static FhCoreLytec Create()
		{
			if (!CheeseGrater.Setup())
				return null;
			return new FhCoreLytec();
		}

		#endregion

		#region Practice/Shared DB functions

		public override void OnDbPathRegistered(int logTag, string dbPath) { }
		public override void OnPauseResume(bool state) { }

		/// <summary>
		/// Builds the connection string from GetHashKey(false, null) and adds a trailing semicolon
		/// if it lacks one. It then appends MultipleActiveResultSets=true, which lets one
		/// connection run commands while a reader is still open, and Database=&lt;dbPath&gt;. An
		/// empty string from GetHashKey throws. Debug logging flattens each SQL message onto one
		/// line.
		/// </summary>
		DbCon NewCon(int logTag, string dbPath, bool enableDebugLogging = true)
		{
			var cs = GetHashKey(false, null);
			if (string.IsNullOrEmpty(cs))
				throw new Exception("FhCoreLytec:NewCon - Unable to reconstitute");
			if (!cs.EndsWith(";"))
				cs += ";";
			cs = cs + "MultipleActiveResultSets=true;Database=" + dbPath;
			var conRec = new DbCon(new System.Data.SqlClient.SqlConnection(), cs);
			if (enableDebugLogging)
			{
				conRec.SetLogger((msg) =>
				{
					Log.Debug(logTag, "{0}", msg.Trim().Replace("\r\n", " ").Replace("\n", " ").Replace("\r", " ").Replace("\t", " "));
				});
			}
			return conRec;
		}
		/// <summary>
		/// Practice connections use the same builder as the shared-data connection.
		/// </summary>
		public override DbCon NewPracticeCon(int logTag, string dbPath, bool enableDebugLogging = true)
		{
			return NewCon(logTag, dbPath, enableDebugLogging);
		}

		/// <summary>
		/// A non-blank cargo goes through CheeseGrater.ReconstituteContent. A null or blank one
		/// returns CheeseGrater.UnfriedCheese.
		/// </summary>
		public override string GetHashKey(bool shared, string cargo)
		{
			if (!string.IsNullOrWhiteSpace(cargo))
				return CheeseGrater.ReconstituteContent(cargo);
			else
				return CheeseGrater.UnfriedCheese;
		}

		/// <summary>
		/// Returns true when sys.dm_tran_locks lists no object-level lock on the user table, and
		/// false when any lock is listed. count(*) always returns a row, so the IsEof branch only
		/// guards an empty result.
		/// </summary>
		public override bool CheckTableLock(DbCon con, string tableName)
		{
			using (var ts = con.NewStmt())
			{
				ts.AddPar("tableName", tableName);
				ts.Open(@"select count(*) ct from sys.dm_tran_locks where resource_type = 'OBJECT' and resource_associated_entity_id = object_id(@tableName, 'U')");
				if (ts.IsEof)
					return false;
				return ts.I("ct") == 0;
			}
		}

		public override string GetProductVersion()
		{
			return CheeseGrater.LytecVersion;
		}

		/// <summary>
		/// Reads the highest Version value. A missing row or a value that won't parse as a decimal
		/// is logged and returns 0.
		/// </summary>
		public override decimal GetPracticeDbVersion(FhConnection fhCon)
		{
			using (var con = NewPracticeCon(fhCon))
			using (var s = con.NewStmt())
			{
				if (s.Open("select top 1 Version from [NDCLytec Version] order by Version desc"))
				{
					decimal val;
					if (!decimal.TryParse(s.S("Version", "").Trim(), out val))
					{
						Log.Error(fhCon.LogTag, "FhcoreLytec:GetPracticeDbVersion - Unable to parse db version '{0}' for '{1}'", s.S("Version", ""), fhCon.Cfg.PracticeDbPath);
						return 0;
					}
					return val;
				}
				else
				{
					Log.Error(fhCon.LogTag, "FhCoreLytec:GetPracticeDbVersion - unable to get db version for '{0}'", fhCon.Cfg.PracticeDbPath);
					return 0;
				}
			}
		}

		/// <summary>
		/// Uses the Practice row with the lowest Unique ID, or returns null when there is none. The
		/// start and end times are fixed at 04:00 and 20:00 and are not read from the database.
		/// </summary>
		public override PracticeInfo GetPracticeInfo(int logTag, DbStmt ts)
		{
			if (ts.Open("select top 1 * from Practice order by [Unique ID]"))
			{
				return new PracticeInfo()
				{
					Name = ts.S("Name").Trim(),
					Address = new AddressInfo() { Street1 = ts.S("Address 1"), Street2 = ts.S("Address 2"), City = ts.S("City"), State = ts.S("State"), Zip = ts.S("Zip Code") },
					Phone = ts.S("Phone").Trim(),
					Email = ts.S("Practice Email", "").Trim(),
					StartTime = "04:00",
					EndTime = "20:00"
				};
			}
			Log.Error(logTag, "FhCoreLytec:GetPracticeInfo - no practice record found");
			return null;
		}
		#endregion

		#region Shared functions

		public override string GetProductName()
		{
			return "Lytec";
		}

		public override ELLERA.Common.Models.SystemEnum GetProductEnum()
		{
			return ELLERA.Common.Models.SystemEnum.Lytec;
		}

		public override string GetProductDirectory()
		{
			return CheeseGrater.LytecDirectory;
		}

		/// <summary>
		/// Calls func with each practice database name from the shared-data database, trimmed and
		/// in Unique ID order. Log tag 0 is used because no practice connection exists yet.
		/// </summary>
		public override void EnumSharedDbPractices(Action<string> func)
		{
			using (var con = NewCon(0, "Lytec SharedData"))
			using (var s = con.OpenStmt("select [Database Name] from [Practice List] order by [Unique ID]"))
			{
				while (s.Read())
				{
					func(s.S("Database Name").Trim());
				}
			}
		}

		/// <summary>
		/// When admin rights are required, only the user code SYSTEM, in any case, is accepted. The
		/// stored password is decrypted, converted to a string and stripped of its first character.
		/// It is then compared with identity2 ignoring case, and a match returns the user's Name. A
		/// disabled user, a missing user or a mismatch gives null.
		/// </summary>
		public override string AuthenticateUser(FhConnection fhCon, string identity1, string identity2, bool adminRequired)
		{
			if (adminRequired)
			{
				Log.Error(fhCon.LogTag, "FhCoreLytec:AuthenticateUser - adminRequired not really implemented, so it will have to be faked");
				if (string.Compare(identity1, "SYSTEM", true) != 0)
				{
					Log.Error(fhCon.LogTag, "FhCoreLytec:AuthenticateUser - user '{0}' is not an admin", identity1);
					return null;
				}
			}
			using (var con = NewPracticeCon(fhCon))
			using (var s = con.NewStmt())
			{
				s.AddPar("id1", identity1);
				if (s.Open("select Code, Name, Password from [NDCLytec User] where Code = @id1 and [Disabled] = 0"))
				{
					//! The first char is a control character, so strip it off!
					byte[] lcStr = (byte[])s.O("Password");
					byte[] lcStr1 = DataEncryption.DecryptBinary(lcStr);
					var lcStr2 = SimpleStringBinaryConverter.GetString(lcStr1);
					var pass = lcStr2.Substring(1);
					if (string.Compare(pass, identity2, true) == 0)
					{
						//! Success, retrieve the user name
						return s.S("Name");
					}
				}
				Log.Debug(fhCon.LogTag, "Login failed for '{0}' for connection '{1}'", identity1, fhCon.Cfg.ConName);
				return null;
			}
		}
	
		#endregion
	#region Misc

		/// <summary>
		/// The patient balance is the sum, over billings, of the patient portion plus the adjusted
		/// copay when an insurance is responsible (value &gt;= 0). A blank chart, or a result with
		/// no billings, gives 0. It opens its own connection, so it can run while the caller's
		/// reader is still open.
		/// </summary>
		decimal CalculatePatientBalance(string chartNo, FhConnection fhCon)
		{
			if (!string.IsNullOrEmpty(chartNo))
			{
				using (DbCon practiceCon = this.NewPracticeCon(fhCon))
				{
					var sql = new StringBuilder();

					sql.Append("SELECT\r\n");
					sql.Append("  SUM ([Billing Totals].[Pat Portion]) AS [Pat Portion]\r\n");
					sql.Append("FROM\r\n");
					sql.Append("  (\r\n");
					sql.Append("  SELECT\r\n");
					sql.Append("    [dbo].[view_DetailPortionsSplit].[Billing]\r\n");
					// MIN takes one copay per billing from the joined header, so a billing with
					// several detail rows adds its copay only once.
					sql.Append("    , SUM ([dbo].[view_DetailPortionsSplit].[Current Patient Portion]) + MIN (CASE WHEN [dbo].[view_DetailPortionsSplit].[Which Insurance Is Responsible] >= 0 THEN [dbo].[view_HeaderCopay].[Adjusted CoPay] ELSE 0.0 END) AS [Pat Portion]\r\n");
					sql.Append("  FROM\r\n");
					sql.Append("    [dbo].[view_DetailPortionsSplit] INNER JOIN [dbo].[view_HeaderCopay]\r\n");
					sql.Append("      ON ([dbo].[view_DetailPortionsSplit].[Billing] = [dbo].[view_HeaderCopay].[Billing])\r\n");
					sql.Append("  WHERE\r\n");
					sql.Append("    [dbo].[view_DetailPortionsSplit].[Chart] = @chartNo");

					sql.Append("  GROUP BY\r\n");
					sql.Append("    [dbo].[view_DetailPortionsSplit].[Billing]\r\n");
					sql.Append("  ) AS [Billing Totals]\r\n");

					var balanceSql = sql.ToString();

					using (DbStmt s = practiceCon.NewStmt())
					{
						s.AddPar("chartNo", chartNo);
						if (s.Open(balanceSql))
						{
							return s.D("Pat Portion", 0);
						}
					}
				}
			}

			return 0.0M;
		}

		/// <summary>
		/// Returns false for an unknown code, and true only when the reason exists and is not
		/// inactive.
		/// </summary>
		public override bool IsAppointmentReasonActive(FhConnection fhCon, string reasonCode)
		{
			using (var con = NewPracticeCon(fhCon))
			using (var s = con.NewStmt())
			{
				s.AddPar("code", reasonCode);
				if (!s.Open("select [Inactive] from [Appointment Reason] where [Code] = @code"))
					return false;
				return s.I("Inactive") == 0;
			}
		}

		#endregion

		#region QueryPatientInfo

		/// <summary>
		/// Returns address columns with a leading comma and prefixed aliases. AdrFields("p","Pat")
		/// gives ",p.[Address 1] PatAdr1, … p.[Zip Plus 4] PatZip4", which MakeAddressInfo reads
		/// back with the same prefix.
		/// </summary>
		string AdrFields(string alias, string prefix)
		{
			return string.Format(",{0}.[Address 1] {1}Adr1, {0}.[Address 2] {1}Adr2, {0}.[City] {1}City, {0}.[State] {1}State,{0}.[Zip Code] {1}Zip, {0}.[Zip Plus 4] {1}Zip4", alias, prefix);
		}
		/// <summary>
		/// Returns name columns with a leading comma, aliased as &lt;prefix&gt;FirstName,
		/// &lt;prefix&gt;LastName and &lt;prefix&gt;MiddleName, which MakeContactInfo reads.
		/// </summary>
		string NameFields(string alias, string prefix)
		{
			return string.Format(",{0}.[First Name] {1}FirstName, {0}.[Last Name] {1}LastName, {0}.[Middle Name] {1}MiddleName", alias, prefix);
		}
		/// <summary>
		/// Reads the six prefixed address columns and joins the ZIP and ZIP+4 parts through
		/// MakeZip.
		/// </summary>
		AddressInfo MakeAddressInfo(DbStmt s, string prefix)
		{
			return new AddressInfo()
			{
				Street1 = s.S(prefix + "Adr1"),
				Street2 = s.S(prefix + "Adr2"),
				City = s.S(prefix + "City"),
				State = s.S(prefix + "State"),
				Zip = LytecUtil.MakeZip(s.S(prefix + "Zip"), s.S(prefix + "Zip4")),
			};
		}
		/// <summary>
		/// Returns null when &lt;prefix&gt;Code is empty, which is how a missing provider,
		/// guarantor or insured shows up. Suffix, nickname and home phone are read only if the
		/// select has those columns, and stay null otherwise. The other prefixed columns are always
		/// required.
		/// </summary>
		ContactInfo MakeContactInfo(DbStmt s, string prefix, ContactInfo.IdTypeEnum idType, bool isPerson)
		{
			if (s.S(prefix + "Code", "") == "")
				return null;
			return new ContactInfo()
			{
				Id = s.S(prefix + "Code"),
				IdType = idType,
				IsPerson = isPerson,
				LastName = s.S(prefix + "LastName"),
				FirstName = s.S(prefix + "FirstName"),
				MiddleName = s.S(prefix + "MiddleName"),
				Suffix = s.HasFld(prefix + "Suffix") ? s.S(prefix + "Suffix") : null,
				Nickname = s.HasFld(prefix + "NickName") ? s.S(prefix + "NickName", "") : null,
				Address = MakeAddressInfo(s, prefix),
				HomePhone = s.HasFld(prefix + "HomePhone") ? DbToPhone(s.S(prefix + "HomePhone")) : null,
				WorkPhone = DbToPhone(s.S(prefix + "WorkPhone")),
				MobilePhone = DbToPhone(s.S(prefix + "MobilePhone")),
				Email = s.S(prefix + "Email"),
			};
		}
		/// <summary>
		/// Builds the columns for one insurance slot. Placeholders 0, 1 and 2 are the insurer,
		/// insured-patient and insured-guarantor aliases, 3 the slot number, 4 the patient alias
		/// and 6 the insured's employer address. Each value prefers the insured patient over the
		/// guarantor. The employer prefers the Address row, then the patient's typed employer, then
		/// the guarantor's. whichInsPrefix is pasted into column names, so "Primary" gives [Primary
		/// ID] and [Primary Policy].
		/// </summary>
		string InsuredFields(string insCoAlias, string insPatAlias, string insGuarAlias, string insNo, string whichInsPrefix, string patAlias, string insEmpAdrAlias)
		{
			var InsData =
@",{0}.[Code] Ins{3}Code,{0}.[Name] Ins{3}Name" + AdrFields(insCoAlias, "Ins" + insNo) + @",{0}.[Phone] Ins{3}Phone,
isnull({1}.[Chart Number],{2}.[Code]) Insured{3}Code,
isnull({1}.[Last Name],{2}.[Last Name]) Insured{3}LastName,isnull({1}.[First Name],{2}.[First Name]) Insured{3}FirstName,isnull({1}.[Middle Name],{2}.[Middle Name]) Insured{3}MiddleName,
isnull({1}.[Address 1],{2}.[Address 1]) Insured{3}Adr1,isnull({1}.[Address 2],{2}.[Address 2]) Insured{3}Adr2,isnull({1}.[City],{2}.[City]) Insured{3}City,isnull({1}.[State],{2}.[State]) Insured{3}State,isnull({1}.[Zip Code],{2}.[Zip Code]) Insured{3}Zip,isnull({1}.[Zip Plus 4],{2}.[Zip Plus 4]) Insured{3}Zip4,
isnull({1}.[Birth Date],{2}.[Birth Date]) Insured{3}DOB,isnull({1}.[Ethnicity],{2}.[Ethnicity]) Insured{3}Ethnicity,isnull({1}.[Race],{2}.[Race]) Insured{3}Race,isnull({1}.[Sex],{2}.[Sex]) Insured{3}Sex,isnull({1}.[Social Security],{2}.[Social Security]) Insured{3}SSN,
isnull({1}.[Home Phone],{2}.[Home Phone]) Insured{3}HomePhone,isnull({1}.[Work Phone],{2}.[Work Phone]) Insured{3}WorkPhone,isnull({1}.[Mobile Phone],'') Insured{3}MobilePhone,isnull({1}.[Home Email],{2}.[Home Email]) Insured{3}Email,
isnull({1}.[Employment Status],-1) Insured{3}EmpStatus,isnull({2}.[Entity Type],1) Insured{3}EntityType,
case when {6}.[Code] is not null then {6}.[Name] when {1}.[Employer Name] <> '' then {1}.[Employer Name] else {2}.[Employer Name] end Insured{3}EmpName,
case when {6}.[Code] is not null then {6}.[Address 1] when {1}.[Employer Address 1] <> '' then {1}.[Employer Address 1] else {2}.[Employer Address 1] end Insured{3}EmpAdr1,
case when {6}.[Code] is not null then {6}.[Address 2] when {1}.[Employer Address 2] <> '' then {1}.[Employer Address 2] else {2}.[Employer Address 2] end Insured{3}EmpAdr2,
case when {6}.[Code] is not null then {6}.[City] when {1}.[Employer City] <> '' then {1}.[Employer City] else {2}.[Employer City] end Insured{3}EmpCity,
case when {6}.[Code] is not null then {6}.[State] when {1}.[Employer State] <> '' then {1}.[Employer State] else {2}.[Employer State] end Insured{3}EmpState,
case when {6}.[Code] is not null then {6}.[Zip Code] when {1}.[Employer Zip] <> '' then {1}.[Employer Zip] else {2}.[Employer Zip] end Insured{3}EmpZip,
case when {6}.[Code] is not null then {6}.[Zip Plus 4] when {1}.[Employer Zip Plus 4] <> '' then {1}.[Employer Zip Plus 4] else {2}.[Employer Zip Plus 4] end Insured{3}EmpZip4,
{4}.[" + whichInsPrefix + @" ID] Insured{3}IdNo,{4}.[" + whichInsPrefix + @" Policy] Insured{3}GroupNo,{4}.[" + whichInsPrefix + @" Group Name] Insured{3}GroupName,
{4}.[" + whichInsPrefix + @" Insurance - Effective Date From] Insured{3}EffDate,{4}.[" + whichInsPrefix + @" Insurance - Effective Date To] Insured{3}EndDate";
			return string.Format(InsData, insCoAlias, insPatAlias, insGuarAlias, insNo, patAlias, whichInsPrefix, insEmpAdrAlias);
		}
		/// <summary>
		/// Reads the columns InsuredFields made for slot insNo. The insured is typed as a patient
		/// or a guarantor from isPatient, and counts as a person when its entity type is 1 or null.
		/// </summary>
		InsuranceInfo MakeInsuranceInfo(DbStmt s, string insNo, bool isPatient, string insRelation)
		{
			return new InsuranceInfo()
			{
				InsuranceId = s.S("Ins" + insNo + "Code"),
				Name = s.S("Ins" + insNo + "Name"),
				Address = MakeAddressInfo(s, "Ins" + insNo),
				Phone = DbToPhone(s.S("Ins" + insNo + "Phone")),
				InsuredPolicyNo = s.S("Insured" + insNo + "IdNo"),
				Insured = new InsuredPerson()
				{
					ContactInfo = MakeContactInfo(s, "Insured" + insNo, isPatient ? ContactInfo.IdTypeEnum.Patient : ContactInfo.IdTypeEnum.Guarantor, s.I("Insured" + insNo + "EntityType", 1) == 1),
					Relationship = insRelation.ToString(),
					DOB = s.T("Insured" + insNo + "DOB", DateTime.MinValue),
					Ethnicity = s.S("Insured" + insNo + "Ethnicity"),
					Races = SplitRaceString(s.S("Insured" + insNo + "Race")),
					Sex = s.S("Insured" + insNo + "Sex"),
					SSN = s.S("Insured" + insNo + "SSN"),
					EmploymentStatus = s.S("Insured" + insNo + "EmpStatus"),
					EmployerName = s.S("Insured" + insNo + "EmpName"),
					EmployerAddress = MakeAddressInfo(s, "Insured" + insNo + "Emp")
				},
				GroupNumber = s.S("Insured" + insNo + "GroupNo"),
				GroupName = s.S("Insured" + insNo + "GroupName"),
				EffDate = s.T("Insured" + insNo + "EffDate", DateTime.MinValue),
				EndDate = s.T("Insured" + insNo + "EndDate", DateTime.MinValue),
			};

		}
		/// <summary>
		/// Loads a patient with provider, ref provider and employer, and optionally the guarantor
		/// and insurances. Returns null when the chart is not found. The insurance columns are
		/// selected only when includeInsurance is true, and the joins they need are always present,
		/// so both forms of the query are valid.
		/// </summary>
		public override PatientInfo QueryPatientInfo(FhConnection fhCon, string chartNumber, bool includeInsurance)
		{
			using (var con = NewPracticeCon(fhCon))
			using (var s = con.NewStmt())
			{
				var _sql =
			   @"select p.[Chart Number] PatCode" + NameFields("p", "Pat") + @", p.[Patient Nick Name] PatNickname, p.[Suffix] PatSuffix" + AdrFields("p", "Pat") + @",
p.[Home Phone] PatHomePhone, p.[Mobile Phone] PatMobilePhone, p.[Work Phone] PatWorkPhone, p.[Home Email] PatEmail,
p.[Birth Date], p.[Sex], p.[Social Security], p.[Marital Status], p.[Ethnicity], p.[Language], p.[Race],
p.[Responsible Is], p.[Primary Code], p.[Secondary Code], p.[Tertiary Code],
p.[Ref Physician Code], p.[Employer Code], p.[Responsible Party - Patient], p.[Responsible Party - Guarantor],
p.[Primary Insured - Patient], p.[Secondary Insured - Patient], p.[Tertiary Insured - Patient],
p.[Primary Insured - Guarantor], p.[Secondary Insured - Guarantor], p.[Tertiary Insured - Guarantor],
p.[Primary Ins Relation], p.[Second Ins Relation], p.[Tert Ins Relation],
p.[Status], p.[Death Date], p.[Inactive],
isnull(ea.[Name], p.[Employer Name]) PatEmpName,
isnull(ea.[Address 1], p.[Employer Address 1]) PatEmpAdr1,
isnull(ea.[Address 2], p.[Employer Address 2]) PatEmpAdr2,
isnull(ea.[City], p.[Employer City]) PatEmpCity,
isnull(ea.[State], p.[Employer State]) PatEmpState,
isnull(ea.[Zip Code], p.[Employer Zip]) PatEmpZip,
isnull(ea.[Zip Plus 4], p.[Employer Zip Plus 4]) PatEmpZip4,
isnull(ea.[Phone], ea.[Main Phone]) PatEmpPhone,

prov.[Code] ProvCode, prov.[Phone] ProvWorkPhone, prov.[Mobile Phone] ProvMobilePhone, prov.[Work Email] ProvEmail" + NameFields("prov", "Prov") + AdrFields("prov", "Prov") + @",
rpa.[Code] RefProvCode, rpa.[Phone] RefProvWorkPhone, rpa.[Mobile Phone] RefProvMobilePhone, rpa.[Work Email] RefProvEmail" + NameFields("rpa", "RefProv") + AdrFields("rpa", "RefProv");

				if (includeInsurance)
				{
					_sql += @",isnull(rpp.[Chart Number], rpg.[Code]) RpCode,isnull(rpp.[Birth Date], rpg.[Birth Date]) RpDOB,isnull(rpp.[Last Name], rpg.[Last Name]) RpLastName,isnull(rpp.[First Name], rpg.[First Name]) RpFirstName,isnull(rpp.[Middle Name], rpg.[Middle Name]) RpMiddleName,isnull(rpp.[Suffix], rpg.[Suffix]) RpSuffix,isnull(rpp.[Address 1], rpg.[Address 1]) RpAdr1,isnull(rpp.[Address 2], rpg.[Address 2]) RpAdr2,isnull(rpp.City, rpg.City) RpCity,isnull(rpp.State,rpg.State) RpState,isnull(rpp.[Zip Code], rpg.[Zip Code]) RpZip,isnull(rpp.[Zip Plus 4],rpg.[Zip Plus 4]) RpZip4,isnull(rpp.[Home Phone], rpg.[Home Phone]) RpHomePhone,isnull(rpp.[Work Phone], rpg.[Work Phone]) RpWorkPhone,isnull(rpp.[Mobile Phone], '') RpMobilePhone,isnull(rpp.[Home Email], rpg.[Home Email]) RpEmail,isnull(rpp.[Ethnicity], rpg.[Ethnicity]) RpEthnicity,isnull(rpp.[Race], rpg.[Race]) RpRace,isnull(rpp.[Sex], rpg.[Sex]) RpSex,isnull(rpp.[Social Security], rpg.[Social Security]) RpSSN,isnull(rpp.[Language], '') RpLanguage,isnull(rpg.[Entity Type],1) RpEntityType,coalesce(rppea.[Name], rpgea.[Name], rpp.[Employer Name], rpg.[Employer Name]) RpEmpName,coalesce(rppea.[Address 1], rpgea.[Address 1], rpp.[Employer Address 1], rpg.[Employer Address 1]) RpEmpAdr1,coalesce(rppea.[Address 2], rpgea.[Address 2], rpp.[Employer Address 2], rpg.[Employer Address 2]) RpEmpAdr2,coalesce(rppea.[City], rpgea.[City], rpp.[Employer City], rpg.[Employer City]) RpEmpCity,coalesce(rppea.[State], rpgea.[State], rpp.[Employer State], rpg.[Employer State]) RpEmpState,coalesce(rppea.[Zip Code], rpgea.[Zip Code], rpp.[Employer Zip], rpg.[Employer Zip]) RpEmpZip,coalesce(rppea.[Zip Plus 4], rpgea.[Zip Plus 4], rpp.[Employer Zip Plus 4], rpg.[Employer Zip Plus 4]) RpEmpZip4,coalesce(rppea.[Phone], rppea.[Main Phone], rpgea.[Phone], rpgea.[Main Phone]) RpEmpPhone";
					_sql += InsuredFields("i1", "i1p", "i1g", "1", "Primary", "p", "i1ea");
					_sql += InsuredFields("i2", "i2p", "i2g", "2", "Secondary", "p", "i2ea");
					_sql += InsuredFields("i3", "i3p", "i3g", "3", "Tertiary", "p", "i3ea");
				}

				_sql +=
						@" from Patient p left join Provider prov on p.[Provider Code] = prov.[Code] left join Insurance i1 on i1.Code = p.[Primary Code] left join Insurance i2 on i2.Code = p.[Secondary Code] left join Insurance i3 on i3.Code = p.[Tertiary Code] left join Address rpa on rpa.Code = p.[Ref Physician Code] and rpa.Type = 3 left join Address ea on ea.Code = p.[Employer Code] and ea.Type = 1
left join Patient rpp on rpp.[Chart Number] = p.[Responsible Party - Patient] left join Address rppea on rppea.[Code] = rpp.[Employer Code] and rppea.Type = 1
left join Guarantor rpg on rpg.[Code] = p.[Responsible Party - Guarantor] left join Address rpgea on rpgea.[Code] = rpg.[Employer Code] and rpgea.Type = 1
left join Patient i1p on i1p.[Chart Number] = p.[Primary Insured - Patient] left join Guarantor i1g on i1g.[Code] = p.[Primary Insured - Guarantor] left join Address i1ea on isnull(i1p.[Employer Code], i1g.[Employer Code]) = i1ea.[Code] and i1ea.Type = 1
left join Patient i2p on i2p.[Chart Number] = p.[Secondary Insured - Patient] left join Guarantor i2g on i2g.[Code] = p.[Secondary Insured - Guarantor] left join Address i2ea on isnull(i2p.[Employer Code], i2g.[Employer Code]) = i2ea.[Code] and i2ea.Type = 1
left join Patient i3p on i3p.[Chart Number] = p.[Tertiary Insured - Patient] left join Guarantor i3g on i3g.[Code] = p.[Tertiary Insured - Guarantor] left join Address i3ea on isnull(i3p.[Employer Code], i3g.[Employer Code]) = i3ea.[Code] and i3ea.Type = 1
where p.[Chart Number] = @chartNo";

				s.AddPar("chartNo", chartNumber);
				if (!s.Open(_sql))
				{
					Log.Error(fhCon.LogTag, "FhCoreLytec:QueryPatientInfo - Chart '{0}' not found", chartNumber);
					return null;
				}
				// The SSN is blank unless it contains a digit. Status 2 marks the patient as dead,
				// and an Inactive value of 0, or null, marks the patient as active.
				var pat = new PatientInfo()
				{
					ContactInfo = MakeContactInfo(s, "Pat", ContactInfo.IdTypeEnum.Patient, true),
					DOB = s.T("Birth Date", DateTime.MinValue),
					Sex = s.S("Sex"),
					SSN = s.S("Social Security", "").Any(c => char.IsDigit(c)) ? s.S("Social Security") : "",
					MaritalStatus = s.S("Marital Status"),
					Ethnicity = s.S("Ethnicity"),
					Language = s.S("Language"),
					Races = SplitRaceString(s.S("Race")),
					Provider = MakeContactInfo(s, "Prov", ContactInfo.IdTypeEnum.Provider, true),
					RefProvider = MakeContactInfo(s, "RefProv", ContactInfo.IdTypeEnum.RefProvider, true),
					EmployerName = s.S("PatEmpName"),
					EmployerAddress = MakeAddressInfo(s, "PatEmp"),
					EmployerPhone = s.S("PatEmpPhone"),
					IsDead = s.I("Status", -1) == 2,
					DeathDate = s.T("Death Date", DateTime.MinValue),
					IsActive = s.I("Inactive", 0) == 0,
				};

				if (includeInsurance)
				{
					// Responsible Is 2 types the responsible party as a guarantor, and any other
					// value as a patient. The relationship field keeps the raw Responsible Is
					// code.
					pat.Guarantor = new InsuredPerson()
					{
						ContactInfo = MakeContactInfo(s, "Rp", s.I("Responsible Is", 0) == 2 ? ContactInfo.IdTypeEnum.Guarantor : ContactInfo.IdTypeEnum.Patient, s.I("RpEntityType", 1) == 1),
						DOB = s.T("RpDOB", DateTime.MinValue),
						Ethnicity = s.S("RpEthnicity"),
						Races = SplitRaceString(s.S("RpRace")),
						Relationship = s.S("Responsible Is"),
						Sex = s.S("RpSex"),
						SSN = s.S("RpSSN"),
						EmployerAddress = MakeAddressInfo(s, "RpEmp"),
						EmployerName = s.S("RpEmpName"),
						EmployerPhone = DbToPhone(s.S("RpEmpPhone")),
						Language = s.S("RpLanguage"),
					};
					// An insurance is added only when its code is non-empty, so the list holds at
					// most three entries in primary, secondary, tertiary order. The insured counts
					// as a patient when the matching Insured - Patient column is not null.
					var hasPri = s.S("Primary Code", "") != "";
					var hasSec = s.S("Secondary Code", "") != "";
					var hasTert = s.S("Tertiary Code", "") != "";
					pat.Insurances = new List<InsuranceInfo>();
					if (hasPri) pat.Insurances.Add(MakeInsuranceInfo(s, "1", !s.IsNull("Primary Insured - Patient"), s.S("Primary Ins Relation")));
					if (hasSec) pat.Insurances.Add(MakeInsuranceInfo(s, "2", !s.IsNull("Secondary Insured - Patient"), s.S("Second Ins Relation")));
					if (hasTert) pat.Insurances.Add(MakeInsuranceInfo(s, "3", !s.IsNull("Tertiary Insured - Patient"), s.S("Tert Ins Relation")));
				}


				LoadProviderNPI(pat.Provider, s);
				LoadProviderNPI(pat.RefProvider, s);

				return pat;
			}
		}
		#endregion

		#region QueryAppointmentInfo
		/// <summary>
		/// The inner join on Resource means an appointment whose resource row is missing is
		/// reported as not found. The start is the date plus the time of day. The length falls back
		/// to the resource Base when it is 0. The phone is the home phone, or the work phone when
		/// home is blank.
		/// </summary>
		public override AppointmentInfo QueryAppointmentInfo(FhConnection fhCon, int appointmentId)
		{
			using (var con = NewPracticeCon(fhCon))
			using (var s = con.NewStmt())
			{
				s.AddPar("apptId", appointmentId);
				s.Open(@"select appt.[Appt Date], appt.[Appt Time], appt.[Length], appt.[Chart], appt.[Appointment], appt.[Reason], appt.[Appointment Note], appt.[Home Phone], appt.[Work Phone], appt.[Modify User], appt.[Status], rsn.[Description] ReasonDesc, prov.[Code] ProvCode, prov.[Phone] ProvWorkPhone, prov.[Mobile Phone] ProvMobilePhone, prov.[Work Email] ProvEmail, res.[Resource Key] ResourceCode, res.[Name] ResourceDesc, res.[Base] as ResourceInterval" +
						NameFields("prov", "Prov") + AdrFields("prov", "Prov") + @" from [Appointment] appt left join [Provider] prov on appt.[Provider] = prov.[Code] left join [Appointment Reason] rsn on rsn.[Code] = appt.[Reason] inner join [Resource] res on res.[Resource Key] = appt.[Resource] where [Unique ID] = " + SqlParam("apptId"));
				if (s.IsEof)
				{
					Log.Error(fhCon.LogTag, "FhCoreLytec:QueryAppointmentInfo - Appt id '{0}' not found", appointmentId);
					return null;
				}
				var appt = new AppointmentInfo()
				{
					Provider = MakeContactInfo(s, "Prov", ContactInfo.IdTypeEnum.Provider, true),
					StartDateTime = s.T("Appt Date").Add(s.T("Appt Time").TimeOfDay),
					LengthMinutes = s.I("Length", 0) != 0 ? s.I("Length") : s.I("ResourceInterval", 0),
					ChartNo = s.S("Chart"),
					PatientName = s.S("Appointment"),
					ReasonCode = s.S("Reason"),
					Note = s.S("Appointment Note"),
					Phone = DbToPhone(s.S("Home Phone")) != "" ? DbToPhone(s.S("Home Phone")) : DbToPhone(s.S("Work Phone")),
					UserId = s.S("Modify User"),
					StatusCode = s.I("Status").ToString(),
					Id = appointmentId,
					ReasonDescription = s.S("ReasonDesc"),
					ResourceCode = s.S("ResourceCode"),
					ResourceDescription = s.S("ResourceDesc"),
				};
				LoadProviderNPI(appt.Provider, s);
				return appt;
			}
		}
		#endregion

		/// <summary>
		/// Fills in the appointment's start, provider code and provider name, or leaves
		/// DateTime.MinValue and nulls when apptId is negative or no row matches. An ID of 0 is
		/// still looked up. The statement is closed afterwards so the caller can reuse it.
		/// </summary>
		internal static void GetAppointmentInfo(DbStmt ts, int apptId, out DateTime outApptDate, out string outProvId, out string outProvName)
		{
			outApptDate = DateTime.MinValue;
			outProvId = null;
			outProvName = null;
			if (apptId >= 0)
			{
				string sql = @"select a.[Appt Date], a.[Appt Time], a.Provider, p.Name from Appointment a left join Provider p on p.Code = a.Provider where [Unique ID] = @id";
				ts.AddPar("id", apptId);
				if (ts.Open(sql))
				{
					var apptDate = ts.T("Appt Date", DateTime.MinValue);
					var apptTime = ts.T("Appt Time", DateTime.MinValue);
					// Seconds are kept, but anything below a second is dropped. With a null time,
					// DateTime.MinValue gives midnight.
					outApptDate = new DateTime(apptDate.Year, apptDate.Month, apptDate.Day, apptTime.Hour, apptTime.Minute, apptTime.Second);
					outProvId = ts.S("Provider", null);
					outProvName = ts.S("Name", null);
				}
				ts.Close();
			}
		}
		public override string GetDatabaseNameForDbPath(string dbPath)
		{
			return dbPath;
		}

		/// <summary>
		/// Creates the MOBILE hold code when it is missing and returns true. For an existing code,
		/// returns whether it is active.
		/// </summary>
		bool VerifyMobileHoldCode(int logTag, DbStmt s)
		{
			if (!s.Open("SELECT TOP 1 [Code],[Inactive] FROM [Hold Code] WHERE [Code] = 'MOBILE'"))
			{
				Log.Info(logTag, "Creating MOBILE hold code");
				s.Exec("INSERT INTO [Hold Code] (Code, Description, Type, [Display Appointment], [Display Transaction], [Display Patient], Inactive) VALUES ('MOBILE', 'Mobile Patient Quick Add', 1, 1, 1, 1, 0)");
				return true;
			}
			else
			{
				return (s.I("Inactive") == 0);
			}
		}

		public override void EnumInsuranceList(FhConnection fhCon, Action<string, string> func)
		{
			throw new NotImplementedException();
		}
		public override void EnumAppointmentReasonList(FhConnection fhCon, Action<string, string> func)
		{
			throw new NotImplementedException();
		}
		#region Query Patient Sched

		public override string QueryPatientSched(FhConnection fhCon, string fnam, string lnam, string homePhone, string cellPhone, DateTime dob, string zip)
		{
			throw new NotImplementedException();
		}

		#endregion

		#region Book Appointment

		public override int GetDefaultAppointmentInterval(FhConnection fhCon, string apptReasonCode)
		{
			throw new NotImplementedException();
		}
		public override int[] GetScheduleTimeRange(FhConnection fhCon)
		{
			throw new NotImplementedException();
		}
		
		public override void CreateAppointmentSched(FhConnection fhCon, AppointmentInfo appt)
		{
			throw new NotImplementedException();
		}

		#endregion



		#region Hl7
		/// <summary>
		/// Calls func with each chart that passes every selected filter, joined with "and". Both
		/// flags set give "p.[Status] &lt;&gt; 2 and p.[Inactive] = 0". A last-seen date keeps
		/// patients with a non-cancelled appointment, or a billing service date, on or after that
		/// day.
		/// </summary>
		public override void EnumHL7ExportPatients(FhConnection fhCon, bool excludeDead, bool excludeInactive, DateTime lastSeenAfter, Action<string> func)
		{
			using(var con = NewPracticeCon(fhCon))
			using(var s = con.NewStmt())
			{
				var sqlGetPatients = "select [Chart Number] from [Patient] p";
				var patWhereClause = "";
				if(excludeDead)
				{
					patWhereClause += (patWhereClause.Length == 0 ? "" : " and ") + "p.[Status] <> 2";
				}
				if(excludeInactive)
				{
					patWhereClause += (patWhereClause.Length == 0 ? "" : " and ") + "p.[Inactive] = 0";
				}
				if(lastSeenAfter != DateTime.MinValue)
				{
					s.AddPar("lastSeenAfter", lastSeenAfter.Date);
					patWhereClause += (patWhereClause.Length == 0 ? "" : " and ") + 
						"( exists(select * from [Appointment] apt where apt.[Chart] = p.[Chart Number] and apt.[Status] <> 7 and apt.[Appt Date] >= @lastSeenAfter) " +
						" or exists(select * from [Billing Detail] bd where bd.[Chart] = p.[Chart Number] and bd.[Service Date 1] >= @lastSeenAfter) )";
				}
				if(patWhereClause != "")
				{
					sqlGetPatients = sqlGetPatients + " where " + patWhereClause;
				}
				s.Open(sqlGetPatients);
				while(s.Read())
				{
					func(s.S("Chart Number"));
				}
			}
		}
		/// <summary>
		/// Lists today's and later appointments that have a chart and an active status, passing the
		/// ID and chart of each.
		/// </summary>
		public override void EnumHL7ExportAppointments(FhConnection fhCon, Action<int, string> func)
		{
			using(var con = NewPracticeCon(fhCon))
			using(var s = con.NewStmt())
			{
				s.AddPar("today", DateTime.Now.Date);
				s.Open("select [Unique ID], [Chart] from [Appointment] where [Appt Date] >= @today and isnull([Chart],'') <> '' and [Status] not in (" + InactiveApptStatuses + ")");
				while(s.Read())
				{
					func(s.I("Unique ID"), s.S("Chart"));
				}
			}
		}
		#endregion

		/// <summary>
		/// Code "0" maps to M, "1" to F, and "2" or "" to U. Any other value, including null, maps
		/// to "".
		/// </summary>
		public override string DbToHL7_Sex(string from)
		{
			if (from == "0")
				return "M";
			else if (from == "1")
				return "F";
			else if (from == "2")
				return "U";
			else if (from == "")
				return "U";
			else
				return "";
		}

		/// <summary>
		/// Maps codes 0 to 4 to the HL7 marital status codes. Blank or -1 gives an empty element,
		/// and any other code gives U, Unknown.
		/// </summary>
		public override HL7Message.CE DbToHL7_MaritalStatus(string from)
		{
			string table = "HL70002";
			if (string.IsNullOrWhiteSpace(from) || from == "-1")
				return new HL7Message.CE();
			if (from == "0")
				return new HL7Message.CE("D", "Divorced", table);
			else if (from == "1")
				return new HL7Message.CE("E", "Legally Separated", table);
			else if (from == "2")
				return new HL7Message.CE("M", "Married", table);
			else if (from == "3")
				return new HL7Message.CE("S", "Single", table);
			else if (from == "4")
				return new HL7Message.CE("W", "Widowed", table);
			else
				return new HL7Message.CE("U", "Unknown", table);
		}

		/// <summary>
		/// Maps the stored relationship codes, the same ones as in RelationshipList, to HL7 codes.
		/// Blank gives an empty element, and any other code gives UNK.
		/// </summary>
		public override HL7Message.CE DbToHL7_InsRelationship(string from)
		{
			string table = "HL70063";
			if (string.IsNullOrWhiteSpace(from))
				return new HL7Message.CE();
			if (from == "18")
				return new HL7Message.CE("SEL", "Self", table);
			else if (from == "01")
				return new HL7Message.CE("SPO", "Spouse", table);
			else if (from == "19")
				return new HL7Message.CE("CHD", "Child", table);
			else if (from == "20")
				return new HL7Message.CE("EME", "Employee", table);
			else if (from == "G8")
				return new HL7Message.CE("OTH", "Other", table);
			else if (from == "21")
				return new HL7Message.CE("NON", "None", table);
			else
				return new HL7Message.CE("UNK", "Unknown", table);
		}
		/// <summary>
		/// A Responsible Is value of "0" means the patient is responsible, so it maps to Self. Any
		/// other value maps to None for DralerexPlus and to Unknown for other EHR types.
		/// </summary>
		public override HL7Message.CE DbToHL7_RpRelationship(string from, FhCoreBase.EhrType ehr)
		{
			string table = "HL70063";
			if (from == "0")
				return new HL7Message.CE("SEL", "Self", table);
			if (ehr == FhCoreBase.EhrType.DralerexPlus)
				return new HL7Message.CE("NON", "None", table);
			else
				return new HL7Message.CE("UNK", "Unknown", table);
		}
		/// <summary>
		/// Maps codes 0 to 3 to the HL7 employment codes 1, 3, 2 and 5. Blank or -1 gives an empty
		/// element, and any other code gives 9, Unknown.
		/// </summary>
		public override HL7Message.CE DbToHL7_EmpStatus(string from)
		{
			string table = "HL70066";
			if (string.IsNullOrWhiteSpace(from) || from == "-1")
				return new HL7Message.CE();
			if (from == "0")
				return new HL7Message.CE("1", "Full time employed", table);
			else if (from == "1")
				return new HL7Message.CE("3", "Unemployed", table);
			else if (from == "2")
				return new HL7Message.CE("2", "Part time employed", table);
			else if (from == "3")
				return new HL7Message.CE("5", "Retired", table);
			else
				return new HL7Message.CE("9", "Unknown", table);
		}
		/// <summary>
		/// Every status from 0 to 9 has a mapping, and blank gives an empty element. Any other code
		/// throws, so a new stored status needs a branch here before HL7 export can handle it.
		/// </summary>
		public override HL7Message.CE DbToHL7_ApptStatus(string from)
		{
			string table = "HL70278";
			if (string.IsNullOrWhiteSpace(from))
				return new HL7Message.CE();
			if (from == "0")
				return new HL7Message.CE("Booked", "Pending", table); //! A patient has scheduled an appointment 
			else if (from == "1")
				return new HL7Message.CE("Booked", "Confirmed", table);
			else if (from == "2")
				return new HL7Message.CE("Booked", "Waiting", table);
			else if (from == "3")
				return new HL7Message.CE("Started", "Being Seen", table);
			else if (from == "4")
				return new HL7Message.CE("Complete", "Completed", table);
			else if (from == "5")
				return new HL7Message.CE("Booked", "Late", table);
			else if (from == "6")
				return new HL7Message.CE("No Show", "Missed", table);
			else if (from == "7")
				return new HL7Message.CE("Cancelled", "Canceled", table);
			else if (from == "8")
				return new HL7Message.CE("Cancelled", "Rescheduled", table);
			else if (from == "9")
				return new HL7Message.CE("Cancelled", "Recall", table); //! A patient has to be recalled because of a change in the appointment (for example cancelled)
			else
				throw new NotImplementedException(string.Format("FhCoreLytec:DbToHL7_ApptStatus - unhandled status '{0}'", from));
		}

		/// <summary>
		/// Pasted straight into the SQL in EnumHL7ExportAppointments, so it must stay a
		/// comma-separated list of integers that matches the LT_ constants.
		/// </summary>
		const string InactiveApptStatuses = "6,7,8,9";

		/// <summary>
		/// Picks the HL7 scheduling event for an appointment trigger. An insert gives S12 and a
		/// delete gives S15, and both are skipped for inactive statuses. An update that becomes
		/// active gives S12, one that becomes inactive gives S26 for Missed or S15 otherwise, one
		/// that stays active gives S14, and one that stays inactive is skipped. Without a Status
		/// value, both statuses are null and count as active, so an update gives S14.
		/// </summary>
		public override string AppointmentTriggerToHL7EventType(int logTag, TriggerRec tr)
		{
			string oldStatus = null, newStatus = null;
			if (tr.Values.ContainsKey("Status"))
			{
				oldStatus = tr.Values["Status"].OldValue;
				newStatus = tr.Values["Status"].NewValue;
			}
			switch (tr.Action)
			{
			// null tells the caller to send no message for this trigger.
			case TriggerRec.ActionEnum.Insert:
				if (!IsActiveApptStatus(newStatus))
				{
					Log.Debug(logTag, "FhCoreLytec:AppointmentTriggerToHL7EventType - Ignoring new appointment {0} with inactive status", tr.KeyValue);
					return null;
				}
				else
				{
					return "S12";
				}
			case TriggerRec.ActionEnum.Delete:
				if (!IsActiveApptStatus(oldStatus))
				{
					Log.Debug(logTag, "FhCoreLytec:AppointmentTriggerToHL7EventType - Ignoring delete for {0} with inactive status", tr.KeyValue);
					return null;
				}
				else
				{
					return "S15";
				}
			case TriggerRec.ActionEnum.Update:
				if (!IsActiveApptStatus(oldStatus) && IsActiveApptStatus(newStatus))
				{
					return "S12";
				}
				else if (IsActiveApptStatus(oldStatus) && !IsActiveApptStatus(newStatus))
				{
					return newStatus == LT_MISSED ? "S26" : "S15";
				}
				else if (!IsActiveApptStatus(oldStatus) && !IsActiveApptStatus(newStatus))
				{
					Log.Debug(logTag, "FhCoreLytec::AppointmentTriggerToHL7EventType - Ignoring update for {0} with inactive status", tr.KeyValue);
					return null;
				}
				else
				{
					return "S14";
				}
			default:
				throw new NotImplementedException("Unhandled case in FhCoreLytec:AppointmentTriggerToHL7EventType");
			}
		}

		/// <summary>
		/// Keeps only the digits and formats them. Ten digits "1234567890" become "(123) 456-7890",
		/// and more digits add the rest after a space, so "123456789012" becomes "(123) 456-7890
		/// 12". Fewer than ten digits are stored bare. Null or empty input gives the blank mask "(
		/// )    -    ".
		/// </summary>
		public override string PhoneToDb(string phone)
		{
			if (string.IsNullOrEmpty(phone))
				return "(   )    -    ";

			//! Handles 1234567, 1234567123 (for extensions)
			string ret = "";
			phone = Regex.Replace(phone, "[^0-9]", "");
			if (phone.Length < 10)
			{
				ret = phone;
			}
			else if (phone.Length == 10)
			{
				ret = "(" + phone.Substring(0, 3) + ") " + phone.Substring(3, 3) + "-" + phone.Substring(6, 4);
			}
			else if (phone.Length > 10)
			{
				ret = "(" + phone.Substring(0, 3) + ") " + phone.Substring(3, 3) + "-" + phone.Substring(6, 4) + " " + phone.Substring(10);
			}
			return ret;
		}

		/// <summary>
		/// Removes a leading "(   ) ". The result is then returned only if it contains a letter or
		/// digit, so the blank mask "(   )    -    " becomes "" and "(   ) 456-7890" becomes
		/// "456-7890". Null gives "".
		/// </summary>
		public override string DbToPhone(string dbPhone)
		{
			if (dbPhone != null && dbPhone.Length >= 6 && dbPhone.Substring(0, 6) == "(   ) ")
				dbPhone = dbPhone.Substring(6);

			//! Texting requires digits
			if (dbPhone != null)
			{
				if (dbPhone.Any(c => char.IsLetterOrDigit(c)))
					return dbPhone;
			}
			return "";
		}

		public override string GetEdiIdsTable()
		{
			return "EDI IDs";
		}

	}
}
