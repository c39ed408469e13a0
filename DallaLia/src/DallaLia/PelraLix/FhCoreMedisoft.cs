/*
 * Adapts a practice-management database, reached through the Advantage ADO.NET provider, to the
 * program's common model by overriding FhCoreBase. It authenticates users, queries and edits
 * appointments, patients, cases, billing and code lists, writes intake and trigger rows, and maps
 * stored codes to HL7 values. Most public methods open a fresh practice connection with
 * NewPracticeCon and build SQL text from small field-list helpers. The column aliases those
 * helpers emit must match the loader methods that read the row back. Appointment editing is a
 * two-step protocol: MobileLockAppointment keeps a row lock inside an open transaction stored in
 * the mobile session, and UpdateAppointmentMobile or MobileUnlockAppointment later consumes and
 * disposes it. Create finds the install from the registry and configuration files, and the
 * instance keeps the data and program directories for later connections.
 */
using ELLERA.Common.Models;
using DallaLia.Model;
using AppointmentInfo = ELLERA.Common.Models.AppointmentInfo;
using PatientInfo = ELLERA.Common.Models.PatientInfo;
using AddressInfo = ELLERA.Common.Models.AddressInfo;
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace DallaLia.PelraLix {
	/// <summary>
	/// Instances carry the install facts found at startup. Every SQL statement here uses ':name'
	/// parameters, which the constructor sets up.
	/// </summary>
	internal class FhCoreMedisoft : FhCoreBase {

		/// <summary>
		/// Product file version read from the program executable at startup; GetProductVersion
		/// returns it unchanged.
		/// </summary>
		private string ProductVersion;
		/// <summary>
		/// Directory holding the shared database that lists practices. It stays null until Create
		/// or a registered path supplies it, and OnDbPathRegistered replaces it when a registered
		/// practice path points to another parent directory.
		/// </summary>
		private string DataDir;
		/// <summary>
		/// Program directory found in the registry's Install key; GetProductDirectory returns it.
		/// </summary>
		private string BinDir;
		/// <summary>
		/// Connection type taken from the 'Type=' line of LastCon.cfg, trimmed and uppercased;
		/// GetHashKey puts it into every connection string as ServerType.
		/// </summary>
		internal string ServerType;

		/// <summary>
		/// Rule for picking a patient's default case. The declaration order matters because
		/// GetDefaultCaseOption parses the stored [Case Default] text with Enum.Parse, so numeric
		/// text 0, 1 and 2 selects DateModified, HighestCase and LowestCase.
		/// CalculatePatientBalance assumes the same numbering when it builds its own ORDER BY.
		/// </summary>
		private enum DefaultCaseOption {
			DateModified,
			HighestCase,
			LowestCase
		}

		#region ----- base class override -----

		public override SystemEnum GetProductEnum() {
			return SystemEnum.Medisoft;
		}

		#endregion
		#region ----- fhir operations -----

		/// <summary>
		/// Status codes stored on appointment rows: '3' marks a missed appointment and '4' a
		/// cancelled one. IsActiveApptStatus treats exactly these two as inactive.
		/// </summary>
		private const string MS_MISSED = "3";
		private const string MS_CANCEL = "4";
		private const string InactiveApptStatuses = "3,4";

		/// <summary>
		/// Returns the user's display name, or null. A name is returned only when an active
		/// security row has a code equal to identity1 (both compared in upper case) and a password
		/// equal to identity2 ignoring case. When adminRequired is set, only Access Level 1 passes;
		/// a missing level is read with 999, so that user is refused and the refusal is logged.
		/// </summary>
		public override string AuthenticateUser(FhConnection fhCon, string identity1, string identity2, bool adminRequired) {
			using (DbCon dc = NewPracticeCon(fhCon, true)) {
				using (DbStmt ds = dc.NewStmt()) {
					ds.AddPar("id1", identity1.ToUpper());
					if (ds.Open("select [Name], [Password], [Access Level] from mwSEC where upper([Code]) = :id1 and [Inactive] = False")) {
						if (string.Compare(ds.S("Password"), identity2, true) == 0) {
							if (adminRequired && ds.I("Access Level", 999) != 1) {
								Log.Error(fhCon.LogTag, "FhCoreMedisoft:AuthenticateUser - admin required but user '{0}' is not admin", identity1);
								return null;
							}
							return ds.S("Name");
						}
					}
				}
			}
			return null;
		}

		/// <summary>
		/// Appends the appointment part of a select list: appointment columns, the reason
		/// description from the reason alias, and the appointment case's copay as [Patient Copay].
		/// It also adds the newest MWEVS14 verification status for this appointment, picked by
		/// highest [ID], and then the alias-prefixed case columns through AddCaseInfoFields. No
		/// leading comma is written, so this must follow 'select ' directly.
		/// </summary>
		private void AddAppointmentInfoFields(StringBuilder sb, string apptAlias, string apptCaseGuarPatAlias, string apptReasonAlias, string apptCaseAlias, string ins1Alias, string ins2Alias, string ins3Alias) {
			sb.AppendFormat("{0}.[ID],{0}.[Resource],{0}.[Date], {0}.[Status],{0}.[Start Time],{0}.[Case Number],{0}.[Length],{0}.[Name],{0}.[Provider],{0}.[Procedure Code],{0}.[Color],{0}.[Reason Code],{0}.[RepeatID],{0}.[Phone] as [Appt Home Phone],{0}.[Cell Phone] as [Appt Mobile Phone],{1}.[Description] as [Reason Description],{2}.[Copayment Amount] as [Patient Copay],(select top 1 [VerificationStatus] from [MWEVS14] evs where evs.[Appointment ID] = {0}.[ID] order by [ID] desc) as [VerificationStatus]", apptAlias, apptReasonAlias, apptCaseAlias);
			AddCaseInfoFields(sb, apptCaseAlias, apptCaseGuarPatAlias, ins1Alias, ins2Alias, ins3Alias);
		}

		/// <summary>
		/// Turns the current row of a query built with AddAppointmentInfoFields into an
		/// AppointmentInfo. The two case aliases must be the ones used when the select list was
		/// built, because case columns are read back through alias-prefixed names.
		/// </summary>
		private AppointmentInfo LoadAppointmentInfoRec(DbStmt s, string apptCaseAlias, string apptCaseGuarantorPatAlias) {
			AppointmentInfo r = new AppointmentInfo();
			r.Id = s.I("ID");
			r.Reason = s.S("Reason Description");
			r.ProviderCode = s.S("Provider");
			DateTime dt = s.T("Date");
			DateTime tt = s.T("Start Time");
			int len = s.I("Length");

			// Date and time live in separate columns. The date's short date text and the time's
			// hours, minutes and seconds are joined and parsed back; formatting and DateTime.Parse
			// both use the current culture. Example: a row with Start Time 09:15 and Length 30
			// starts at 09:15 and ends at 09:45 on that date, and a Length of 0 makes the end
			// equal the start.
			r.StartDateTime = DateTime.Parse(string.Format("{0} {1:D2}:{2:D2}:{3:D2}", dt.ToShortDateString(), tt.Hour, tt.Minute, tt.Second));
			if (len == 0)
				r.EndDateTime = r.StartDateTime;
			else {
				tt = tt.AddMinutes(len);
				r.EndDateTime = DateTime.Parse(string.Format("{0} {1:D2}:{2:D2}:{3:D2}", dt.ToShortDateString(), tt.Hour, tt.Minute, tt.Second));
			}

			// Phone preference is the appointment's home phone, then its cell phone. An empty
			// value and the blank mask '(   )    -' both count as no number. When neither is
			// usable, AppointmentPhone is left unset.
			bool hasPhone = false;
			string hmPhone = s.S("Appt Home Phone");
			if (!string.IsNullOrEmpty(hmPhone) && hmPhone != "(   )    -")
				hasPhone = true;
			else {
				hmPhone = s.S("Appt Mobile Phone");
				if (!string.IsNullOrEmpty(hmPhone) && hmPhone != "(   )    -")
					hasPhone = true;
			}

			// A row with a chart number is a patient appointment and gets a PatientInfo. Without a
			// chart number, the free-text Name becomes the description and Patient stays null, so
			// the case lookup below receives a null chart.
			bool isPatient = s.S("Chart Number", "") != "";
			if (isPatient) {
				r.Patient = LoadPatientInfoRec(s);
			}
			else {
				r.AppointmentDescription = s.S("Name");
			}

			if (hasPhone)
				r.AppointmentPhone = hmPhone;

			// Background color comes from the stored RGB value, 0 when missing; the text color is
			// always black.
			int rgb = s.I("Color", 0);
			r.AppointmentColor = new AppointmentColor() { RGB = rgb };
			r.AppointmentTextColor = new AppointmentColor() { Red = 0, Green = 0, Blue = 0 };

			// Maps the stored status codes '0' to '7' onto AppointmentStatusEnum. Any other value,
			// including null, leaves AppointmentStatus at its default.
			string medStatus = s.S("Status");
			switch (medStatus) {
				case "0":
					r.AppointmentStatus = AppointmentStatusEnum.Unconfirmed_Pending; break;
				case "1":
					r.AppointmentStatus = AppointmentStatusEnum.Confirmed; break;
				case "2":
					r.AppointmentStatus = AppointmentStatusEnum.CheckedIn_Waiting; break;
				case "3":
					r.AppointmentStatus = AppointmentStatusEnum.Missed; break;
				case "4":
					r.AppointmentStatus = AppointmentStatusEnum.Cancelled; break;
				case "5":
					r.AppointmentStatus = AppointmentStatusEnum.BeingSeen; break;
				case "6":
					r.AppointmentStatus = AppointmentStatusEnum.CheckedOut_Completed; break;
				case "7":
					r.AppointmentStatus = AppointmentStatusEnum.Rescheduled; break;
			}

			r.ResourceId = s.S("Resource");
			// A nonzero RepeatID marks a member of a repeating series; MobileLockAppointment
			// refuses to lock such rows.
			r.IsRepeating = s.I("RepeatID", 0) != 0;
			r.CopayAmount = s.D("Patient Copay", 0M);
			// The verification subquery yields the newest MWEVS14 value for the appointment. When
			// there is none, EligibilityStatusEnum.None is used. The stored integer is cast
			// straight to the enum.
			r.EligibilityStatus = (EligibilityStatusEnum)s.I("VerificationStatus", (int)EligibilityStatusEnum.None);

			// Grab the Appointment Case Information
			r.SelectedCase = LoadCaseInfoRec(s, r.Patient == null ? null : r.Patient.ChartId, apptCaseAlias, apptCaseGuarantorPatAlias);

			return r;
		}

		/// <summary>
		/// Extends the appointment select list with the note and the full patient-detail columns.
		/// The order of the pieces matters: the ',Note,' text supplies both the comma after the
		/// appointment fields and the one before AddPatientInfoFields, which emits neither.
		/// </summary>
		private void AddAppointmentDetailFields(StringBuilder sb, string apptAlias, string apptReasonAlias, string patAlias, string refPhysAlias, string ins1Alias, string ins2Alias, string ins3Alias, string apptCaseAlias, string apptCaseGuarPatAlias, string patCaseAlias, string patCaseGuarPatAlias) {
			AddAppointmentInfoFields(sb, apptAlias, apptCaseGuarPatAlias, apptReasonAlias, apptCaseAlias, ins1Alias, ins2Alias, ins3Alias);
			sb.AppendFormat(",{0}.Note,", apptAlias);
			AddPatientDetailFields(sb, patAlias, refPhysAlias, ins1Alias, ins2Alias, ins3Alias, patCaseAlias, patCaseGuarPatAlias);
		}

		/// <summary>
		/// Reads a row built by AddAppointmentDetailFields. PatientDetail is null when the chart
		/// number is blank, so appointments without a patient skip the separate balance query that
		/// LoadPatientDetailRec runs.
		/// </summary>
		private AppointmentDetail LoadAppointmentDetailRec(DbStmt s, FhConnection fhCon, string apptCaseAlias, string apptCaseGuarPatAlias, string patCaseAlias, string patCaseGuarPatAlias) {
			return new AppointmentDetail() {
				AppointmentInfo = LoadAppointmentInfoRec(s, apptCaseAlias, apptCaseGuarPatAlias),
				ApptNote = s.S("Note"),
				PatientDetail = string.IsNullOrWhiteSpace(s.S("Chart Number")) ? null : LoadPatientDetailRec(s, fhCon, s.S("Chart Number"), patCaseAlias, patCaseGuarPatAlias)
			};
		}

		/// <summary>
		/// Appends the patient columns, then a second block of fields. Insurance names come from
		/// the carrier aliases. Policy numbers and copay come from the patient-case alias. The
		/// referring physician's names and three phones come from the referral alias. Last come
		/// that case's prefixed columns. The carrier aliases are whatever the caller joined: in
		/// MakeAppointmentQuery they hang off the appointment's case, in QueryPatientDetail off the
		/// patient's default case.
		/// </summary>
		private void AddPatientDetailFields(StringBuilder sb, string patAlias, string refPhysAlias, string ins1Alias, string ins2Alias, string ins3Alias, string patCaseAlias, string patCaseGuarPatAlias) {
			AddPatientInfoFields(sb, patAlias);
			sb.Append(",");
			sb.AppendFormat("{1}.[Name] as [Primary Insurance Name], {0}.[Policy Number #1] [PrimaryPolicyNo],{2}.[Name] as [Secondary Insurance Name], {0}.[Policy Number #2] [SecondaryPolicyNo],{3}.[Name] as [Tertiary Insurance Name], {0}.[Policy Number #3] [TertiaryPolicyNo],{4}.[Last Name] as [Ref Phy Last Name],{4}.[First Name] as [Ref Phy First Name],{4}.[Office] as [Ref Physician Phone],{4}.[Phone] as [Ref Physician Main Phone], {4}.[Cell] as [Ref Physician Mobile Phone],{0}.[Copayment Amount] as [Patient Copay]", patCaseAlias, ins1Alias, ins2Alias, ins3Alias, refPhysAlias);
			AddCaseInfoFields(sb, patCaseAlias, patCaseGuarPatAlias, ins1Alias, ins2Alias, ins3Alias);
		}

		/// <summary>
		/// Builds a PatientDetail from one row, plus a balance computed by CalculatePatientBalance
		/// on its own new connection. The default case is read through the given aliases and is
		/// null when the LEFT JOIN found no case.
		/// </summary>
		private PatientDetail LoadPatientDetailRec(DbStmt s, FhConnection fhCon, string chartNo, string dfltCaseAlias, string dfltCaseGuarPatAlias) {
			// The referring phone falls back from office to main to cell, taking the first value
			// that is non-blank after trimming.
			string refPhone = s.S("Ref Physician Phone", "").Trim();
			if (refPhone == "")
				refPhone = s.S("Ref Physician Main Phone", "").Trim();
			if (refPhone == "")
				refPhone = s.S("Ref Physician Mobile Phone", "").Trim();
			CaseInfo dc = LoadCaseInfoRec(s, chartNo, dfltCaseAlias, dfltCaseGuarPatAlias);
			var balanceInfo = CalculatePatientBalance(s.S("Chart Number"), fhCon);
			return new PatientDetail() {
				Patient = LoadPatientInfoRec(s),
				PatientBilling = new PatientBillingInfo() {
					CopayAmount = s.D("Patient Copay", 0),
					PrimaryInsCarrier = s.S("Primary Insurance Name", ""),
					PrimaryPolicyNo = s.S("PrimaryPolicyNo", ""),
					SecondaryInsCarrier = s.S("Secondary Insurance Name", ""),
					SecondaryPolicyNo = s.S("SecondaryPolicyNo", ""),
					TertiaryInsCarrier = s.S("Tertiary Insurance Name", ""),
					TertiaryPolicyNo = s.S("TertiaryPolicyNo", ""),
					RefProvider = (s.S("Ref Phy First Name", "") + " " + s.S("Ref Phy Last Name", "")).Trim(),
					RefProviderPhone = DbToPhone(refPhone),
					DefaultCase = dc,
					AccountBalance = balanceInfo.Item1,
					AccountBalanceDetails = balanceInfo.Item2
				}
			};
		}

		/// <summary>
		/// Emits the patient column list with no leading or trailing comma and renames [Date of
		/// Birth] to [Birth Date]. LoadPatientInfoRec reads exactly these names, so every query
		/// using one must use the other.
		/// </summary>
		private void AddPatientInfoFields(StringBuilder sb, string patAlias) {
			sb.AppendFormat("{0}.[Chart Number],{0}.[First Name],{0}.[Middle Name],{0}.[Last Name],{0}.[Date of Birth] as [Birth Date],{0}.[Sex],{0}.[Street 1],{0}.[Street 2],{0}.[City],{0}.[State],{0}.[Zip Code],{0}.[Phone 1],{0}.[Phone 2],{0}.[Phone 3],{0}.[Social Security Number]", patAlias);
		}

		/// <summary>
		/// Returns every case of the chart, open or closed, each with its carrier names and
		/// guarantor name. The select starts with the constant 1 because AddCaseInfoFields begins
		/// with a comma. The aliases 'cs' and 'csgp' tie the select list, the joins and
		/// LoadCaseInfoRec together.
		/// </summary>
		public override CaseInfo[] QueryCases(FhConnection fhCon, string chartId) {
			using (DbCon dbCon = NewPracticeCon(fhCon, true))
			using (DbStmt s = dbCon.NewStmt()) {
				StringBuilder sb = new StringBuilder("select 1");
				AddCaseInfoFields(sb, "cs", "csgp", "i1", "i2", "i3");
				sb.Append(" from MWCAS cs left join MWPAT csgp on cs.[Guarantor] = csgp.[Chart Number] left join MWINS i1 on cs.[Insurance Carrier #1] = i1.[Code] left join MWINS i2 on cs.[Insurance Carrier #2] = i2.[Code] left join MWINS i3 on cs.[Insurance Carrier #3] = i3.[Code] where cs.[Chart Number] = :chartNo");
				s.AddPar("chartNo", chartId);
				s.Open(sb.ToString());
				List<CaseInfo> cases = new List<CaseInfo>();
				// An unknown chart yields an empty array, not null.
				while (s.Read())
					cases.Add(LoadCaseInfoRec(s, chartId, "cs", "csgp"));
				return cases.ToArray();
			}
		}

		/// <summary>
		/// Case columns take the case alias as a prefix and guarantor-name columns take the
		/// guarantor alias. For example, alias 'acs' gives acs_CaseCaseNo and 'acsgp' gives
		/// acsgp_CaseGuarantorFirstName. The prefixes let the appointment's case and the patient's
		/// default case sit in one row without name clashes.
		/// </summary>
		private void AddCaseInfoFields(StringBuilder sb, string caseAlias, string casePatAlias, string ins1Alias, string ins2Alias, string ins3Alias) {
			sb.AppendFormat(",{0}.[Case Number] {0}_CaseCaseNo,{0}.[Description] {0}_CaseDesc,{0}.[Case Closed] {0}_CaseClosed,{0}.[Guarantor] {0}_CaseGuarantor,{0}.[Insurance Carrier #1] {0}_CaseIns1Code,{1}.[Name] {0}_CaseIns1Name,{0}.[Policy Number #1] {0}_CasePolicyNo1,{0}.[Insurance Carrier #2] {0}_CaseIns2Code,{2}.[Name] {0}_CaseIns2Name,{0}.[Policy Number #2] {0}_CasePolicyNo2,{0}.[Insurance Carrier #3] {0}_CaseIns3Code,{3}.[Name] {0}_CaseIns3Name,{0}.[Policy Number #3] {0}_CasePolicyNo3,{4}.[First Name] {4}_CaseGuarantorFirstName,{4}.[Middle Name] {4}_CaseGuarantorMiddleName,{4}.[Last Name] {4}_CaseGuarantorLastName", caseAlias, ins1Alias, ins2Alias, ins3Alias, casePatAlias);
		}

		/// <summary>
		/// Returns null past the last row, or when the prefixed case number comes back as -1, which
		/// is how a case missing from a LEFT JOIN is recognised. CaseClosed is true only when its
		/// text reads 'true' in any letter case. GuarantorName is 'Last, First M' from
		/// MakeNameMobile with the middle initial only.
		/// </summary>
		private CaseInfo LoadCaseInfoRec(DbStmt s, string chartNo, string caseAlias, string caseGuarantorPatAlias) {
			if (s.IsEof || s.I(caseAlias + "_CaseCaseNo", -1) == -1)
				return null;

			return new CaseInfo() {
				CaseNumber = s.I(caseAlias + "_CaseCaseNo", 0),
				Description = s.S(caseAlias + "_CaseDesc"),
				CaseClosed = s.S(caseAlias + "_CaseClosed", "False").ToLower() == "true",
				Guarantor = s.S(caseAlias + "_CaseGuarantor"),
				GuarantorName = MakeNameMobile(s.S(caseGuarantorPatAlias + "_CaseGuarantorFirstName"), s.S(caseGuarantorPatAlias + "_CaseGuarantorMiddleName"), s.S(caseGuarantorPatAlias + "_CaseGuarantorLastName"), true),
				Insurance1Code = s.S(caseAlias + "_CaseIns1Code"),
				Insurance1Name = s.S(caseAlias + "_CaseIns1Name"),
				Insurance1PolicyNumber = s.S(caseAlias + "_CasePolicyNo1"),
				Insurance2Code = s.S(caseAlias + "_CaseIns2Code"),
				Insurance2Name = s.S(caseAlias + "_CaseIns2Name"),
				Insurance2PolicyNumber = s.S(caseAlias + "_CasePolicyNo2"),
				Insurance3Code = s.S(caseAlias + "_CaseIns3Code"),
				Insurance3Name = s.S(caseAlias + "_CaseIns3Name"),
				Insurance3PolicyNumber = s.S(caseAlias + "_CasePolicyNo3"),
				ChartId = chartNo
			};
		}

		/// <summary>
		/// Maps a row from AddPatientInfoFields to a PatientInfo. ChartId and Id both hold the
		/// chart number, and Weight is always blank.
		/// </summary>
		private PatientInfo LoadPatientInfoRec(DbStmt s) {
			PatientInfo dp = new PatientInfo();
			dp.ChartId = s.S("Chart Number");
			dp.Id = s.S("Chart Number");
			dp.FirstName = s.S("First Name");
			dp.MiddleName = s.S("Middle Name");
			dp.LastName = s.S("Last Name");
			dp.Weight = "";
			dp.DOB = s.T("Birth Date", DateTime.MinValue);
			// Age is set only for a known birth date: the year difference, minus one while this
			// year's birthday is still ahead. Example: with a year difference of 30 and the
			// birthday tomorrow, today.AddYears(-30) falls before the birth date, so Age becomes
			// '29'.
			if (dp.DOB > DateTime.MinValue) {
				DateTime today = DateTime.Today;
				int age = today.Year - dp.DOB.Year;
				if (dp.DOB > today.AddYears(-age))
					age--;
				dp.Age = age.ToString();
			}

			// Gender falls back to 'Unknown', which is also the default entry of the gender
			// dropdown list.
			dp.Gender = s.S("Sex", "Unknown");
			dp.SocialSecurity = s.S("Social Security Number");
			dp.PrimaryAddress = new AddressInfo() { Address1 = s.S("Street 1"), Address2 = s.S("Street 2"), City = s.S("City"), State = s.S("State"), Zip = s.S("Zip Code") };
			// PrimaryPhone prefers Phone 1, then Phone 3, then Phone 2, skipping empty values and
			// the blank mask. The numbered phones are also copied as home (1), work (2) and mobile
			// (3).
			string phone = DbToPhone(s.S("Phone 1"));
			if (!string.IsNullOrEmpty(phone) && phone != "(   )    -")
				dp.PrimaryPhone = phone;
			else {
				phone = s.S("Phone 3");
				if (!string.IsNullOrEmpty(phone) && phone != "(   )    -")
					dp.PrimaryPhone = phone;
				else {
					phone = s.S("Phone 2");
					if (!string.IsNullOrEmpty(phone) && phone != "(   )    -")
						dp.PrimaryPhone = phone;
				}
			}

			dp.HomePhone = DbToPhone(s.S("Phone 1"));
			dp.WorkPhone = DbToPhone(s.S("Phone 2"));
			dp.MobilePhone = DbToPhone(s.S("Phone 3"));

			return dp;
		}

		/// <summary>
		/// Builds the shared SELECT and FROM text for appointment queries; callers append the WHERE
		/// clause. The four case aliases callers must pass to the loaders come back through out
		/// parameters. Alias layout: a is the appointment, p its patient, r the reason, acs the
		/// appointment's own case, pcs the patient's default case, and acsgp and pcsgp their
		/// guarantors. The carriers i1 to i3 and the referring provider h are joined from acs.
		/// </summary>
		private StringBuilder MakeAppointmentQuery(DefaultCaseOption defaultCaseOpt, out string apptCaseAlias, out string apptCaseGuarPatAlias, out string patCaseAlias, out string patCaseGuarPatAlias) {
			StringBuilder sb = new StringBuilder("select ");
			apptCaseAlias = "acs";
			apptCaseGuarPatAlias = "acsgp";
			patCaseAlias = "pcs";
			patCaseGuarPatAlias = "pcsgp";
			AddAppointmentDetailFields(sb, "a", "r", "p", "h", "i1", "i2", "i3", apptCaseAlias, apptCaseGuarPatAlias, patCaseAlias, patCaseGuarPatAlias);

			sb.Append(" FROM [OHAPP] a");
			sb.Append(" LEFT JOIN [MWPAT] p ON p.[Chart Number] = a.[Chart Number]");
			sb.Append(" LEFT JOIN [OHRSN] r ON a.[Reason Code] = r.[Code]");

			sb.Append(" LEFT JOIN [MWCAS] acs ON a.[Case Number] = acs.[Case Number]");
			// The patient's default case is joined through a correlated subquery chosen by
			// defaultCaseOpt. LowestCase and HighestCase take the lowest or highest open case
			// number; DateModified takes the open case of the most recently modified transaction.
			// A patient with no open case keeps the row with null pcs columns, which
			// LoadCaseInfoRec turns into a null case.
			sb.Append(" LEFT JOIN [MWCAS] pcs ON p.[Chart Number] = pcs.[Chart Number]");
			sb.Append("  and pcs.[Case Number] = ");
			if (defaultCaseOpt == DefaultCaseOption.LowestCase) {
				sb.Append("(select top 1 [Case Number] from MWCAS where [Case Closed] = False and [Chart Number] = p.[Chart Number] order by [Case Number] ASC)");
			}
			else if (defaultCaseOpt == DefaultCaseOption.HighestCase) {
				sb.Append("(select top 1 [Case Number] from MWCAS where [Case Closed] = False and [Chart Number] = p.[Chart Number] order by [Case Number] DESC)");
			}
			else {
				sb.Append("(select top 1 t.[Case Number] from MWTRN t inner join MWCAS c on c.[Case Number] = t.[Case Number] where c.[Case Closed] = False and t.[Chart Number] = p.[Chart Number] order by t.[Date Modified] DESC)");
			}
			sb.Append(" LEFT JOIN [MWPAT] acsgp on acsgp.[Chart Number] = acs.[Guarantor]");
			sb.Append(" LEFT JOIN [MWPAT] pcsgp on pcsgp.[Chart Number] = pcs.[Guarantor]");

			sb.Append(" LEFT JOIN [MWINS] i1 ON acs.[Insurance Carrier #1] = i1.[Code]");
			sb.Append(" LEFT JOIN [MWINS] i2 ON acs.[Insurance Carrier #2] = i2.[Code]");
			sb.Append(" LEFT JOIN [MWINS] i3 ON acs.[Insurance Carrier #3] = i3.[Code]");

			sb.Append(" LEFT JOIN [MWRPH] h ON acs.[Referring Provider] = h.[Code]");

			return sb;
		}

		/// <summary>
		/// Returns non-cancelled appointments whose date lies in the date range and whose start
		/// time lies in the clock-time window, ordered by date, time and ID. The two are filtered
		/// separately. Example: with startDate at 08:00 on one day and endDate at 17:00 two days
		/// later, an 18:00 appointment on the middle day is excluded and a 09:00 one on the first
		/// day is included.
		/// </summary>
		public override AppointmentInfo[] QueryAppointmentsMobile(FhConnection fhCon, string[] providers, string[] resources, DateTime startDate, DateTime endDate) {
			using (DbCon dbCon = NewPracticeCon(fhCon, true))
			using (DbStmt s = dbCon.NewStmt()) {
				DefaultCaseOption defaultCaseOpt = GetDefaultCaseOption(fhCon.LogTag, s);
				string apptCaseAlias, apptCaseGuarPatAlias, patCaseAlias, patCaseGuarPatAlias;
				StringBuilder sb = MakeAppointmentQuery(defaultCaseOpt, out apptCaseAlias, out apptCaseGuarPatAlias, out patCaseAlias, out patCaseGuarPatAlias);

				// A null status is kept; only status '4' is excluded.
				sb.Append(" where (a.[Status] <> '4' or a.[Status] is null)");
				// Each provider gets its own numbered parameter (prov0, prov1 and so on), listed
				// in the IN clause in the same order.
				if (providers != null && providers.Length != 0) {
					sb.Append(" and Provider in('',");
					for (int i = 0; i < providers.Length; i++) {
						sb.AppendFormat("{0}:prov{1}", (i == 0 ? "" : ","), (i));
						s.AddPar("prov" + i, providers[i]);
					}
					sb.Append(")");
				}
				if (resources != null && resources.Length != 0) {
					sb.AppendFormat(" and a.Resource in(2,");
					for (int i = 0; i < resources.Length; i++) {
						sb.AppendFormat("{0}:res{1}", (i == 0 ? "" : ","), (i));
						s.AddPar("res" + i, resources[i]);
					}
					sb.Append(")");
				}
				// Dates are passed as MM/dd/yyyy text and times as hh:mm:ss tt text, so the time
				// part of startDate and endDate only affects the time filter.
				s.AddPar("startDate", string.Format("{0:D2}/{1:D2}/{2:D4}", startDate.Month, startDate.Day, startDate.Year));
				s.AddPar("endDate", string.Format("{0:D2}/{1:D2}/{2:D4}", endDate.Month, endDate.Day, endDate.Year));
				sb.Append(" and [Date] between :startDate AND :endDate");

				s.AddPar("startTime", startDate.ToString("hh:mm:ss tt"));
				s.AddPar("endTime", endDate.ToString("hh:mm:ss tt"));
				sb.Append(" and [Start Time] between :startTime AND :endTime");

				List<AppointmentInfo> list = new List<AppointmentInfo>();
				s.Open(sb.ToString() + " Order By [Date],[Start Time],[ID]");
				while (s.Read())
					list.Add(LoadAppointmentInfoRec(s, apptCaseAlias, apptCaseGuarPatAlias));
				return list.ToArray();
			}
		}

		/// <summary>
		/// Returns non-cancelled appointments whose combined date and start time fall between
		/// startDate and endDate inclusive, in date, time and ID order. The SQL narrows by date
		/// alone; the exact boundary check runs per row in code. Example: with startDate 09:00 on
		/// day D, a row on day D at 08:30 is read but dropped, while one at 09:00 is kept.
		/// </summary>
		public override AppointmentInfo[] QueryAppointments(FhConnection fhCon, string[] providers, string[] resources, DateTime startDate, DateTime endDate) {
			using (DbCon dbCon = NewPracticeCon(fhCon, true))
			using (DbStmt s = dbCon.NewStmt()) {
				DefaultCaseOption defaultCaseOpt = GetDefaultCaseOption(fhCon.LogTag, s);
				string apptCaseAlias, apptCaseGuarPatAlias, patCaseAlias, patCaseGuarPatAlias;
				StringBuilder sb = MakeAppointmentQuery(defaultCaseOpt, out apptCaseAlias, out apptCaseGuarPatAlias, out patCaseAlias, out patCaseGuarPatAlias);

				sb.Append(" where (a.[Status] <> '4' or a.[Status] is null)");
				if (providers != null && providers.Length != 0) {
					sb.Append(" and Provider in('',");
					for (int i = 0; i < providers.Length; i++) {
						sb.AppendFormat("{0}:prov{1}", (i == 0 ? "" : ","), (i));
						s.AddPar("prov" + i, providers[i]);
					}
					sb.Append(")");
				}
				if (resources != null && resources.Length != 0) {
					sb.AppendFormat(" and a.Resource in(2,");
					for (int i = 0; i < resources.Length; i++) {
						sb.AppendFormat("{0}:res{1}", (i == 0 ? "" : ","), (i));
						s.AddPar("res" + i, resources[i]);
					}
					sb.Append(")");
				}
				// The SQL lower bound is one day before startDate's date. The upper bound is
				// endDate's date, so every appointment on the end day is read and left to the
				// per-row check.
				DateTime startDateAdj = startDate.AddDays(-1);
				s.AddPar("startDate", string.Format("{0:D2}/{1:D2}/{2:D4}", startDateAdj.Month, startDateAdj.Day, startDateAdj.Year));
				s.AddPar("endDate", string.Format("{0:D2}/{1:D2}/{2:D4}", endDate.Month, endDate.Day, endDate.Year));
				sb.Append(" and [Date] between :startDate AND :endDate");

				List<AppointmentInfo> list = new List<AppointmentInfo>();
				s.Open(sb.ToString() + " Order By [Date],[Start Time],[ID]");
				while (s.Read()) {
					DateTime apptDt = s.T("Date");
					// The row's start is its Date plus the minutes past midnight of its Start
					// Time, compared inclusively with both ends of the range.
					DateTime apptStartDateTime = apptDt.AddMinutes(s.T("Start Time").TimeOfDay.TotalMinutes);
					if (apptStartDateTime >= startDate && apptStartDateTime <= endDate)
						list.Add(LoadAppointmentInfoRec(s, apptCaseAlias, apptCaseGuarPatAlias));
				}
				return list.ToArray();
			}
		}

		/// <summary>
		/// Loads one appointment with patient detail, default case and balance, or returns null
		/// when no row has that ID.
		/// </summary>
		public override AppointmentDetail QueryAppointmentDetail(FhConnection fhCon, int appointmentId) {
			using (DbCon dbCon = NewPracticeCon(fhCon, true))
			using (DbStmt s = dbCon.NewStmt()) {
				DefaultCaseOption defaultCaseOpt = GetDefaultCaseOption(fhCon.LogTag, s);
				string apptCaseAlias, apptCaseGuarPatAlias, patCaseAlias, patCaseGuarPatAlias;
				StringBuilder sb = MakeAppointmentQuery(defaultCaseOpt, out apptCaseAlias, out apptCaseGuarPatAlias, out patCaseAlias, out patCaseGuarPatAlias);

				sb.Append(" where [ID] = " + appointmentId);
				if (s.Open(sb.ToString()))
					return LoadAppointmentDetailRec(s, fhCon, apptCaseAlias, apptCaseGuarPatAlias, patCaseAlias, patCaseGuarPatAlias);
				return null;
			}
		}

		/// <summary>
		/// Formats 'Last, First Middle', skipping empty parts along with their separators; with
		/// middleInitialOnly, only the middle name's first character is kept. Example: last ' LAST
		/// ', first 'FIRST', middle 'MID' gives 'LAST, FIRST M' with the flag and 'LAST, FIRST MID'
		/// without. With only a first name the result is just that name.
		/// </summary>
		private string MakeNameMobile(string first, string middle, string last, bool middleInitialOnly) {
			string ret = (last ?? "").Trim();
			if (!string.IsNullOrWhiteSpace(first)) {
				ret += (ret == "" ? "" : ", ") + first.Trim();
			}
			if (!string.IsNullOrWhiteSpace(middle)) {
				if (middleInitialOnly)
					middle = middle.Trim().Substring(0, 1);
				ret += (ret == "" ? "" : " ") + middle.Trim();
			}
			return ret;
		}

		/// <summary>
		/// Inserts an appointment from a mobile session and returns its new ID, or -1 when the ID
		/// query yields no row. ModifiedUser is the session's Identity1; a missing session or
		/// identity is logged and the row is still written with a blank user. Date and Start Time
		/// both receive the full start DateTime, Length is end minus start in minutes, and Case
		/// Number is null without a selected case.
		/// </summary>
		public override int CreateAppointmentMobile(FhConnection fhCon, FhConnection.MobileSession ses, AppointmentInfo appt, string apptNote) {
			using (DbCon dbCon = NewPracticeCon(fhCon, true))
			using (DbStmt s = dbCon.NewStmt()) {
				string fromUser = ses == null ? "" : ses.Identity1 ?? "";
				if (fromUser == "")
					Log.Error(fhCon.LogTag, "CreateAppointmentMobile - no user!");

				PatientInfo pt = appt.Patient;
				// The stored appointment name is 'Last, First Middle' with the full middle name.
				string name = MakeNameMobile(pt.FirstName, pt.MiddleName, pt.LastName, false);

				DateTime now = DateTime.Now;
				s.Insert("OHAPP",
					"Provider", appt.ProviderCode,
					"Date", appt.StartDateTime,
					"Start Time", appt.StartDateTime,
					"Length", (appt.EndDateTime - appt.StartDateTime).TotalMinutes,
					"Chart Number", appt.Patient.ChartId,
					"Name", name,
					"Reason Code", appt.Reason,
					"Note", apptNote,
					"Web Appointment", false,
					"Is Break", false,
					"Phone", PhoneToDb(pt.HomePhone),
					"Cell Phone", PhoneToDb(pt.MobilePhone),
					"Color", appt.AppointmentColor.RGB,
					"Status", appt.AppointmentStatus,
					"ModifiedUser", fromUser,
					"Case Number", appt.SelectedCase == null ? (int?)null : appt.SelectedCase.CaseNumber,
					"Resource",appt.ResourceId,
					"Date Created", now,
					"Date Modified", now
				);

				// lastautoinc(connection) asks the server for the last auto-increment value
				// created on this connection, so it must run on the same connection right after
				// the insert.
				if (s.Open("select lastautoinc(connection) apptId from system.iota"))
					return s.I("apptId");
				return -1;
			}
		}

		/// <summary>
		/// Saves changes to an appointment locked earlier by MobileLockAppointment in the same
		/// session. The lock record is taken out of the session under the RecordLocks lock before
		/// any work, so a second call for the same appointment finds no lock and throws. The update
		/// and an HL7Trigger row go through the lock's own statement and are committed together by
		/// Tran.End(true). The finally block disposes the lock record whether or not the commit
		/// happened.
		/// </summary>
		public override void UpdateAppointmentMobile(FhConnection fhCon, FhConnection.MobileSession ses, AppointmentInfo appt, string apptNote) {
			LockRec lr;
			lock (ses.RecordLocks) {
				string keyName = "OHAPP_" + appt.Id;
				if (!ses.RecordLocks.ContainsKey(keyName))
					throw new Exception("Appointment lock not found for appt " + appt.Id);
				lr = ses.RecordLocks[keyName];
				ses.RecordLocks.Remove(keyName);
			}
			try {
				string fromUser = ses == null ? "" : ses.Identity1 ?? "";
				if (fromUser == "")
					Log.Error(fhCon.LogTag, "UpdateAppointmentMobile - no user!");

				PatientInfo pt = appt.Patient;
				string name = MakeNameMobile(pt.FirstName, pt.MiddleName, pt.LastName, false);

				lr.Stmt.Update("OHAPP",
					"*ID", appt.Id,
					"Provider", appt.ProviderCode,
					"Date", appt.StartDateTime,
					"Start Time", appt.StartDateTime,
					"Length", (appt.EndDateTime - appt.StartDateTime).TotalMinutes,
					"Chart Number", appt.Patient.ChartId,
					"Name", name,
					"Reason Code", appt.Reason,
					"Note", apptNote,
					"Phone", PhoneToDb(pt.HomePhone),
					"Cell Phone", PhoneToDb(pt.MobilePhone),
					"Color", appt.AppointmentColor.RGB,
					"Status", appt.AppointmentStatus,
					"ModifiedUser", fromUser,
					"Case Number", appt.SelectedCase == null ? (int?)null : appt.SelectedCase.CaseNumber,
					"Resource", appt.ResourceId,
					"Date Modified", DateTime.Now
				);

				// post to trigger table '4-update' but only when modified by 'mobile' user
				DbStmt s = lr.Stmt;
				// CaseID is null when there is no selected case or its number is not positive;
				// CharID and IntID carry the chart number and appointment ID.
				s.Insert("HL7Trigger",
					"ID", Guid.NewGuid().ToString("N"),
					"HL7MsgType", 0,
					"EventType", 4,
					"CreateDt", DateTime.Now,
					"CharID", appt.Patient.ChartId,
					"IntID", appt.Id,
					"CaseID", appt.SelectedCase == null || appt.SelectedCase.CaseNumber <= 0 ? (int?)null : appt.SelectedCase.CaseNumber,
					"TableType", 1,
					"Status", 0,
					"CreatedBy", "14");

				// commit the sql
				lr.Tran.End(true);
			}
			finally {
				lr.Dispose();
			}
		}

		/// <summary>
		/// Releases a lock taken by MobileLockAppointment without saving: the lock record is
		/// removed from the session and disposed. It throws when the session is unknown or holds no
		/// lock for this appointment, so a second unlock fails.
		/// </summary>
		public override void MobileUnlockAppointment(FhConnection fhCon, string mobileSessionId, int appointmentId) {
			FhConnection.MobileSession ses = fhCon.GetMobileSession(mobileSessionId);
			if (ses == null)
				throw new Exception(string.Format("Session {0} not found", mobileSessionId));
			LockRec lr;
			lock (ses.RecordLocks) {
				string keyName = "OHAPP_" + appointmentId;
				if (!ses.RecordLocks.ContainsKey(keyName))
					throw new Exception("Appointment lock not found for appt " + appointmentId);
				lr = ses.RecordLocks[keyName];
				ses.RecordLocks.Remove(keyName);
			}
			lr.Dispose();
		}

		/// <summary>
		/// Starts an edit of one appointment by opening a connection and transaction, locking the
		/// row, and reading the appointment and its note. On success it returns the appointment and
		/// note; otherwise it returns a null appointment with 'NOTFOUND', 'LOCKED' or 'REPEATING'.
		/// On success the LockRec, which owns the connection, transaction and statement, is stored
		/// in the session under 'OHAPP_' plus the ID. It stays open until UpdateAppointmentMobile
		/// or MobileUnlockAppointment disposes it.
		/// </summary>
		public override Tuple<AppointmentInfo, string> MobileLockAppointment(FhConnection fhCon, string mobileSessionId, int appointmentId) {
			LockRec lr = new LockRec();
			bool recLocked = false;
			try {
				lr.Con = NewPracticeCon(fhCon, true);
				lr.Tran = new DbTran(lr.Con);
				lr.Stmt = lr.Con.NewStmt();
				DefaultCaseOption defaultCaseOpt = GetDefaultCaseOption(fhCon.LogTag, lr.Stmt);
				lr.Stmt.AddPar("id", appointmentId);
				try {
					// zero-length update effectively 'locks' the record, so no subsequent "MV"s
					if (lr.Stmt.Exec("update OHAPP set [Name]=[Name] where [ID] = :id") == 0) {
						Log.Error(fhCon.LogTag, "MobileLockAppointment - appointment {0} not found", appointmentId);
						return Tuple.Create((AppointmentInfo)null, "NOTFOUND");
					}
				}
				catch (Advantage.Data.Provider.AdsException ax) {
					// Advantage error 5035 is taken to mean another user holds the row, as the log
					// text says; the caller gets 'LOCKED' and any other database error propagates.
					if (ax.Number == 5035) {
						Log.Exception(fhCon.LogTag, ax, "Lock failed");
						return Tuple.Create((AppointmentInfo)null, "LOCKED");
					}
					else
						throw;
				}

				// The detail query runs on the same statement and transaction that hold the lock,
				// so it reads the row just locked.
				string apptCaseAlias, apptCaseGuarPatAlias, patCaseAlias, patCaseGuarPatAlias;
				StringBuilder sb = MakeAppointmentQuery(defaultCaseOpt, out apptCaseAlias, out apptCaseGuarPatAlias, out patCaseAlias, out patCaseGuarPatAlias);

				sb.Append(" where [ID] = :id");
				lr.Stmt.AddPar("id", appointmentId);
				lr.Stmt.Open(sb.ToString());

				// cannot modify repeating appointment
				if (lr.Stmt.I("RepeatID", 0) != 0)
					return Tuple.Create((AppointmentInfo)null, "REPEATING");

				AppointmentInfo appt = LoadAppointmentInfoRec(lr.Stmt, apptCaseAlias, apptCaseGuarPatAlias);
				string note = lr.Stmt.S("Note", "");

				// add to mobile session
				FhConnection.MobileSession ses = fhCon.GetMobileSession(mobileSessionId);
				if (ses == null)
					throw new Exception(string.Format("Mobile session {0} not found", mobileSessionId));
				// Only one lock per appointment per session is allowed. A second lock throws, and
				// because recLocked is still false the finally block then disposes the resources
				// of this new lock record.
				lock (ses.RecordLocks) {
					string keyName = "OHAPP_" + appointmentId;
					if (ses.RecordLocks.ContainsKey(keyName))
						throw new Exception("Appointment lock already exists for appt " + appointmentId);
					ses.RecordLocks.Add(keyName, lr);
				}
				// From here the session owns lr; setting recLocked stops the finally block from
				// disposing what the session now holds.
				recLocked = true;
				return new Tuple<AppointmentInfo, string>(appt, note);
			}
			finally {
				// Every early return and exception before the hand-off lands here, and the
				// statement, transaction and connection are disposed in the reverse order of their
				// creation.
				if (!recLocked) {
					if (lr.Stmt != null) lr.Stmt.Dispose();
					if (lr.Tran != null) lr.Tran.Dispose();
					if (lr.Con != null) lr.Con.Dispose();
				}
			}
		}

		/// <summary>
		/// Deletes an appointment by ID. It returns '' on success, 'NOTFOUND' when no row was
		/// deleted, or 'LOCKED' for Advantage error 5035; other database errors propagate.
		/// </summary>
		public override string DeleteAppointment(FhConnection fhCon, int apptId, string id1) {

			using (DbCon dbCon = NewPracticeCon(fhCon, true))
			using (DbStmt s = dbCon.NewStmt()) {
				try {
					s.AddPar("id", apptId);
					if (s.Exec("delete from OHAPP where [ID] = :id") == 0) {
						return "NOTFOUND";
					}
					return "";
				}
				catch (Advantage.Data.Provider.AdsException ax) {
					if (ax.Number == 5035) {
						Log.Exception(fhCon.LogTag, ax, "Delete failed (record locked)");
						return "LOCKED";
					}
					else
						throw;
				}
			}
		}

		/// <summary>
		/// Lists active providers sorted by last, first and middle name. Each carries the same
		/// scheduler defaults from the first OHOPT row: Default Interval in minutes (15 when
		/// missing), and start and end times (08:00 and 16:00 when null).
		/// </summary>
		public override ProviderInfo[] QueryProviders(FhConnection fhCon) {
			using (DbCon dbCon = NewPracticeCon(fhCon, true))
			using (DbStmt s = dbCon.NewStmt()) {
				List<ProviderInfo> results = new List<ProviderInfo>();

				// Get default appointment length from the scheduler options table
				s.Open("select top 1 [Default Interval], [Start Time], [End Time] from [OHOPT]");
				int defaultAppointmentLength = s.I("Default Interval", 15);
				TimeSpan startTime = s.IsNull("Start Time") ? new TimeSpan(8, 0, 0) : s.T("Start Time").TimeOfDay;
				TimeSpan endTime = s.IsNull("End Time") ? new TimeSpan(16, 0, 0) : s.T("End Time").TimeOfDay;

				s.Open("SELECT [Code],[First Name],[Middle Name],[Last Name],[Phone] FROM [MWPHY] WHERE [Inactive] = false order by [Last Name],[First Name],[Middle Name]");
				while (s.Read()) {
					results.Add(new ProviderInfo() {
						UserId = s.S("Code"),
						FirstName = s.S("First Name"),
						MiddleName = s.S("Middle Name"),
						LastName = s.S("Last Name"),
						Phone = DbToPhone(s.S("Phone")),
						DefaultAppointmentLengthMinutes = defaultAppointmentLength,
						StartTime = startTime,
						EndTime = endTime
					});
				}
				return results.ToArray();
			}
		}

		/// <summary>
		/// Lists scheduling resources ordered by description then code; each gets zero default
		/// length and zero start and end times.
		/// </summary>
		public override ResourceInfo[] QueryResources(FhConnection fhCon) {
			using (DbCon dbCon = NewPracticeCon(fhCon, true))
			using (DbStmt s = dbCon.NewStmt()) {
				List<ResourceInfo> results = new List<ResourceInfo>();
				s.Open("select Resource, Description from OHRM order by Description, Resource");
				while (s.Read()) {
					results.Add(new ResourceInfo() {
						Id = s.S("Resource"),
						Name = s.S("Description"),
						DefaultAppointmentLengthMinutes = 0,
						StartTime = new TimeSpan(0, 0, 0),
						EndTime = new TimeSpan(0, 0, 0)
					});
				}
				return results.ToArray();
			}
		}

		/// <summary>
		/// Loads one patient's detail: the default case picked by the practice's case option, that
		/// case's carriers, the referring provider, and the account balance. Unlike
		/// MakeAppointmentQuery, the carrier and referral joins here go through the patient's
		/// default case. A chart with no row throws.
		/// </summary>
		public override PatientDetail QueryPatientDetail(FhConnection fhCon, string chartNo) {
			using (DbCon dbCon = NewPracticeCon(fhCon, true))
			using (DbStmt s = dbCon.NewStmt()) {
				StringBuilder sb = new StringBuilder("select top 1 ");
				AddPatientDetailFields(sb, "p", "rp", "i1", "i2", "i3", "pcs", "pcsgp");

				sb.Append(" from [MWPAT] p");
				sb.Append(" LEFT JOIN [MWCAS] pcs ON p.[Chart Number] = pcs.[Chart Number]");
				sb.Append("  and pcs.[Case Number] = ");
				// The case option read here decides which open case becomes pcs, with the same
				// three subqueries as MakeAppointmentQuery.
				DefaultCaseOption defaultCaseOpt = GetDefaultCaseOption(fhCon.LogTag, s);
				if (defaultCaseOpt == DefaultCaseOption.LowestCase) {
					sb.Append("(select top 1 [Case Number] from MWCAS where [Case Closed] = False and [Chart Number] = p.[Chart Number] order by [Case Number] ASC)");
				}
				else if (defaultCaseOpt == DefaultCaseOption.HighestCase) {
					sb.Append("(select top 1 [Case Number] from MWCAS where [Case Closed] = False and [Chart Number] = p.[Chart Number] order by [Case Number] DESC)");
				}
				else {
					sb.Append("(select top 1 t.[Case Number] from MWTRN t inner join MWCAS c on c.[Case Number] = t.[Case Number] where c.[Case Closed] = False and t.[Chart Number] = p.[Chart Number] order by t.[Date Modified] DESC)");
				}
				sb.Append(" LEFT JOIN [MWPAT] pcsgp on pcsgp.[Chart Number] = pcs.[Guarantor]");

				sb.Append(" LEFT JOIN [MWRPH] rp ON pcs.[Referring Provider] = rp.[Code]");

				sb.Append(" LEFT JOIN [MWINS] i1 ON pcs.[Insurance Carrier #1] = i1.[Code]");
				sb.Append(" LEFT JOIN [MWINS] i2 ON pcs.[Insurance Carrier #2] = i2.[Code]");
				sb.Append(" LEFT JOIN [MWINS] i3 ON pcs.[Insurance Carrier #3] = i3.[Code]");

				sb.Append(" where p.[Chart Number] = :chartNo");
				s.AddPar("chartNo", chartNo);
				if (s.Open(sb.ToString()))
					return LoadPatientDetailRec(s, fhCon, chartNo, "pcs", "pcsgp");

				throw new Exception(string.Format("Patient '{0}' not found", chartNo));
			}
		}

		/// <summary>
		/// Lists active address-book entries of type Facility or Laboratory, ordered by name.
		/// </summary>
		public override FacilityInfo[] QueryFacilities(FhConnection fhCon) {
			List<FacilityInfo> ret = new List<FacilityInfo>();
			using (DbCon dbCon = NewPracticeCon(fhCon, true))
			using (DbStmt s = dbCon.NewStmt()) {
				s.Open("SELECT [Code],[Name] FROM mwadd WHERE (Type='Facility' OR Type='Laboratory') AND [Inactive] = false order by [Name]");
				while (s.Read())
					ret.Add(new FacilityInfo() { Code = s.S("Code"), Name = s.S("Name") });
				return ret.ToArray();
			}
		}

		/// <summary>
		/// Lists every reason with its default color and length, ordered by description then code;
		/// the text color is always 0.
		/// </summary>
		public override List<AppointmentReason> QueryAppointmentReasons(FhConnection fhCon) {
			List<AppointmentReason> results = new List<AppointmentReason>();

			using (DbCon con = NewPracticeCon(fhCon, true))
			using (DbStmt cmd = con.NewStmt()) {
				cmd.Open("select [Code], [Description], [Default Appointment Color], [Default Appointment Length] from [OHRSN] order by [Description], [Code]");

				while (cmd.Read())
					results.Add(new AppointmentReason { Code = cmd.S("Code"), Description = cmd.S("Description"), AppointmentColor = new AppointmentColor { RGB = cmd.I("Default Appointment Color") }, AppointmentTextColor = new AppointmentColor { RGB = 0 }, DefaultAppointmentLengthMinutes = cmd.I("Default Appointment Length") });
			}

			return results;
		}

		/// <summary>
		/// Reads the data for an intake form for one chart, or returns null when the chart is not
		/// found. The patient is joined to all its cases, and the ORDER BY, chosen by the case
		/// option, decides which single row 'top 1' returns. That row holds the lowest or highest
		/// case number, or the most recently modified case. Coded values pass through FixupCode
		/// against the matching dropdown list.
		/// </summary>
		public override PatientIntake QueryPatientIntake(FhConnection fhCon, string chartNumber) {
			using (DbCon dbCon = NewPracticeCon(fhCon, true))
			using (DbStmt s = dbCon.NewStmt()) {
				string selString = "select top 1 p.[Chart Number], " +
					" p.[Last Name], " +
					" p.[First Name], " +
					" p.[Middle Name], " +
					" p.[Street 1], " +
					" p.[Street 2], " +
					" p.City, p.State, p.[Zip Code], p.Country, p.[Phone 1],p.[Phone 2], " +
					" p.[Phone 3], " +
					" p.Email, p.[Date of Birth], p.Sex, p.[Social Security Number], " +
					" c.[Marital Status], " +
					" p.Ethnicity,p.Language, p.Race," +
					"c.[Guarantor], " +
					" c.[Assigned Provider],rp.[Last Name] as RefProvLastName, " +
					" rp.[First Name] as RefProvFirstName, " +
					" rp.[Middle Initial] as RefProvMI, " +
					" rp.[Credentials] as RefProvCreds," +
					"rs.Name as [Referral Source]," +
					"e.Name as EmployerName, " +
					" e.[Street 1] as EStreet1, " +
					" e.[Street 2] as EStreet2, " +
					" e.[City] as ECity, " +
					" e.[State] as EState, " +
					" e.[Zip Code] as EZipCode, " +
					" c.[Employment Status]," +
					"g.[Last Name] as GLastName, " +
					" g.[First Name] as GFirstName, " +
					" g.[Middle Name] as GMiddleName, " +
					" g.[Street 1] as GStreet1, " +
					" g.[Street 2] as GStreet2, " +
					" g.[City] as GCity, " +
					" g.[State] as GState, " +
					" g.[Zip Code] as GZipCode," +
					" g.Country as GuarCountry,g.[Phone 1] as GPhone1, " +
					" g.[Phone 2] as GPhone2, " +
					" g.[Phone 3] as GPhone3, " +
					" p.[Contact Name], p.[Contact Phone 1], p.[Contact Phone 2]," +
					"i1.[Name] as I1Name, " +
					" p1.[Last Name] as P1LastName, " +
					" p1.[First Name] as P1FirstName, " +
					" p1.[Middle Name] as P1MiddleName, " +
					" p1.[Street 1] as P1Street1, " +
					" p1.[Street 2] as P1Street2, " +
					" p1.[City] as P1City, " +
					" p1.[State] as P1State, " +
					" p1.[Zip Code] as P1ZipCode, P1.Country as P1Country, " +
					" c.[Insured Relationship Code #1], " +
					" c.[Policy Number #1], " +
					" c.[Group Number #1]," +
					"i2.[Name] as I2Name, " +
					" p2.[Last Name] as P2LastName, " +
					" p2.[First Name] as P2FirstName, " +
					" p2.[Middle Name] as P2MiddleName, " +
					" p2.[Street 1] as P2Street1, " +
					" p2.[Street 2] as P2Street2, " +
					" p2.[City] as P2City, " +
					" p2.[State] as P2State, " +
					" p2.[Zip Code] as P2ZipCode, P2.Country as P2Country, " +
					"c.[Insured Relationship Code #2], " +
					" c.[Policy Number #2], " +
					" c.[Group Number #2]," +
					"i3.[Name] as I3Name, " +
					" p3.[Last Name] as P3LastName, " +
					" p3.[First Name] as P3FirstName, " +
					" p3.[Middle Name] as P3MiddleName, " +
					" p3.[Street 1] as P3Street1, " +
					" p3.[Street 2] as P3Street2, " +
					" p3.[City] as P3City, " +
					" p3.[State] as P3State, " +
					" p3.[Zip Code] as P3ZipCode, P3.Country as P3Country, " +
					" c.[Insured Relationship Code #3], " +
					" c.[Policy Number #3], " +
					" c.[Group Number #3] " +
					" from mwpat as p " +
					" left join mwcas as c on c.[Chart Number] = p.[Chart Number]" +
					" left join mwadd as e on e.Code = c.Employer " +
					" left join mwpat as g on g.[Chart Number] = c.[Guarantor] " +
					" left join mwins as i1 on i1.Code = c.[Insurance Carrier #1] " +
					" left join mwins as i2 on i2.Code = c.[Insurance Carrier #2] " +
					" left join mwins as i3 on i3.Code = c.[Insurance Carrier #3] " +
					" left join mwpat as p1 on p1.[Chart Number] = c.[Insured #1] " +
					" left join mwpat as p2 on p2.[Chart Number] = c.[Insured #2] " +
					" left join mwpat as p3 on p3.[Chart Number] = c.[Insured #3] " +
					" left join mwadd as rs on c.[Referral Source] = rs.Code and rs.[Type] = 'Referral Source'" +
					" left join mwrph as rp on c.[Referring Provider] = rp.Code" +
					" where p.[Chart Number] = :chartNo";

				//Determine which case has the date we want to pull from for the Patient's Case data
				DefaultCaseOption defaultCaseOpt = GetDefaultCaseOption(fhCon.LogTag, s);
				// The ORDER BY is appended after the WHERE clause, so it has to be the last text
				// added to selString.
				if (defaultCaseOpt == DefaultCaseOption.LowestCase) {
					selString += " Order By c.[Case Number] ASC";
				}
				else if (defaultCaseOpt == DefaultCaseOption.HighestCase) {
					selString += " Order By c.[Case Number] DESC";
				}
				else {
					selString += " Order By c.[Date Modified] DESC";
				}


				s.AddPar("chartNo", chartNumber);
				if (s.Open(selString)) {
					PatientDropDownLists ddl = DropdownLists;
					string r1, r2;
					// SplitRaceString gives the two race values for Race1 and Race2;
					// SavePatientIntake joins them again with '^'.
					SplitRaceString(s.S("Race"), out r1, out r2);
					return new PatientIntake {
						ChartNumber = s.S("Chart Number"),
						LastName = s.S("Last Name"),
						FirstName = s.S("First Name"),
						MiddleName = s.S("Middle Name"),
						Street1 = s.S("Street 1"),
						Street2 = s.S("Street 2"),
						City = s.S("City"),
						State = s.S("State"),
						ZipCode = s.S("Zip Code"),
						Country = s.S("Country"),
						HomePhone = DbToPhone(s.S("Phone 1")),
						WorkPhone = DbToPhone(s.S("Phone 2")),
						CellPhone = DbToPhone(s.S("Phone 3")),
						EMail = s.S("Email"),
						DateOfBirth = s.IsNull("Date of Birth") ? "" : s.T("Date of Birth").ToString("MM/dd/yyyy"),
						Sex = FixupCode(ddl.GenderList, s.S("Sex")),
						SocialSecurityNumber = s.S("Social Security Number"),
						MaritalStatus = FixupCode(ddl.MaritalStatusList, s.S("Marital Status")),
						Ethnicity = FixupCode(ddl.EthnicityList, s.S("Ethnicity", "")),
						Language = FixupCode(ddl.LanguageList, s.S("Language")),
						Race1 = r1,
						Race2 = r2,
						AssignedProvider = s.S("Assigned Provider"),
						ReferringProvider = FormatProvName(s.S("RefProvFirstName"), s.S("RefProvMI"), s.S("RefProvLastName"), s.S("RefProvCreds")),
						ReferralSource = s.S("Referral Source"),
						Employer = s.S("EmployerName"),
						EmpStreet1 = s.S("EStreet1"),
						EmpStreet2 = s.S("EStreet2"),
						EmpCity = s.S("ECity"),
						EmpState = s.S("EState"),
						EmpZipCode = s.S("EZipCode"),
						EmploymentStatus = FixupCode(ddl.EmploymentStatusList, s.S("Employment Status")),
						Self = s.S("Guarantor") == s.S("Chart Number") ? "Y" : "N",
						GuarLastName = s.S("GLastName"),
						GuarFirstName = s.S("GFirstName"),
						GuarMiddleName = s.S("GMiddleName"),
						GuarStreet1 = s.S("GStreet1"),
						GuarStreet2 = s.S("GStreet2"),
						GuarCity = s.S("GCity"),
						GuarState = s.S("GState"),
						GuarZipCode = s.S("GZipCode"),
						GuarCountry = s.S("GuarCountry"),
						GuarHomePhone = DbToPhone(s.S("GPhone1")),
						GuarWorkPhone = DbToPhone(s.S("GPhone2")),
						GuarCellPhone = DbToPhone(s.S("GPhone3")),
						ContactName = s.S("Contact Name"),
						ContactPhone = DbToPhone(s.S("Contact Phone 1")),
						Ins1Name = s.S("I1Name"),
						Ins1LastName = s.S("P1LastName"),
						Ins1FirstName = s.S("P1FirstName"),
						Ins1MiddleName = s.S("P1MiddleName"),
						Ins1Street1 = s.S("P1Street1"),
						Ins1Street2 = s.S("P1Street2"),
						Ins1City = s.S("P1City"),
						Ins1State = s.S("P1State"),
						Ins1ZipCode = s.S("P1ZipCode"),
						Ins1Country = s.S("P1Country"),
						Ins1Relationship = FixupCode(ddl.RelationshipList, InsuredRelationship(s.S("Insured Relationship Code #1"))),
						Ins2Name = s.S("I2Name"),
						Ins2LastName = s.S("P2LastName"),
						Ins2FirstName = s.S("P2FirstName"),
						Ins2MiddleName = s.S("P2MiddleName"),
						Ins2Street1 = s.S("P2Street1"),
						Ins2Street2 = s.S("P2Street2"),
						Ins2City = s.S("P2City"),
						Ins2State = s.S("P2State"),
						Ins2ZipCode = s.S("P2ZipCode"),
						Ins2Country = s.S("P2Country"),
						Ins2Relationship = FixupCode(ddl.RelationshipList, InsuredRelationship(s.S("Insured Relationship Code #2"))),
						Ins3Name = s.S("I3Name"),
						Ins3LastName = s.S("P3LastName"),
						Ins3FirstName = s.S("P3FirstName"),
						Ins3MiddleName = s.S("P3MiddleName"),
						Ins3Street1 = s.S("P3Street1"),
						Ins3Street2 = s.S("P3Street2"),
						Ins3City = s.S("P3City"),
						Ins3State = s.S("P3State"),
						Ins3ZipCode = s.S("P3ZipCode"),
						Ins3Country = s.S("P3Country"),
						Ins3Relationship = FixupCode(ddl.RelationshipList, InsuredRelationship(s.S("Insured Relationship Code #3")))
					};
				}
				return null;
			}
		}

		/// <summary>
		/// Writes one MWMPP row holding an intake submission. Each form value becomes a column
		/// parameter and, unless fromScheduler is set, also a row of an HTML summary stored in
		/// IntakeData. From the scheduler, IntakeData gets schedulerNotes instead and no HTML is
		/// built. Appointment date, time and provider come from GetAppointmentInfo, and the
		/// practice name goes to GetSignedFormData when forms were signed.
		/// </summary>
		public override void SavePatientIntake(FhConnection fhCon, PatientIntake data, bool fromScheduler, string schedulerNotes = "") {
			using (DbCon dbCon = NewPracticeCon(fhCon, true))
			using (DbStmt s = dbCon.NewStmt()) {

				// set or repair 'Ethnicity' when entering from the scheduler
				if (fromScheduler) {
					// For scheduler entries with a chart number, a blank ethnicity is filled from
					// the value already stored on the patient row.
					if (!string.IsNullOrWhiteSpace(data.ChartNumber) && string.IsNullOrWhiteSpace(data.Ethnicity)) {
						s.AddPar("chartNo", data.ChartNumber.Trim());
						if (s.Open("select [Ethnicity] from [MWPAT] where [Chart Number] = :chartNo"))
							data.Ethnicity = s.S("Ethnicity", "").Trim();
					}
				}

				StringBuilder sbDoc = new StringBuilder(); // for use with Notes field
				StringBuilder sbSql = new StringBuilder(); // for use with actual Medisoft table

				// newGroup is shared with the lambdas below: AddBlankLine sets it and the next
				// HTML row clears it.
				bool newGroup = false;
				string practiceName = GetPracticeInfo(fhCon.LogTag, s).Name;

				string apptDate, apptTime, provId, provName;
				GetAppointmentInfo(s, data.AppointmentID, out apptDate, out apptTime, out provId, out provName);

				// add a text record for the intake form entry, and also an sql statement
				Action<string, string, object> AddVal = (title, fieldName, val) => {
					if (!fromScheduler && title != null) {
						if (title != "" && title.Substring(title.Length - 1) != ":")
							title = title + ":";
						sbDoc.AppendFormat("<tr{0}><td>{1}</td><td>{2}</td></tr>", newGroup ? " class='newsect'" : "", System.Net.WebUtility.HtmlEncode(title), System.Net.WebUtility.HtmlEncode(Convert.ToString(val)));
						newGroup = false;
					}
					if (fieldName != null) {
						sbSql.Append((s.GetPars().Count == 0 ? "" : ",") + "[" + fieldName + "]");
						string pname = "p" + s.GetPars().Count;
						s.AddPar(pname, val);
					}
				};

				// add a value to both the text record and sql statements
				Action<string, string, object, PickerOption[]> AddVal_EnumMap = (title, fieldName, val, enumVals) => {
					AddVal(title, null, LookupDropdownValue(enumVals, (string)val, ""));
					AddVal(null, fieldName, val);
				};

				// add a blank line to the text record
				Action AddBlankLine = () => {
					newGroup = true;
				};

				PatientDropDownLists ddl = DropdownLists;
				// Race codes are joined with '^' only when both are present: 'W' and 'B' give
				// 'W^B', while 'W' alone gives 'W'.
				string race = (data.Race1 != "") ? data.Race1 : "";
				race += ((data.Race1 != "") && (data.Race2 != "")) ? "^" : "";
				race += (data.Race2 != "") ? data.Race2 : "";

				// sbDoc is just a collection of record values that become the "notes" field
				if (!fromScheduler) {
					// The HTML header and opening table are written only for non-scheduler
					// submissions. Rows then come from AddVal, and the closing tags are appended
					// before IntakeData is added.
					sbDoc.Append(
						"<!DOCTYPE HTML PUBLIC \"-//W3C//DTD HTML 4.01//EN\" \"http://www.w3.org/TR/html4/strict.dtd\">" +
						"<html>" +
							"<head>" +
								"<title>Mobile Patient Intake</title>" +
								"<style>* { font-family: arial; font-size: 10pt } td + td { padding-left: 10px } tr.newsect td { padding-top: 10px }</style>" +
							"</head>" +
							"</h1>" +
							"<body>" +
								"<table>"
					);
				}

				// sbSql is the insert into mwmpp that actually triggers the import
				sbSql.Append("insert into MWMPP (");

				// MPPID is a new GUID as 32 hex digits without dashes; as the first field it
				// becomes parameter p0.
				AddVal(null, "MPPID", Guid.NewGuid().ToString().Replace("-", ""));
				AddVal("Appointment Date", "ApptDate", apptDate);
				AddVal("Appointment Time", "ApptTime", apptTime);
				AddVal("User Code", "User Code", data.UserCode);
				AddBlankLine();

				// Personal Info
				AddVal("Chart Number", "Chart Number", data.ChartNumber);
				AddVal("Last Name", "Last Name", data.LastName);
				AddVal("First Name", "First Name", data.FirstName);
				AddVal("Middle Name", "Middle Name", data.MiddleName);
				AddVal("Street 1", "Street 1", data.Street1);
				AddVal("Street 2", "Street 2", data.Street2);
				AddVal("City", "City", data.City);
				AddVal("State", "State", data.State);
				AddVal("Zip Code", "Zip Code", data.ZipCode);
				AddVal("Country", "Country", data.Country);
				AddVal("Home Phone", "Phone 1", PhoneToDb(data.HomePhone));
				AddVal("Work Phone", "Phone 2", PhoneToDb(data.WorkPhone));
				AddVal("Cell Phone", "Phone 3", PhoneToDb(data.CellPhone));
				AddVal("E-Mail", "EMail", data.EMail);
				// An empty date of birth is stored as null rather than as empty text.
				AddVal("Date of Birth", "Date of Birth", data.DateOfBirth == "" ? null : data.DateOfBirth);
				AddVal_EnumMap("Sex", "Sex", data.Sex, ddl.GenderList);
				AddVal("Social Security Number", "Social Security Number", data.SocialSecurityNumber);
				AddVal_EnumMap("Marital Status", "Marital Status", data.MaritalStatus, ddl.MaritalStatusList);
				AddVal_EnumMap("Ethnicity", "Ethnicity", data.Ethnicity, ddl.EthnicityList);
				AddVal_EnumMap("Language", "Language", data.Language, ddl.LanguageList);
				// The HTML shows MakeRaceString's readable text, while the Race column stores the
				// caret-joined codes.
				AddVal("Race", null, MakeRaceString(race));
				AddVal(null, "Race", race);
				AddBlankLine();

				// Demographic Info
				AddVal("Assigned Provider", null, provName);
				AddVal(null, "Assigned Provider", provId);
				AddVal("Referring Provider", "Referring Provider", data.ReferringProvider);
				AddVal("Referral Source", "Referral Source", data.ReferralSource);
				AddBlankLine();

				// Employer Info
				AddVal_EnumMap("Employment Status", "Employment Status", data.EmploymentStatus, ddl.EmploymentStatusList);
				AddVal("Employer", "Employer", data.Employer);
				AddVal("Employer Street 1", "EMP Street 1", data.EmpStreet1);
				AddVal("Employer Street 2", "EMP Street 2", data.EmpStreet2);
				AddVal("Employer City", "EMP City", data.EmpCity);
				AddVal("Employer State", "EMP State", data.EmpState);
				AddVal("Employer Zip Code", "EMP Zip Code", data.EmpZipCode);
				AddBlankLine();

				// Guarantor Info
				AddVal("Self?", "Self", data.Self);
				AddVal("Guarantor Last name", "Guar Last Name", data.GuarLastName);
				AddVal("Guarantor First Name", "Guar First Name", data.GuarFirstName);
				AddVal("Guarantor Middle Name", "Guar Middle Name", data.GuarMiddleName);
				AddVal("Guarantor Street 1", "Guar Street 1", data.GuarStreet1);
				AddVal("Guarantor Street 2", "Guar Street 2", data.GuarStreet2);
				AddVal("Guarantor City", "Guar City", data.GuarCity);
				AddVal("Guarantor State", "Guar State", data.GuarState);
				AddVal("Guarantor Zip Code", "Guar Zip Code", data.GuarZipCode);
				AddVal("Guarantor Country", "Guar Country", data.GuarCountry);
				AddVal("Guarantor Home Phone", "Guar Phone 1", PhoneToDb(data.GuarHomePhone));
				AddVal("Guarantor Work Phone", "Guar Phone 2", PhoneToDb(data.GuarWorkPhone));
				AddVal("Guarantor Cell Phone", "Guar Phone 3", PhoneToDb(data.GuarCellPhone));
				AddBlankLine();

				// Emergency Contact Info
				AddVal("Contact Name", "Contact Name", data.ContactName);
				AddVal("Contact Phone", "Contact Phone 1", PhoneToDb(data.ContactPhone));
				AddBlankLine();

				// Insurance Info
				AddVal("Primary Insurance", "INS1 Name", data.Ins1Name);
				// The insured-relationship columns store LookupDropdownValue's result from the
				// relationship list, not the raw form value.
				AddVal("Primary Insured Relationship", "Insured Relationship #1", LookupDropdownValue(ddl.RelationshipList, data.Ins1Relationship, ""));
				AddVal("Primary Insured Last Name", "INS1 Last Name", data.Ins1LastName);
				AddVal("Primary Insured First Name", "INS1 First Name", data.Ins1FirstName);
				AddVal("Primary Insured Middle Name", "INS1 Middle Name", data.Ins1MiddleName);
				AddVal("Primary Insured Street 1", "INS1 Street 1", data.Ins1Street1);
				AddVal("Primary Insured Street 2", "INS1 Street 2", data.Ins1Street2);
				AddVal("Primary Insured City", "INS1 City", data.Ins1City);
				AddVal("Primary Insured State", "INS1 State", data.Ins1State);
				AddVal("Primary Insured Zip Code", "INS1 Zip Code", data.Ins1ZipCode);
				AddVal("Primary Insured Country", "INS1 Country", data.Ins1Country);
				AddBlankLine();
				AddVal("Secondary Insurance", "INS2 Name", data.Ins2Name);
				AddVal("Secondary Insured Relationship", "Insured Relationship #2", LookupDropdownValue(ddl.RelationshipList, data.Ins2Relationship, ""));
				AddVal("Secondary Insured Last Name", "INS2 Last Name", data.Ins2LastName);
				AddVal("Secondary Insured First Name", "INS2 First Name", data.Ins2FirstName);
				AddVal("Secondary Insured Middle Name", "INS2 Middle Name", data.Ins2MiddleName);
				AddVal("Secondary Insured Street 1", "INS2 Street 1", data.Ins2Street1);
				AddVal("Secondary Insured Street 2", "INS2 Street 2", data.Ins2Street2);
				AddVal("Secondary Insured City", "INS2 City", data.Ins2City);
				AddVal("Secondary Insured State", "INS2 State", data.Ins2State);
				AddVal("Secondary Insured Zip Code", "INS2 Zip Code", data.Ins2ZipCode);
				AddVal("Secondary Insured Country", "INS2 Country", data.Ins2Country);
				AddBlankLine();
				AddVal("Tertiary Insurance", "INS3 Name", data.Ins3Name);
				AddVal("Tertiary Insured Relationship", "Insured Relationship #3", LookupDropdownValue(ddl.RelationshipList, data.Ins3Relationship, ""));
				AddVal("Tertiary Insured Last Name", "INS3 Last Name", data.Ins3LastName);
				AddVal("Tertiary Insured First Name", "INS3 First Name", data.Ins3FirstName);
				AddVal("Tertiary Insured Middle Name", "INS3 Middle Name", data.Ins3MiddleName);
				AddVal("Tertiary Insured Street 1", "INS3 Street 1", data.Ins3Street1);
				AddVal("Tertiary Insured Street 2", "INS3 Street 2", data.Ins3Street2);
				AddVal("Tertiary Insured City", "INS3 City", data.Ins3City);
				AddVal("Tertiary Insured State", "INS3 State", data.Ins3State);
				AddVal("Tertiary Insured Zip Code", "INS3 Zip Code", data.Ins3ZipCode);
				AddVal("Tertiary Insured Country", "INS3 Country", data.Ins3Country);
				AddBlankLine();

				// Medical History Info
				AddVal("Medical History:", null, data.MedicalHistory != null && data.MedicalHistory.Count > 0 ? "" : "(none entered)");

				if (data.MedicalHistory != null)
					foreach (var kvp in data.MedicalHistory)
						AddVal(kvp.Key, null, kvp.Value);
				AddBlankLine();

				// Forms List
				AddVal("Signed Forms", null, data.SignedFormNames == null ? "" : string.Join(", ", data.SignedFormNames));
				AddVal("Signature Last Name", null, data.PatientSignatureLastName ?? "");
				AddVal("Signature First Name", null, data.PatientSignatureFirstName ?? "");
				// Web Request records whether the submission came from the scheduler.
				AddVal(null, "Web Request", fromScheduler);

				// Signed Forms Data
				if (data.SignedFormNames != null && data.SignedFormNames.Length != 0) {
					AddVal(null, "SignedForms", GetSignedFormData(fhCon, data.SignedFormNames, data.PatientSignatureFirstName, data.PatientSignatureLastName, practiceName));
				}

				if (!fromScheduler) {
					sbDoc.Append(
								"</table>" +
							"</body>" +
						"</html> "
					);
					// IntakeData is added last because it carries the finished HTML, closing tags
					// included.
					AddVal(null, "IntakeData", sbDoc.ToString());
				}
				else {
					AddVal(null, "IntakeData", schedulerNotes);
				}

				// The values list names every parameter in the order it was added, for example
				// ':p0,:p1,:p2', so it lines up with the column list.
				sbSql.Append(") values (");
				for (int i = 0; i < s.GetPars().Count; i++)
					sbSql.Append((i == 0 ? ":" : ",:") + s.GetPars()[i].ParameterName);
				sbSql.Append(")");
				s.Exec(sbSql.ToString());

			}
		}

		#endregion
		#region ----- other public operations -----

		/// <summary>
		/// Returns at most MobileDiagnosisQueryLimit active diagnosis codes, ordered by code. A
		/// non-empty search is uppercased and matched as a substring of the uppercased code or
		/// description, so 'abc' finds any code or description containing 'ABC'.
		/// </summary>
		public override DiagnosisCode[] QueryDiagnosisCodes(FhConnection fhCon, string searchCriteria) {
			using (DbCon dbCon = NewPracticeCon(fhCon, true))
			using (DbStmt s = dbCon.NewStmt()) {
				string query = "SELECT TOP " + Configuration.MobileDiagnosisQueryLimit + " [Code 1],[Description] FROM [MWDIA] WHERE [Inactive] = False";

				if (!string.IsNullOrEmpty(searchCriteria)) {
					s.AddPar("crit", searchCriteria.ToUpper());
					query = query + " and (upper([Code 1]) like '%' + :crit + '%' or upper([Description]) like '%' + :crit + '%')";
				}
				query = query + " order by [Code 1]";

				List<DiagnosisCode> codes = new List<DiagnosisCode>();
				s.Open(query);
				while (s.Read())
					codes.Add(new DiagnosisCode() { Code = s.S("Code 1", ""), Description = s.S("Description", "") });

				return codes.ToArray();
			}
		}

		/// <summary>
		/// Same pattern as QueryDiagnosisCodes, capped at MobileProcedureQueryLimit. A
		/// whitespace-only search counts as no search. Each code carries its four default modifiers
		/// and default units, blank or 0 when missing.
		/// </summary>
		public override ProcedureCode[] QueryProcedureCodes(FhConnection fhCon, string searchCriteria) {
			using (DbCon dbCon = NewPracticeCon(fhCon, true))
			using (DbStmt s = dbCon.NewStmt()) {
				string query = "SELECT TOP " + Configuration.MobileProcedureQueryLimit + " [Code 1],[Description],[Default Modifier 1],[Default Modifier 2],[Default Modifier 3],[Default Modifier 4],[Default Units] FROM [MWPRO] WHERE [Inactive] = False";

				if (!string.IsNullOrWhiteSpace(searchCriteria)) {
					s.AddPar("crit", searchCriteria.ToUpper());
					query = query + " AND (upper([Code 1]) like '%' + :crit + '%' OR upper([Description]) like '%' + :crit + '%')";
				}
				query = query + " ORDER BY [Code 1]";

				List<ProcedureCode> codes = new List<ProcedureCode>();
				s.Open(query);
				while (s.Read())
					codes.Add(new ProcedureCode() { Code = s.S("Code 1", ""), Description = s.S("Description", ""), Modifier1 = s.S("Default Modifier 1", ""), Modifier2 = s.S("Default Modifier 2", ""), Modifier3 = s.S("Default Modifier 3", ""), Modifier4 = s.S("Default Modifier 4", ""), Units = s.I("Default Units", 0) });
				return codes.ToArray();
			}
		}

		/// <summary>
		/// Creates a patient row and returns it reloaded through the standard patient field list.
		/// Chart-number generation and the insert run inside one ReadCommitted transaction, which
		/// is committed before the read-back. A row that cannot be found afterwards throws.
		/// </summary>
		public override PatientInfo CreatePatient(FhConnection fhCon, PatientInfo p) {
			using (DbCon dbCon = NewPracticeCon(fhCon, true))
			using (DbTran dbTran = new DbTran(dbCon, IsolationLevel.ReadCommitted))
			using (DbStmt s = dbCon.NewStmt()) {
				// New chart id requires transaction to avoid 2 separate cons generating the same id
				string chart = MedisoftUtil.GeneratePatientChartNumber(s, p.LastName, p.FirstName);
				// Parameters left on the statement by the chart generator are cleared so they do
				// not leak into the insert built next.
				s.GetPars().Clear();

				StringBuilder sb = StartSql(true, "MWPAT");

				AddressInfo addr = p.PrimaryAddress ?? new AddressInfo();
				DateTime now = DateTime.Now;
				// Names and values alternate in this array, and the loop below steps by two, so
				// its length must stay even. Middle Initial is the middle name's first letter. The
				// birth date is MM/dd/yyyy text, or null when DOB is DateTime.MinValue. Every new
				// patient is an active 'Patient' with country 'USA'.
				object[] flds = new object[] {
					"Chart Number", chart,
					"Last Name", p.LastName,
					"First Name", p.FirstName,
					"Middle Name", p.MiddleName,
					"Middle Initial", !string.IsNullOrWhiteSpace(p.MiddleName) ? p.MiddleName.Substring(0,1) : "",
					"Street 1", addr.Address1,
					"Street 2", addr.Address2,
					"City", addr.City,
					"State", addr.State,
					"Zip Code", addr.Zip,
					"Phone 1", PhoneToDb(p.HomePhone),
					"Phone 3", PhoneToDb(p.MobilePhone),
					"Sex", p.Gender,
					"Date Of Birth", p.DOB == DateTime.MinValue ? null : p.DOB.ToString("MM/dd/yyyy"),
					"Date Created", now.ToString("MM/dd/yyyy"),
					"Patient Type", "Patient",
					"Country", "USA",
					"Inactive",0,
					"In Collections",0,
					"EntityType",1
				};
				for (int i = 0; i < flds.Length; i += 2)
					AddFld(true, s, sb, (string)flds[i], flds[i + 1]);
				EndSql(true, s, sb, null, null);

				// The commit comes straight after the insert, before the read-back on the same
				// statement.
				s.Exec(sb.ToString());
				dbTran.End(true);

				// now query for inserted rec
				sb.Clear();
				sb.Append("select ");
				AddPatientInfoFields(sb, "p");
				sb.Append(" from MWPAT p where p.[Chart Number] = :chartNo");
				s.AddPar("chartNo", chart);
				if (s.Open(sb.ToString()))
					return LoadPatientInfoRec(s);
				throw new Exception(string.Format("FhCoreMedisoft:CreatePatient - Can't find new patient '{0}'", chart));
			}
		}

		/// <summary>
		/// Returns the stored PIN text only when it is non-blank after trimming and parses as an
		/// int; otherwise, or for an unknown user, it returns null. A stored '0042' comes back as
		/// '0042' with its zeros, while '12a4' gives null. The user code is compared in upper case.
		/// </summary>
		public override string GetMobilePin(FhConnection fhCon, string userId) {
			using (DbCon dbCon = NewPracticeCon(fhCon, true))
			using (DbStmt s = dbCon.NewStmt()) {
				s.AddPar("userId", userId.ToUpper());
				if (s.Open("SELECT [MobilePIN] FROM [mwSEC] Where upper([Code]) = :userId")) {
					string pin = s.S("MobilePIN", "").Trim();
					int dummy;
					if (pin == "" || !int.TryParse(pin, out dummy))
						return null;
					else
						return pin;
				}
				else
					return null;
			}
		}

		/// <summary>
		/// Stores the PIN as given on the security row whose code matches userId in upper case.
		/// </summary>
		public override void SetMobilePin(FhConnection fhCon, string userId, string pin) {
			using (DbCon dbCon = NewPracticeCon(fhCon, true))
			using (DbStmt s = dbCon.NewStmt()) {
				s.AddPar("userId", userId.ToUpper());
				s.AddPar("pin", pin);
				s.Exec("update [mwSEC] set [MobilePIN] = :pin where upper([Code]) = :userId");
			}
		}

		/// <summary>
		/// Searches active patients, ordered by name. Text that DateTime.TryParse accepts under the
		/// current culture becomes a birth-date search, written into the SQL as a 'yyyy-MM-dd'
		/// literal. Any other text is trimmed, uppercased and matched as a substring of the last or
		/// first name.
		/// </summary>
		public override PatientInfo[] QueryPatientsMobile(FhConnection fhCon, string searchCriteria) {
			using (DbCon dbCon = NewPracticeCon(fhCon, true))
			using (DbStmt s = dbCon.NewStmt()) {
				StringBuilder sb = new StringBuilder("select ");
				AddPatientInfoFields(sb, "p");
				sb.Append(" from MWPAT p where [Inactive] = false and ");

				DateTime dob;
				if (DateTime.TryParse(searchCriteria, out dob)) {
					// By dob
					sb.AppendFormat("[Date of Birth] = '{0:D4}-{1:D2}-{2:D2}' ", dob.Year, dob.Month, dob.Day);
				} else {
					// By name
					sb.Append("(upper([Last Name]) like '%' + :name + '%' or upper([First Name]) like '%' + :name + '%')");
					s.AddPar("name", searchCriteria.Trim().ToUpper());
				}
				sb.Append(" order by [Last Name], [First Name], [Middle Name]");
				List<PatientInfo> pt = new List<PatientInfo>();
				s.Open(sb.ToString());
				while (s.Read())
					pt.Add(LoadPatientInfoRec(s));
				return pt.ToArray();
			}
		}

		/// <summary>
		/// Finds active patients matching the given details: last and first names compared in upper
		/// case, exact birth date, and sex. Each criterion applies only when supplied, so empty
		/// criteria list every active patient. The gender text is turned into a stored code through
		/// the gender dropdown, and a null result adds no sex filter.
		/// </summary>
		public override PatientInfo[] QueryDupPatientsMobile(FhConnection fhCon, PatientInfo searchCriteria) {
			using (DbCon dbCon = NewPracticeCon(fhCon, true))
			using (DbStmt s = dbCon.NewStmt()) {
				StringBuilder sb = new StringBuilder("select ");
				AddPatientInfoFields(sb, "p");
				sb.Append(" from MWPAT p where [Inactive] = false");
				if (!string.IsNullOrEmpty(searchCriteria.LastName)) {
					sb.Append(" and upper([Last Name]) = :lastName");
					s.AddPar("lastName", searchCriteria.LastName.ToUpper());
				}
				if (!string.IsNullOrEmpty(searchCriteria.FirstName)) {
					sb.Append(" and upper([First Name]) = :firstName");
					s.AddPar("firstName", searchCriteria.FirstName.ToUpper());
				}
				if (searchCriteria.DOB != DateTime.MinValue)
					sb.AppendFormat(" and [Date of Birth] = '{0:D4}-{1:D2}-{2:D2}' ", searchCriteria.DOB.Year, searchCriteria.DOB.Month, searchCriteria.DOB.Day);
				if (!string.IsNullOrEmpty(searchCriteria.Gender)) {
					string sex = LookupDropdownCode(DropdownLists.GenderList, searchCriteria.Gender, null);
					if (sex != null) {
						sb.AppendFormat(" and upper([Sex]) = :sex");
						s.AddPar("sex", sex.ToUpper());
					}
				}
				sb.Append(" order by [Last Name],[First Name],[Date of Birth],[Sex]");
				List<PatientInfo> pt = new List<PatientInfo>();
				s.Open(sb.ToString());
				while (s.Read())
					pt.Add(LoadPatientInfoRec(s));
				return pt.ToArray();
			}
		}

		public override void CreateBilling(FhConnection fhCon, BillingPost billing) {
			// generate 1 group per billing post
			string guid = Guid.NewGuid().ToString().Replace("-", "");

			// make list of all non-procedure items in the BillingPost.Details into one string as the Case Note
			StringBuilder sbNote = new StringBuilder();
			foreach (var pd in billing.Details) {
				if (!string.IsNullOrWhiteSpace(pd.BillingNote))
					sbNote.AppendFormat("{0}{1}", sbNote.Length == 0 ? "" : "\n", pd.BillingNote);
			}
			string caseNote = sbNote.Length > 0 ? sbNote.ToString() : null;

			// process each procedure in the BillingPost
			int line = 1;
			foreach (var pd in billing.Details) {
				if (string.IsNullOrWhiteSpace(pd.BillingNote)) {
					ChargeInfo ci = new ChargeInfo {
						AppointmentId = billing.AppointmentId,
						BillingNote = caseNote,
						BirthDate = billing.BirthDate,
						CaseNumber = billing.CaseNumber,
						ChartID = billing.ChartID,
						DateFrom = billing.DateFrom,
						Facility = billing.Facility,
						FirstName = billing.PatientFirstName,
						LastName = billing.PatientLastName,
						MessageId = guid,
						Mod1 = pd.ProcedureModifier1,
						Mod2 = pd.ProcedureModifier2,
						Mod3 = pd.ProcedureModifier3,
						Mod4 = pd.ProcedureModifier4,
						ProcedureCode = pd.ProcedureCode,
						ProviderID = billing.ProviderID,
						SSN = billing.PatientSocialSecurity,
						Units = pd.Units
					};
					// Each diagnosis code string becomes a ChargeInfo.Diagnosis whose Icd9Code
					// holds it.
					ci.DiagnosisCodes.AddRange(pd.DiagnosisCodes.Select(code => new ChargeInfo.Diagnosis { Icd9Code = code }));
					ImportTransaction(fhCon, ci, line++, true);
					caseNote = null; // 'case' note is added to first transaction only, everything else gets the procedure note
				}
			}
		}

		/// <summary>
		/// Returns the case's non-blank diagnosis codes with their descriptions, in slot order. The
		/// 12 slots use two naming styles: slots 1 to 4 are '[Diagnosis 1]' to '[Diagnosis 4]', and
		/// slots 5 to 12 are '[Diagnosis_Code5]' to '[Diagnosis_Code12]'. Each slot joins MWDIA as
		/// d1 to d12, with its description aliased desc1 to desc12. caseNo must be numeric text,
		/// since int.Parse throws otherwise.
		/// </summary>
		public override DiagnosisCode[] QueryPatientDiagnosisCodes(FhConnection fhCon, string caseNo) {
			using (DbCon dbCon = NewPracticeCon(fhCon, true))
			using (DbStmt stmt = dbCon.NewStmt()) {
				StringBuilder query = new StringBuilder("select ");
				for (int i = 1; i <= 12; i++)
					query.AppendFormat("{0}[Diagnosis{2}{1}],d{1}.[Description] desc{1}", i == 1 ? "" : ",", i, i <= 4 ? " " : "_Code");
				query.Append(" from [MWCAS]");
				for (int i = 1; i <= 12; i++)
					query.AppendFormat(" left join [MWDIA] d{0} on d{0}.[Code 1] = [Diagnosis{1}{0}]", i, i <= 4 ? " " : "_Code");
				query.Append(" where [Case Number] = :caseNo");
				stmt.AddPar("caseNo", int.Parse(caseNo));
				stmt.Open(query.ToString());
				var results = new List<DiagnosisCode>();
				for (int i = 1; i <= 12; i++) {
					// The same naming rule rebuilds each slot's column name when reading the
					// single result row.
					string code = stmt.S(string.Format("Diagnosis{1}{0}", i, i <= 4 ? " " : "_Code"), "");
					if (!string.IsNullOrWhiteSpace(code))
						results.Add(new DiagnosisCode { Code = code, Description = stmt.S("desc" + i, "") });
				}
				return results.ToArray();
			}
		}

		#endregion
		#region ----- startup support -----

		/// <summary>
		/// Private; instances come only from Create. The base gets ':' as its parameter marker, and
		/// DbStmt.ParamChar, set through the type, is given the same marker, so later statements
		/// use ':name' parameters. ClaimFieldLengths holds maximum lengths for claim fields.
		/// </summary>
		private FhCoreMedisoft(string dataDir, string binDir, string productVersion, string serverType)
			: base(':') {
			DbStmt.ParamChar = ':';
			DataDir = dataDir;
			BinDir = binDir;
			ProductVersion = productVersion;
			ServerType = serverType;
			ClaimFieldLengths = new Dictionary<string, int> { { "chartNumber", 15 }, { "provider", 9 }, { "transactionCode", 10 }, { "lastName", 20 }, { "firstName", 20 }, { "*icdCode", 10 }, { "*icdDesc", 100 } };
			PartialConstructor();
		}

		/// <summary>
		/// Fills the dropdown lists used by intake and lookups. Each array alternates a label and
		/// the code stored in the database, for example 'Hispanic or Latino' with 'H'; the leading
		/// ' ' label pairs with '' or 'Unknown'. DropdownDefaults is keyed by the list arrays
		/// themselves, and arrays compare by reference, so lookups must pass these same instances.
		/// </summary>
		private void PartialConstructor() {

			// -- construct dropdownlists ---

			DropdownLists = new PatientDropDownLists {
				GenderList = DropdownVals(new string[] { " ", "Unknown", "Female", "Female", "Male", "Male" }),
				MaritalStatusList = DropdownVals(new string[] { " ", "", "Divorced", "Divorced", "Legally separated", "Legally separated", "Married", "Married", "Single", "Single", "Widowed", "Widowed", "Unknown", "Unknown" }),
				EthnicityList = DropdownVals(new string[] { " ", "", "Hispanic or Latino", "H", "Not Hispanic or Latino", "N", "Declined", "7" }),
				LanguageList = DropdownVals(new string[] { " ", "", "English", "English", "Spanish", "Spanish", "Other", "Other", "Arabic", "Arabic", "Cantonese", "Cantonese", "French", "French", "German", "German", "Hindi", "Hindi", "Italian", "Italian", "Japanese", "Japanese", "Korean", "Korean", "Mandarin", "Mandarin", "Persian", "Persian", "Polish", "Polish", "Portuguese", "Portuguese", "Romanian", "Romanian", "Russian", "Russian", "Tagalog", "Tagalog", "Ukranian", "Ukranian", "Urdu", "Urdu", "Vietnamese", "Vietnamese" }),
				RaceList = DropdownVals(new string[] { " ", "", "American Indian or Alaska Native", "I", "Asian", "A", "Black or African American", "B", "Native Hawaiian or Other Pacific Islander", "P", "White", "W", "Other", "E", "Declined", "7" }),
				RelationshipList = DropdownVals(new string[] { " ", "", "Self", "18", "Spouse", "01", "Child", "19", "Employee", "20", "Unknown", "21", "Life Partner", "53", "Other", "G8" }),
				EmploymentStatusList = DropdownVals(new string[] { " ", "", "Full time", "Full time", "Part time", "Part time", "Not employed", "Not employed", "Unknown", "Unknown", "Retired", "Retired" })
			};

			DropdownDefaults = new Dictionary<PickerOption[], string> {
				{ DropdownLists.GenderList, "Unknown" },
				{ DropdownLists.MaritalStatusList, "" },
				{ DropdownLists.EthnicityList, "" },
				{ DropdownLists.LanguageList, "" },
				{ DropdownLists.RaceList, "" },
				{ DropdownLists.RelationshipList, "" },
				{ DropdownLists.EmploymentStatusList, "" }
			};
		}

		/// <summary>
		/// Returns a configured instance, or null when the install is not found or any step throws;
		/// the exception message is only logged at debug level.
		/// </summary>
		public static FhCoreMedisoft Create() {
			try {
				string productVersion;
				string serverType;
				string practiceDir;
				string binDir;
				if (!GetProductInfo(out productVersion, out serverType, out practiceDir, out binDir))
					return null;
				return new FhCoreMedisoft(practiceDir, binDir, productVersion, serverType);
			}
			catch(Exception ex) {
				Log.Debug(Log.NO_CON, "FhCoreMedisoft:Create - {0}", ex.Message);
				return null;
			}
		}

		/// <summary>
		/// Takes the parent directory of a practice database path as the shared data directory. For
		/// example, 'X:\Shared\PRAC1\' loses its trailing backslash and yields 'X:\Shared'. When
		/// that differs from DataDir ignoring case, it is saved to the local settings key that
		/// GetProductInfo reads at later starts, and PelraLix.Reload is called. A path whose only
		/// backslash is its first character changes nothing.
		/// </summary>
		public override void OnDbPathRegistered(int logTag, string dbPath) {
			dbPath = dbPath.Trim();
			if (dbPath.EndsWith(@"\"))
				dbPath = dbPath.Substring(0, dbPath.Length - 1);
			int pos = dbPath.LastIndexOf('\\');
			if (pos > 0) {
				string nwDataDir = dbPath.Substring(0, pos);
				if (DataDir == null || string.Compare(DataDir, nwDataDir, true) != 0) {
					DataDir = nwDataDir;
					LocalDatabase.SetGT("medisoft.datadir", DataDir);
					Log.Info(logTag, "Reset shared data dir to '{0}'", DataDir);
					PelraLix.Reload();
				}
			}
		}

		/// <summary>
		/// state false means pausing, and only then is the provider's connection pool flushed;
		/// resuming does nothing here.
		/// </summary>
		public override void OnPauseResume(bool state) {
			// When pausing, flush connection pool to allow db backups while service paused
			if (!state)
				Advantage.Data.Provider.AdsConnection.FlushConnectionPool();
		}

		/// <summary>
		/// Creates a DbCon whose connection string is GetHashKey's text plus ';Data Source=' and
		/// the given path, adding the ';' only when it is missing. With enableDebugLogging, each
		/// logged message is put on one line by turning CR, LF and tab characters into spaces.
		/// </summary>
		private DbCon NewCon(int logTag, string dataSource, bool shared, bool enableDebugLogging) {
			string hashKey = GetHashKey(shared, null);
			if (!hashKey.EndsWith(";"))
				hashKey = hashKey + ";";
			hashKey += "Data Source=" + dataSource;
			DbCon dbCon = new DbCon(new Advantage.Data.Provider.AdsConnection(), hashKey);
			if (enableDebugLogging) {
				dbCon.SetLogger(msg => {
					Log.Debug(logTag, "{0}", msg.Trim().Replace("\r\n", " ").Replace("\n", " ").Replace("\r", " ").Replace("\t", " "));
				});
			}
			return dbCon;
		}

		/// <summary>
		/// The practice database is addressed through the MWDDF.ADD dictionary file inside dbPath,
		/// using the non-shared variant of GetHashKey.
		/// </summary>
		public override DbCon NewPracticeCon(int logTag, string dbPath, bool enableDebugLogging = true) {
			return NewCon(logTag, dbPath + @"\MWDDF.ADD", false, enableDebugLogging);
		}

		/// <summary>
		/// Builds the connection-string prefix: one of two encoded values, chosen by shared and
		/// passed through LocalDatabase.Fry, then ServerType, TrimTrailingSpaces=TRUE and
		/// Pooling=FALSE.
		/// </summary>
		public override string GetHashKey(bool shared, string cargo) {
			string mfr = shared ? LocalDatabase.Fry("z4vPqc+bz6jOls6/zrrOs8+pz57Pl8+oz5vPms+az5fPqs+Xz6vPqc+bz6jOsc+Gz5fPqc+pz63Ppc+oz5rOs863z6TPms+Gz5fPqc+pz63Ppc+oz5o=", false, true) : LocalDatabase.Fry("z4vPqc+bz6jOls6/zrrOs86+z4LOrc+Lz6nPm8+ozrHPhs+Xz6nPqc+tz6XPqM+azrPPnM+lz6jPo8+rz6LPl86n", false, true);
			string hashKey = string.Format("{0};ServerType={1};TrimTrailingSpaces=TRUE;Pooling=FALSE", mfr, this.ServerType);
			return hashKey;
		}

		/// <summary>
		/// Opens the table directly and tries to lock it. Returns true only when this connection
		/// got the lock, which it releases at once. Any exception gives false; the catch comment
		/// says that is what a locked table raises.
		/// </summary>
		public override bool CheckTableLock(DbCon con, string tableName) {
			using (var cmd = (Advantage.Data.Provider.AdsCommand)con.GetDbCon().CreateCommand()) {
				try {
					cmd.CommandType = CommandType.TableDirect;
					cmd.CommandText = tableName;
					using (var rdr = cmd.ExecuteExtendedReader()) {
						rdr.LockTable();
						if (rdr.IsTableLocked()) {
							rdr.UnlockTable();
							return true;
						}
						else
							return false;
					}
				}
				catch (Exception) { // AdsException is expected if table is locked
					return false;
				}
			}
		}

		public override string GetProductVersion() {
			return ProductVersion;
		}

		/// <summary>
		/// Returns 'major.minor' from system.dictionary as a decimal, with blank parts read as 0;
		/// for example major '12' and minor '5' give 12.5. A missing row or text that fails to
		/// parse is logged and returns 0.
		/// </summary>
		public override decimal GetPracticeDbVersion(FhConnection fhCon) {
			using (DbCon dbCon = NewPracticeCon(fhCon, true))
			using (DbStmt s = dbCon.NewStmt()) {
				if (s.Open("select version_major, version_minor from system.dictionary")) {
					string s1 = s.S("version_major", "").Trim();
					string s2 = s.S("version_minor", "").Trim();
					if (s1 == "")
						s1 = "0";
					if (s2 == "")
						s2 = "0";
					decimal ret;
					if (!decimal.TryParse(s1 + "." + s2, out ret)) {
						Log.Error(fhCon.LogTag, "FhcoreMedisoft:GetPracticeDbVersion - Unable to parse db version '{0}' for '{1}'", s1 + "." + s2, fhCon.Cfg.PracticeDbPath);
						return 0;
					}
					return ret;
				}
				Log.Error(fhCon.LogTag, "FhCoreMedisoft:GetPracticeDbVersion - unable to get db version for '{0}'", fhCon.Cfg.PracticeDbPath);
				return 0;
			}
		}

		// <summary>return false if Medisoft is not found/installed</summary>
		private static bool GetProductInfo(out string outProductVersion, out string outServerType, out string outDataDir, out string outBinDir) {
			// A subkey name that is not an integer becomes 0, so it is tried after every numbered
			// version.
			Func<string, int> toInt = s => {
				int ret = 0;
				int.TryParse(s, out ret);
				return ret;
			};
			outProductVersion = null;
			outServerType = null;
			outDataDir = null;
			outBinDir = null;
			// Searches the 32-bit registry view, trying version subkeys from the highest number
			// down. The first version whose Install key has a program directory, a readable
			// executable version, a 'Type=' line in LastCon.cfg and a data directory wins. A
			// failure in one version is logged and the next is tried. For subkeys '18', '20' and
			// 'Setup' the order is 20, 18, then 0.
			using (var rk = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry32))
			using (var rkMedisoft = rk.OpenSubKey(@"Software\Medisoft", false)) {
				if (rkMedisoft == null)
					return false;

				// get all the 'Medisoft/[#]' subkeys, convert them into ints, sort numerically descend, then get the top value
				foreach (var version in rkMedisoft
					.GetSubKeyNames()
					.Select(k => toInt(k))
					.OrderByDescending(n => n)
					.Select(n => n.ToString())
				) {
					using (var rkInstall = rkMedisoft.OpenSubKey(version + @"\Install")) {
						if (rkInstall == null)
							continue;

						// find the Medisoft EXE directory
						string binDestDir = (string)rkInstall.GetValue("BINDESTINATIONDIRECTORY");
						if (binDestDir == null)
							continue;

						// find the product version from the EXE
						string productVersion;
						try {
							productVersion = FileVersionInfo.GetVersionInfo(binDestDir + @"\OHP.EXE").FileVersion;
						}
						catch (Exception ex) {
							Log.Error(Log.NO_CON, "Unable to load version info from '{0}\\OHP.EXE' ({1})", binDestDir, ex.Message);
							continue;
						}

						// connection type from LastCon.cfg in the EXE directory
						string serverType;
						try {
							serverType = null;
							foreach (var s in System.IO.File.ReadAllLines(binDestDir + @"\LastCon.cfg")) {
								// The first line starting with 'Type=' in any letter case decides;
								// its value is trimmed and uppercased, so 'type= local' gives
								// 'LOCAL'. No such line throws, which skips this version.
								if (s.StartsWith("Type=", StringComparison.OrdinalIgnoreCase)) {
									serverType = s.Substring(5).Trim().ToUpper();
									break;
								}
							}
							if (serverType == null)
								throw new Exception("Unable to find 'Type'");
						}
						catch (Exception ex) {
							Log.Error(Log.NO_CON, "Unable to load connection type from '{0}\\LastCon.cfg' ({1})", binDestDir, ex.Message);
							continue;
						}

						// find the data directory
						outDataDir = (string)rkInstall.GetValue("MEDIDATADIR");
						if (outDataDir == null) {
							Log.Error(Log.NO_CON, @"No MEDIDATADIR in HKLM\Software\Medisoft\" + version + @"\Install");
							continue;
						}
						outBinDir = binDestDir;

						// override outDataDir if set already (network data dir for multiple server installs)
						string netDataDir = LocalDatabase.GetGT("Medisoft", "medisoft.datadir");
						if (!string.IsNullOrEmpty(netDataDir))
							outDataDir = netDataDir;

						// success
						outProductVersion = productVersion;
						outServerType = serverType;
						Log.Debug(Log.NO_CON, "Found Medisoft in '{0}', version {1}, data dir '{2}'", outBinDir, outProductVersion, outDataDir);
						return true;
					}
				}
				Log.Debug(Log.NO_CON, "Medisoft detection failed");
			}
			return false;
		}

		#endregion
		#region ----- base class support -----

		/// <returns>total overdue balance, enumerable breakdown by location</returns>
		private Tuple<decimal, AccountBalanceDetail[]> CalculatePatientBalance(string chart, FhConnection fhCon) {
			// Sums the balances of the cases this chart guarantees, grouped by each case's patient
			// chart. It returns the total and one detail per chart, in first-seen order. A null or
			// empty chart returns 0 with no details. When the chart guarantees no case, the
			// guarantor of the chart's own case, chosen by [Case Default], is used instead.
			decimal totBalance = 0.0M;
			List<AccountBalanceDetail> balancesOut = new List<AccountBalanceDetail>();
			if (string.IsNullOrEmpty(chart))
				return Tuple.Create(totBalance, balancesOut.ToArray());
			using (DbCon dbCon = NewPracticeCon(fhCon, true))
			using (var s = dbCon.NewStmt()) {
				// Copay_Remainder decides whether copays count for items not fully paid by
				// insurance, and [Case Default] orders the fallback guarantor lookup. Without an
				// mwopt row they default to off and 1.
				s.Open("select top 1 [Copay_Remainder], [Case Default] from mwopt");
				bool isCopayRelevant = s.IsEof ? false : s.I("Copay_Remainder", 0) != 0;
				int dfCaseOpt = s.IsEof ? 1 : s.I("Case Default", 1);
				s.AddPar("chartNo", chart);
				// Rows are transactions joined to cases, so a case with no transactions still
				// yields one row with null amounts. coalesce makes a missing transaction type
				// compare as 'H', so only types up to 'H' and empty cases pass.
				s.Open("select c.[Chart Number], t.[Amount], t.[Insurance 1 Amount Paid], t.[Insurance 2 Amount Paid], t.[Insurance 3 Amount Paid], t.[Guarantor Amount Paid], t.[Attorney Amount Paid], t.[Adjustment Amount], t.[Copayment_Expected_Amount], t.[Copayment_Amount_Paid], t.[Insurance 1 Paid], t.[Insurance 2 Paid], t.[Insurance 3 Paid], p.[Last Name], p.[First Name], p.[Middle Initial], p.[Suffix] from mwcas c left join mwtrn t on t.[Case Number] = c.[Case Number] inner join mwpat p on p.[Chart Number] = c.[Chart Number] where coalesce([Transaction type], 'H') <= 'H' and c.[Guarantor] = :chartNo order by c.[Chart Number]");
				if(s.IsEof) {
					using(DbStmt dsGuar = dbCon.NewStmt()) {
						string orderBy;
						// 0 orders by latest modification, 2 by lowest case number, and anything
						// else by highest, the same numbering as DefaultCaseOption.
						if (dfCaseOpt == 0)
							orderBy = "[Date Modified] desc";
						else if (dfCaseOpt == 2)
							orderBy = "[Case Number]";
						else
							orderBy = "[Case Number] desc";
						dsGuar.AddPar("chartNo", chart);
						dsGuar.Open("select top 1 [Guarantor] from [MWCAS] where [Chart Number] = :chartNo order by " + orderBy);
						if(!dsGuar.IsEof) {
							Log.Debug(fhCon.LogTag, "CalculatePatientBalance - Using guarantor {0}, for patient {1}", dsGuar.S("Guarantor","<null>"), chart);
							chart = dsGuar.S("Guarantor");
							// The same statement is re-run with only the chart parameter changed.
							s.SetPar("chartNo", chart);
							s.ReOpen();
						}
					}
				}

				while (s.Read()) {
					decimal balLoc = 0.0M;
					// When any of the three insurance-paid flags is 0, the row adds only expected
					// plus paid copay, and only with the copay-remainder option; otherwise it adds
					// 0. When all three flags are set, the row adds the amount plus insurance,
					// guarantor and attorney payment fields and the adjustment, all summed as
					// stored.
					if (s.I("Insurance 1 Paid", 0) == 0 || s.I("Insurance 2 Paid", 0) == 0 || s.I("Insurance 3 Paid", 0) == 0) {
						// Any insurances unpaid
						// Only add copay info if account has copay remainder option set, otherwise balance includes all copays that occurred since the beginning of time
						if (isCopayRelevant)
							balLoc = s.D("Copayment_Expected_Amount", 0.0M) + s.D("Copayment_Amount_Paid", 0.0M);
					}
					else {
						// All insurances paid
						balLoc = (decimal)(s.F("Amount", 0.0) + s.F("Insurance 1 Amount Paid", 0.0) + s.F("Insurance 2 Amount Paid", 0.0) + s.F("Insurance 3 Amount Paid", 0.0) + s.F("Guarantor Amount Paid", 0.0) + s.F("Attorney Amount Paid", 0.0) + s.F("Adjustment Amount", 0.0));
					}
					totBalance += balLoc;

					// Details merge by chart number. The name is 'Last Suffix, First MI' when a
					// suffix exists and 'Last, First MI' otherwise, trimmed. Example: rows of 10
					// and 5 for one chart and 20 for another give a total of 35 and details of 15
					// and 20.
					AccountBalanceDetail abd = balancesOut.FirstOrDefault(d => d.ChartNumber == s.S("Chart Number"));
					if (abd == null) {
						string patName = s.S("Suffix","").Trim() != "" ? string.Format("{0} {1}, {2} {3}", s.S("Last Name", ""), s.S("Suffix", ""), s.S("First Name", ""), s.S("Middle Initial", "")) : string.Format("{0}, {1} {2}", s.S("Last Name", ""), s.S("First Name", ""), s.S("Middle Initial", ""));
						balancesOut.Add(new AccountBalanceDetail {
							Amount = balLoc,
							ChartNumber = s.S("Chart Number"),
							Name = patName.Trim()
						});
					}
					else
						abd.Amount += balLoc;
				}

				return Tuple.Create(totBalance, balancesOut.ToArray());
			}
		}

		/// <summary>
		/// Reads the practice row and scheduler options as a cross join of MWPRA and OHOPT, using
		/// the first row. It logs and returns null when there is no row or the practice name is
		/// blank. Start and end times come back as 24-hour 'HH:mm' text.
		/// </summary>
		public override PracticeInfo GetPracticeInfo(int logTag, DbStmt ts) {
			if (ts.Open("select p.[Practice Name],p.[Street 1],p.[Street 2],p.[City],p.[State],p.[Zip Code],p.[Phone],p.[Email],oh.[Start Time],oh.[End Time] from mwpra p,ohopt oh") && ts.S("Practice Name", "").Trim() != "")
				return new PracticeInfo {
					Name = ts.S("Practice Name", ""),
					Address = new Model.AddressInfo {
						Street1 = ts.S("Street 1"),
						Street2 = ts.S("Street 2"),
						City = ts.S("City"),
						State = ts.S("State"),
						Zip = ts.S("Zip Code")
					}, Phone = DbToPhone(ts.S("Phone", "")), Email = ts.S("Email", "")
					, StartTime = ts.T("Start Time").ToString("HH:mm")
					, EndTime = ts.T("End Time").ToString("HH:mm")
				};
			Log.Error(logTag, "FhCoreMedisoft:GetPracticeInfo - no practice record found. Make sure the MWPRA and OHOPT records exist, and that the data path in MWPRA is correct.");
			return null;
		}

		public override string GetProductName() {
			return "Medisoft";
		}

		public override string GetProductDirectory() {
			return BinDir;
		}

		/// <summary>
		/// Calls func with each practice data path listed in the shared MWDBList table, in path
		/// order, with any trailing backslash removed. Nothing happens while DataDir is unknown,
		/// and a provider error opening the list is logged instead of thrown.
		/// </summary>
		public override void EnumSharedDbPractices(Action<string> func) {
			if (DataDir == null) {
				Log.Info(Log.NO_CON, "FhCoreMedisoft - Shared db path isn't known yet");
				return;
			}
			try {
				using (DbCon dbCon = NewCon(0, DataDir, false, true))
				using (DbStmt s = dbCon.OpenStmt("select [Data Path] from MWDBList order by [Data Path]")) {
					while (s.Read()) {
						string path = s.S("Data Path").Trim();
						if (path.EndsWith(@"\"))
							path = path.Substring(0, path.Length - 1);
						func(path);
					}
				}
			}
			catch (Advantage.Data.Provider.AdsException ex) {
				Log.Error(Log.NO_CON, "FhCoreMedisoft:EnumPractices - Unable to load MWDBList ({0}). This is normal if nobody has logged on to Medisoft yet.", ex.Message);
			}
		}

		/// <summary>
		/// True when a reason row with this exact code exists; no flag on the row is checked.
		/// </summary>
		public override bool IsAppointmentReasonActive(FhConnection fhCon, string reasonCode) {
			using (DbCon dbCon = NewPracticeCon(fhCon, true))
			using (DbStmt s = dbCon.NewStmt()) {
				s.AddPar("code", reasonCode);
				return s.Open("select [Code] from [OHRSN] where [Code] = :code");
			}
		}

		#endregion
		#region ----- local support -----

		// <summary>combine name parts as 'First M Last Credentials'</summary>
		private static string FormatProvName(string first, string mi, string last, string creds) {
			// Joins the trimmed parts with single spaces, skipping blank ones and cutting the
			// middle initial to one letter. Null parts count as blank. Example: first 'FIRST', mi
			// 'MX', last 'LAST', creds 'MD' give 'FIRST M LAST MD'.
			first = (first ?? "").Trim();
			last = (last ?? "").Trim();
			mi = (mi ?? "").Trim();
			if (mi.Length > 1)
				mi = mi.Substring(0, 1);
			creds = (creds ?? "").Trim();
			string ret = first;
			if (mi != "")
				ret += (ret == "" ? "" : " ") + mi;
			if (last != "")
				ret += (ret == "" ? "" : " ") + last;
			if (creds != "")
				ret += (ret == "" ? "" : " ") + creds;
			return ret;
		}

		/// <summary>
		/// Returns address columns with a leading comma, aliased with the prefix. For example,
		/// AdrFields("i1", "Ins1") yields ',i1.[Street 1] Ins1Adr1, ... i1.[Zip Code] Ins1Zip',
		/// which MakeAddressInfo reads back with the same prefix.
		/// </summary>
		private string AdrFields(string alias, string prefix) {
			return string.Format(",{0}.[Street 1] {1}Adr1, {0}.[Street 2] {1}Adr2, {0}.[City] {1}City, {0}.[State] {1}State,{0}.[Zip Code] {1}Zip", alias, prefix);
		}

		/// <summary>
		/// Same pattern for names: prefix 'Prov' yields ProvFirstName, ProvLastName and
		/// ProvMiddleName, which MakeContactInfo reads.
		/// </summary>
		private string NameFields(string alias, string prefix) {
			return string.Format(",{0}.[First Name] {1}FirstName, {0}.[Last Name] {1}LastName, {0}.[Middle Name] {1}MiddleName", alias, prefix);
		}

		private Model.AddressInfo MakeAddressInfo(DbStmt s, string prefix) {
			return new Model.AddressInfo {
				Street1 = s.S(prefix + "Adr1"),
				Street2 = s.S(prefix + "Adr2"),
				City = s.S(prefix + "City"),
				State = s.S(prefix + "State"),
				Zip = s.S(prefix + "Zip")
			};
		}

		/// <summary>
		/// Builds one insurance from the QueryPatientInfo row for slot insNo, reading Ins{n}
		/// carrier columns and Insured{n} insured-person columns. whichInsPrefix picks the
		/// relationship column: 'Primary', 'Second' or 'Tert' read PrimaryInsRelation,
		/// SecondInsRelation or TertInsRelation. isPatient sets the insured's id type to Patient,
		/// and an Insured{n}EntityType of 1, or none, marks the insured as a person.
		/// </summary>
		private InsuranceInfo MakeInsuranceInfo(DbStmt s, string insNo, string whichInsPrefix, bool isPatient) {
			return new InsuranceInfo {
				InsuranceId = s.S("Ins" + insNo + "Code"),
				Name = s.S("Ins" + insNo + "Name"),
				Address = MakeAddressInfo(s, "Ins" + insNo),
				Phone = DbToPhone(s.S("Ins" + insNo + "Phone")),
				InsuredPolicyNo = s.S("Insured" + insNo + "PolicyNo"),
				Insured = new InsuredPerson {
					ContactInfo = MakeContactInfo(s, "Insured" + insNo, isPatient ? ContactInfo.IdTypeEnum.Patient : ContactInfo.IdTypeEnum.Insured, s.I("Insured" + insNo + "EntityType", 1) == 1),
					Relationship = s.S(whichInsPrefix + "InsRelation"),
					DOB = s.T("Insured" + insNo + "DOB", DateTime.MinValue),
					Ethnicity = s.S("Insured" + insNo + "Ethnicity"),
					Races = SplitRaceString(s.S("Insured" + insNo + "Race")),
					Language = s.S("Insured" + insNo + "Language"),
					Sex = s.S("Insured" + insNo + "Sex"),
					SSN = s.S("Insured" + insNo + "SSN"),
					EmploymentStatus = s.S("Insured" + insNo + "EmpStatus"),
					EmployerName = s.S("Insured" + insNo + "EmpName"),
					EmployerAddress = MakeAddressInfo(s, "Insured" + insNo + "Emp")
				},
				GroupNumber = s.S("Insured" + insNo + "GroupNo"),
				GroupName = s.S("Insured" + insNo + "GroupName"),
				EffDate = s.T("Insured" + insNo + "EffDate", DateTime.MinValue),
				EndDate = s.T("Insured" + insNo + "EndDate", DateTime.MinValue)
			};
		}

		/// <summary>
		/// Returns null when the prefix's Code column is blank, as it is after a LEFT JOIN found
		/// nothing. Suffix and HomePhone are read only when the row has those columns. In
		/// QueryPatientInfo the provider prefix has ProvSuffix but no ProvHomePhone, so a provider
		/// gets a suffix and a null home phone.
		/// </summary>
		private ContactInfo MakeContactInfo(DbStmt s, string prefix, ContactInfo.IdTypeEnum idType, bool isPerson) {
			if (s.S(prefix + "Code", "") == "")
				return null;
			return new ContactInfo {
				Id = s.S(prefix + "Code"),
				IdType = idType,
				IsPerson = isPerson,
				LastName = s.S(prefix + "LastName"),
				FirstName = s.S(prefix + "FirstName"),
				MiddleName = s.S(prefix + "MiddleName"),
				Suffix = s.HasFld(prefix + "Suffix") ? s.S(prefix + "Suffix") : null,
				Address = MakeAddressInfo(s, prefix),
				HomePhone = s.HasFld(prefix + "HomePhone") ? DbToPhone(s.S(prefix + "HomePhone")) : null,
				WorkPhone = DbToPhone(s.S(prefix + "WorkPhone")),
				MobilePhone = DbToPhone(s.S(prefix + "MobilePhone")),
				Email = s.S(prefix + "Email")
			};
		}

		/// <summary>
		/// Reads [Case Default] from MWOPT and parses it as a DefaultCaseOption name or number.
		/// Without an MWOPT row it logs an error and uses DateModified. It opens its query on the
		/// caller's statement, so callers run it before opening their own query there.
		/// </summary>
		private DefaultCaseOption GetDefaultCaseOption(int logTag, DbStmt ts) {
			if (ts.Open("select [Case Default] from [MWOPT]")) {
				//See which case we need to check in MWTRN
				return (DefaultCaseOption)Enum.Parse(typeof(DefaultCaseOption), ts.S("Case Default"));
			}
			Log.Error(logTag,"Failed to retrieve default case option");
			return DefaultCaseOption.DateModified;
		}

		/// <summary>
		/// Fills the appointment date, time, provider code and formatted provider name for the
		/// intake record. All four stay null when the ID is 0 or less or not found, and date and
		/// time also stay null when the date is missing. The date uses the culture's short date
		/// pattern and the time 'hh:mm:ss tt'. The statement is closed afterwards so the caller can
		/// reuse it.
		/// </summary>
		internal static void GetAppointmentInfo(DbStmt ts, int appointmentId, out string outDate, out string outTime, out string outProvId, out string outProvName) {
			outDate = null;
			outTime = null;
			outProvId = null;
			outProvName = null;
			if (appointmentId > 0) {
				const string SQL = "select a.[Date],a.[Start Time],a.[Provider],p.[Last Name],p.[First Name],p.[Middle Initial],p.[Credentials] from OHAPP as a left join MWPHY as p on p.Code = a.Provider where ID = :id";
				ts.AddPar("id", appointmentId);
				if (ts.Open(SQL)) {
					DateTime apptDate = ts.T("Date", DateTime.MinValue);
					DateTime apptTime = ts.T("Start Time", DateTime.MinValue);
					if (apptDate != DateTime.MinValue) {
						outDate = apptDate.ToString("d");
						outTime = apptTime.ToString("hh:mm:ss tt");
					}
					outProvId = ts.S("Provider", null);
					outProvName = FormatProvName(ts.S("First Name"), ts.S("Middle Initial"), ts.S("Last Name"), ts.S("Credentials"));
					ts.Close();
				}
			}
		}

		/// <summary>
		/// Loads a patient for HL7 export with provider, referring provider, guarantor and up to
		/// three insurances, based on the highest-numbered open case. With an open case the query
		/// starts from that case; without one it starts from the patient, and the case columns come
		/// from the first joined case row or are null. A missing row is logged with the case
		/// number, 0 when there is none, and returns null.
		/// </summary>
		public override Model.PatientInfo QueryPatientInfo(FhConnection fhCon, string chartNumber, bool includeInsurance) {
			using (DbCon dbCon = NewPracticeCon(fhCon, true))
			using (DbStmt s = dbCon.NewStmt()) {

				// pick open case # for patient
				string orderBy = "[Case Number] desc";
				s.AddPar("chartNo", chartNumber);
				s.Open("select top 1 [Case Number] from mwcas Where [Case Closed] = False and [chart number] = :chartNo Order by " + orderBy);
				// No open case leaves caseNo at 0, which switches the FROM and WHERE clauses below
				// to the patient side and uses the chart parameter.
				int caseNo = s.IsEof ? 0 : s.I("Case Number", 0);
				if (caseNo > 0)
					s.AddPar("caseNo", caseNo);
				else
					s.RebindPars();

				// load pat, case, ins and guarantor info

				string sql =
					"select p.[Chart Number] PatCode" + NameFields("p", "Pat") + ",p.[Suffix] PatSuffix" + AdrFields("p", "Pat") +
					", p.[Date of Death] PatDateOfDeath, p.[Inactive] as PatInactive" +
					",p.[Phone 1] PatHomePhone, p.[Phone 3] PatMobilePhone, p.[Phone 2] PatWorkPhone, p.[Email] PatEmail" +
					",p.[Date of Birth], p.[Sex], p.[Social Security Number], c.[Marital Status], p.[Ethnicity], p.[Language], p.[Race]" +
					",p.[Patient Type], p.[EntityType] PatEntityType" +
					",c.[Insurance Carrier #1], c.[Insurance Carrier #2], c.[Insurance Carrier #3]" +
					",c.[Referring Provider], c.[Employer], c.[Guarantor]" +
					",c.[Insured #1], c.[Insured #2], c.[Insured #3]" +
					",c.[Insured Relationship #1] PrimaryInsRelation, c.[Insured Relationship #2] SecondInsRelation, c.[Insured Relationship #3] TertInsRelation" +
					",ea.[Name] PatEmpName," +
					"ea.[Street 1] PatEmpAdr1,ea.[Street 2] PatEmpAdr2,ea.[City] PatEmpCity,ea.[State] PatEmpState,ea.[Zip Code] PatEmpZip,ea.[Phone] PatEmpPhone," +
					"e.[Name] CaseEmpName,e.[Street 1] CaseEmpAdr1,e.[Street 2] CaseEmpAdr2,e.[City] CaseEmpCity,e.[State] CaseEmpState,e.[Zip Code] CaseEmpZip,e.[Phone] CaseEmpPhone" +
					",prov.[Code] ProvCode, prov.[Phone] ProvWorkPhone, prov.[Cell] ProvMobilePhone, prov.[Email] ProvEmail, prov.[Credentials] ProvSuffix" +
					NameFields("prov", "Prov") + AdrFields("prov", "Prov") +
					",rpa.[Code] RefProvCode, rpa.[Phone] RefProvWorkPhone, rpa.[Cell] RefProvMobilePhone, rpa.[Email] RefProvEmail, rpa.[Credentials] RefProvSuffix" +
					NameFields("rpa", "RefProv") + AdrFields("rpa", "RefProv") +
					",rpg.[Chart Number] RpCode, rpg.[Date of Birth] RpDOB,rpg.[Last Name] RpLastName, rpg.[First Name] RpFirstName, rpg.[Middle Name] RpMiddleName" +
					",rpg.[Suffix] RPSuffix,rpg.[Street 1] RpAdr1, rpg.[Street 2] RpAdr2,rpg.City RpCity, rpg.State RpState, rpg.[Zip Code] RpZip,rpg.[Phone 1] RpHomePhone, rpg.[Phone 2] RpWorkPhone,rpg.[Phone 3] RpMobilePhone,rpg.[Email] RpEmail" +
					",rpg.[Ethnicity] RpEthnicity, rpg.[Race] RpRace, rpg.[Language] as RPLanguage,rpg.[Sex] RpSex, rpg.[Social Security Number] RpSSN,rpg.[EntityType] RpEntityType" +
					",rpgea.[Name] RpEmpName,rpgea.[Street 1] RpEmpAdr1,rpgea.[Street 2] RpEmpAdr2,rpgea.[City] RpEmpCity,rpgea.[State] RpEmpState,rpgea.[Zip Code] RpEmpZip,rpgea.[Phone] RpEmpPhone" +
					",i1.[Code] Ins1Code, i1.[Name] Ins1Name" + AdrFields("i1", "Ins1") + ",i1.[Phone] Ins1Phone" +
					",i1p.[Chart Number] Insured1Code,i1p.[Last Name] Insured1LastName,i1p.[First Name] Insured1FirstName,i1p.[Middle Name] Insured1MiddleName" +
					",i1p.[Suffix] Insured1Suffix" +
					",i1p.[Street 1] Insured1Adr1,i1p.[Street 2] Insured1Adr2,i1p.[City] Insured1City,i1p.[State] Insured1State,i1p.[Zip Code] Insured1Zip" +
					",i1p.[Date of Birth] Insured1DOB,i1p.[Ethnicity] Insured1Ethnicity,i1p.[Race] Insured1Race,i1p.[Language] Insured1Language,i1p.[Sex] Insured1Sex" +
					",i1p.[Social Security Number] Insured1SSN" +
					",i1p.[Phone 1] Insured1HomePhone,i1p.[Phone 2] Insured1WorkPhone,i1p.[Phone 3] Insured1MobilePhone" +
					",i1p.[Email] Insured1Email,i1p.[Employment Status] Insured1EmpStatus,i1e.[Name] Insured1EmpName" +
					",i1e.[Street 1] Insured1EmpAdr1,i1e.[Street 2] Insured1EmpAdr2,i1e.[City] Insured1EmpCity,i1e.[State] Insured1EmpState,i1e.[Zip Code] Insured1EmpZip,i1e.[Phone] Insured1EmpPhone" +
					",i1p.[Patient Type] Insured1PatientType,i1p.[EntityType] Insured1EntityType" +
					",c.[Group Number #1] Insured1GroupNo,c.[Group Name 1] Insured1GroupName,c.[Policy Number #1] Insured1PolicyNo" +
					",c.[Policy #1 Start Date] Insured1EffDate,c.[Policy #1 End Date] Insured1EndDate" +
					",i2.[Code] Ins2Code, i2.[Name] Ins2Name" + AdrFields("i2", "Ins2") + ",i2.[Phone] Ins2Phone" +
					",i2p.[Chart Number] Insured2Code,i2p.[Last Name] Insured2LastName,i2p.[First Name] Insured2FirstName,i2p.[Middle Name] Insured2MiddleName" +
					",i2p.[Suffix] Insured2Suffix" +
					",i2p.[Street 1] Insured2Adr1,i2p.[Street 2] Insured2Adr2,i2p.[City] Insured2City,i2p.[State] Insured2State,i2p.[Zip Code] Insured2Zip" +
					",i2p.[Date of Birth] Insured2DOB,i2p.[Ethnicity] Insured2Ethnicity,i2p.[Race] Insured2Race,i2p.[Language] Insured2Language,i2p.[Sex] Insured2Sex" +
					",i2p.[Social Security Number] Insured2SSN" +
					",i2p.[Phone 1] Insured2HomePhone,i2p.[Phone 2] Insured2WorkPhone,i2p.[Phone 3] Insured2MobilePhone" +
					",i2p.[Email] Insured2Email,i2p.[Employment Status] Insured2EmpStatus,i2e.[Name] Insured2EmpName" +
					",i2e.[Street 1] Insured2EmpAdr1,i2e.[Street 2] Insured2EmpAdr2,i2e.[City] Insured2EmpCity,i2e.[State] Insured2EmpState,i2e.[Zip Code] Insured2EmpZip,i2e.[Phone] Insured2EmpPhone" +
					",i2p.[Patient Type] Insured2PatientType,i2p.[EntityType] Insured2EntityType" +
					",c.[Group Number #2] Insured2GroupNo,c.[Group Name 2] Insured2GroupName,c.[Policy Number #2] Insured2PolicyNo" +
					",c.[Policy #2 Start Date] Insured2EffDate,c.[Policy #2 End Date] Insured2EndDate" +
					",i3.[Code] Ins3Code, i3.[Name] Ins3Name" + AdrFields("i3", "Ins3") + ",i3.[Phone] Ins3Phone" +
					",i3p.[Chart Number] Insured3Code,i3p.[Last Name] Insured3LastName,i3p.[First Name] Insured3FirstName,i3p.[Middle Name] Insured3MiddleName" +
					",i3p.[Suffix] Insured3Suffix" +
					",i3p.[Street 1] Insured3Adr1,i3p.[Street 2] Insured3Adr2,i3p.[City] Insured3City,i3p.[State] Insured3State,i3p.[Zip Code] Insured3Zip" +
					",i3p.[Date of Birth] Insured3DOB,i3p.[Ethnicity] Insured3Ethnicity,i3p.[Race] Insured3Race,i3p.[Language] Insured3Language,i3p.[Sex] Insured3Sex" +
					",i3p.[Social Security Number] Insured3SSN" +
					",i3p.[Phone 1] Insured3HomePhone,i3p.[Phone 2] Insured3WorkPhone,i3p.[Phone 3] Insured3MobilePhone" +
					",i3p.[Email] Insured3Email,i3p.[Employment Status] Insured3EmpStatus,i3e.[Name] Insured3EmpName" +
					",i3e.[Street 1] Insured3EmpAdr1,i3e.[Street 2] Insured3EmpAdr2,i3e.[City] Insured3EmpCity,i3e.[State] Insured3EmpState,i3e.[Zip Code] Insured3EmpZip,i3e.[Phone] Insured3EmpPhone" +
					",i3p.[Patient Type] Insured3PatientType,i3p.[EntityType] Insured3EntityType" +
					",c.[Group Number #3] Insured3GroupNo,c.[Group Name 3] Insured3GroupName,c.[Policy Number #3] Insured3PolicyNo" +
					",c.[Policy #3 Start Date] Insured3EffDate,c.[Policy #3 End Date] Insured3EndDate";

				if (caseNo > 0)
					sql = sql + " from mwcas c left outer join mwpat p on upper(p.[Chart Number]) = c.[chart number]";
				else
					sql = sql + " from mwpat p left outer join mwcas c on upper(c.[Chart Number]) = p.[chart number]";

				sql = sql +
					" left join mwphy prov on prov.[Code] = c.[Assigned Provider]" +
					" left join mwins i1 on i1.Code = c.[Insurance Carrier #1]" +
					" left join mwins i2 on i2.Code = c.[Insurance Carrier #2]" +
					" left join mwins i3 on i3.Code = c.[Insurance Carrier #3]" +
					" left join mwrph rpa on rpa.Code = c.[Referring Provider]" +
					" left join mwadd ea on ea.Code = p.[Employer] and ea.Type = 'Employer'" +
					" left join mwadd e on e.Code = c.[Employer] and e.Type = 'Employer'" +
					" left join mwpat rpg on upper(rpg.[Chart Number]) = c.[Guarantor]" +
					" left join mwadd rpgea on rpgea.[Code] = rpg.[Employer] and rpgea.Type = 'Employer'" +
					" left join mwpat i1p on upper(i1p.[Chart Number]) = c.[Insured #1]" +
					" left join mwadd i1e on i1e.Code = i1p.[Employer] and i1e.Type = 'Employer'" +
					" left join mwpat i2p on upper(i2p.[Chart Number]) = c.[Insured #2]" +
					" left join mwadd i2e on i2e.Code = i2p.[Employer] and i2e.Type = 'Employer'" +
					" left join mwpat i3p on upper(i3p.[Chart Number]) = c.[Insured #3]" +
					" left join mwadd i3e on i3e.Code = i3p.[Employer] and i3e.Type = 'Employer'";


				if (caseNo > 0)
					sql += " where c.[case Number] = :caseNo";
				else
					sql += " where upper(p.[Chart Number]) = :chartNo";

				Log.Debug(Log.NO_CON, "FhCoreMedisoft:QueryPatientInfo - {0}", sql);
				s.Open(sql);

				if (s.IsEof) {
					Log.Error(fhCon.LogTag, "FhCoreMedisoft:QueryPatientInfo - Case '{0}' not found", caseNo);
					return null;
				}

				// Insurances load only as a run starting from the primary. With no primary carrier
				// a secondary is ignored, and a tertiary needs both before it.
				bool haveIns1 = s.S("Ins1Code", "") != "";
				bool haveIns2 = s.S("Ins2Code", "") != "";
				bool haveIns3 = s.S("Ins3Code", "") != "";
				// IsActive is true only when PatInactive reads exactly 'False'.
				bool isPatActive = s.S("PatInactive") == "False";

				Model.PatientInfo pi = new Model.PatientInfo {
					ContactInfo = MakeContactInfo(s, "Pat", ContactInfo.IdTypeEnum.Patient, true),
					DOB = s.T("Date of Birth", DateTime.MinValue),
					Sex = s.S("Sex"),
					SSN = s.S("Social Security Number", "").Any(c => Char.IsDigit(c)) ? s.S("Social Security Number") : "",
					MaritalStatus = s.S("Marital Status"),
					Ethnicity = s.S("Ethnicity"),
					Language = s.S("Language"),
					Races = SplitRaceString(s.S("Race")),
					Provider = MakeContactInfo(s, "Prov", ContactInfo.IdTypeEnum.Provider, true),
					RefProvider = MakeContactInfo(s, "RefProv", ContactInfo.IdTypeEnum.RefProvider, true),
					IsDead = false, // handled below
					IsActive = isPatActive,
					DeathDate = DateTime.MinValue, // handled below
					EmployerName = s.S("PatEmpName"),
					EmployerAddress = MakeAddressInfo(s, "PatEmp"),
					EmployerPhone = s.S("PatEmpPhone")
				};
				// A stored date of death sets IsDead and DeathDate; otherwise they keep false and
				// DateTime.MinValue.
				if (s.T("PatDateOfDeath", DateTime.MinValue) != DateTime.MinValue) {
					pi.IsDead = true;
					pi.DeathDate = s.T("PatDateOfDeath");
				}

				// The guarantor comes from the case's guarantor patient row. An SSN is kept only
				// when it contains at least one digit, both here for the patient and for the
				// fallback guarantor.
				pi.Guarantor = new InsuredPerson {
					ContactInfo = MakeContactInfo(s, "Rp", ContactInfo.IdTypeEnum.Guarantor, s.I("RpEntityType", 1) == 1),
					DOB = s.T("RpDOB", DateTime.MinValue),
					Ethnicity = s.S("RpEthnicity"),
					Races = SplitRaceString(s.S("RpRace")),
					Sex = s.S("RpSex"),
					SSN = s.S("RpSSN"),
					Language = s.S("RpLanguage"),
					EmployerAddress = MakeAddressInfo(s, "RpEmp"),
					EmployerName = s.S("RpEmpName"),
					EmployerPhone = DbToPhone(s.S("RpEmpPhone"))
				};
				// With no guarantor row, the patient stands in as guarantor, and the relationship
				// below becomes 'SEL'.
				if (pi.Guarantor.ContactInfo == null) {
					pi.Guarantor.ContactInfo = MakeContactInfo(s, "Pat", ContactInfo.IdTypeEnum.Patient, s.I("PatEntityType", 1) == 1);
					pi.Guarantor.DOB = s.T("Date of Birth", DateTime.MinValue);
					pi.Guarantor.Ethnicity = s.S("Ethnicity");
					pi.Guarantor.Races = SplitRaceString(s.S("Race"));
					pi.Guarantor.Sex = s.S("Sex");
					pi.Guarantor.SSN = s.S("Social Security Number", "").Any(c => Char.IsDigit(c)) ? s.S("Social Security Number") : "";
					pi.Guarantor.EmployerName = s.S("PatEmpName");
					pi.Guarantor.EmployerAddress = MakeAddressInfo(s, "PatEmp");
					pi.Guarantor.EmployerPhone = s.S("PatEmpPhone");
				}
				// 'SEL' when the guarantor and patient IDs match, otherwise 'UNK';
				// DbToHL7_RpRelationship maps exactly these two values.
				pi.Guarantor.Relationship = (pi.Guarantor.ContactInfo != null && pi.ContactInfo != null && pi.Guarantor.ContactInfo.Id == pi.ContactInfo.Id) ? "SEL" : "UNK";

				pi.Insurances = new List<InsuranceInfo>();
				// Each insured is flagged as the patient when its chart number equals the
				// patient's.
				bool isPat = s.S("PatCode") == s.S("Insured1Code");
				if (haveIns1) {
					pi.Insurances.Add(MakeInsuranceInfo(s, "1", "Primary", isPat));
				}
				if (haveIns1 && haveIns2) {
					isPat = s.S("PatCode") == s.S("Insured2Code");
					pi.Insurances.Add(MakeInsuranceInfo(s, "2", "Second", isPat));
				}
				if (haveIns1 && haveIns2 && haveIns3) {
					isPat = s.S("PatCode") == s.S("Insured3Code");
					pi.Insurances.Add(MakeInsuranceInfo(s, "3", "Tert", isPat));
				}

				LoadProviderNPI(pi.Provider, s);
				LoadProviderNPI(pi.RefProvider, s);

				return pi;
			}
		}

		/// <summary>
		/// Loads one appointment for HL7 export with provider contact, reason description and
		/// resource. It logs and returns null when the ID is not found, the status is blank, or Is
		/// Break is nonzero.
		/// </summary>
		public override Model.AppointmentInfo QueryAppointmentInfo(FhConnection fhCon, int appointmentId) {
			using (DbCon dbCon = NewPracticeCon(fhCon, true))
			using (DbStmt s = dbCon.NewStmt()) {
				s.AddPar("apptId", appointmentId);

				string query =
					"select appt.[Date], appt.[Start Time], appt.[Length], appt.[Chart Number], appt.[Name], appt.[Reason Code], appt.[Note], appt.[Phone] aHomePhone, appt.[Cell Phone] aCellPhone, appt.[User Code], appt.[Status], appt.[Is Break], appt.[Case Number]" +
					", rsn.[Description] ReasonDesc" +
					", prov.[Code] ProvCode, prov.[Phone] ProvWorkPhone, prov.[Cell] ProvMobilePhone, prov.[Email] ProvEmail" +
					", res.[Resource] ResourceCode, res.[Description] ResourceDesc" +
					NameFields("prov", "Prov") + AdrFields("prov", "Prov") +
					" from [OHAPP] appt" +
					" left join [MWPHY] prov on appt.[Provider] = prov.[Code]" +
					" left join [OHRSN] rsn on rsn.[Code] = appt.[Reason Code]" +
					" left join [OHRM] res on res.[Resource] = appt.[Resource]" +
					" where [ID] = :apptId";

				s.Open(query);

				if (s.IsEof) {
					Log.Error(fhCon.LogTag, "FhCoreMedisoft:QueryAppointmentInfo - Appt id '{0}' not found", appointmentId);
					return null;
				}

				if (s.S("Status", "").Trim() == "" || s.I("Is Break", 0) != 0) {
					Log.Error(fhCon.LogTag, "FhCoreMedisoft:QueryAppointmentInfo - Skipping appt '{0}' due to break / missing status", appointmentId);
					return null; // ignore 'break' appts, as these aren't really appointments that should be exported to hl7
				}

				Model.AppointmentInfo ai = new Model.AppointmentInfo {
					Provider = MakeContactInfo(s, "Prov", ContactInfo.IdTypeEnum.Provider, true)
				};
				DateTime dt = s.T("Date");
				// The start is Date plus Start Time's time of day; LengthMinutes is stored
				// separately rather than turned into an end time.
				ai.StartDateTime = dt.Add(s.T("Start Time").TimeOfDay);
				ai.LengthMinutes = s.I("Length");
				ai.ChartNo = s.S("Chart Number");
				ai.PatientName = s.S("Name");
				ai.ReasonCode = s.S("Reason Code");
				ai.Note = s.S("Note");
				// The home phone is used unless it is blank after DbToPhone's trim; then the cell
				// phone is used.
				ai.Phone = DbToPhone(s.S("aHomePhone")) != "" ? s.S("aHomePhone") : s.S("aCellPhone");
				ai.UserId = s.S("User Code");
				ai.StatusCode = s.S("Status");
				ai.Id = appointmentId;
				ai.ReasonDescription = s.S("ReasonDesc");
				ai.ResourceCode = s.S("ResourceCode");
				ai.ResourceDescription = s.S("ResourceDesc");

				LoadProviderNPI(ai.Provider, s);

				return ai;
			}
		}

		/// <summary>
		/// Returns the last path segment after trimming backslashes and slashes from both ends; for
		/// example 'X:\Data\PRAC1\' gives 'PRAC1'. A path without separators is returned as is, and
		/// a null or empty path throws.
		/// </summary>
		public override string GetDatabaseNameForDbPath(string dbPath) {
			char[] sep = new char[] { '\\', '/' };
			if (string.IsNullOrEmpty(dbPath))
				throw new Exception("FhCoreMedisoft:GetDatabaseName - no PracticeDbName in config");
			dbPath = dbPath.Trim(sep);
			int pos = dbPath.LastIndexOfAny(sep);
			if (pos >= 0)
				dbPath = dbPath.Substring(pos + 1);
			return dbPath;
		}

		/// <summary>
		/// Calls func with each carrier's code and name, ordered by code, with '' in place of
		/// nulls.
		/// </summary>
		public override void EnumInsuranceList(FhConnection fhCon, Action<string, string> func) {
			using (DbCon dbCon = NewPracticeCon(fhCon, true))
			using (DbStmt s = dbCon.NewStmt()) {
				s.Open("select [Code], [Name] from [MWINS] order by [Code]");
				while (s.Read())
					func(s.S("Code", ""), s.S("Name", ""));
			}
		}

		/// <summary>
		/// Lists only reasons whose Web Enabled flag is true, ordered by code; a null flag counts
		/// as false.
		/// </summary>
		public override void EnumAppointmentReasonList(FhConnection fhCon, Action<string, string> func) {
			using (DbCon dbCon = NewPracticeCon(fhCon, true))
			using (DbStmt s = dbCon.NewStmt()) {
				s.Open("select [Code], [Description] from [OHRSN] where ifnull([Web Enabled], False) = True order by [Code]");
				while (s.Read())
					func(s.S("Code", ""), s.S("Description", ""));
			}
		}

		/// <summary>
		/// Identifies a patient for online scheduling. It returns the chart number, '*NOAUTH',
		/// '*TOOMANY', or null when nothing matches. Candidates must equal the uppercased first
		/// name, last name and zip and the exact birth date. Each supplied phone, compared by
		/// digits only, must then equal one of the patient's three phones, and a blank phone
		/// matches anything. A second matching candidate throws instead of being chosen.
		/// </summary>
		public override string QueryPatientSched(FhConnection fhCon, string fnam, string lnam, string homePhone, string cellPhone, DateTime dob, string zip) {
			using (DbCon dbCon = NewPracticeCon(fhCon, true))
			using (DbStmt s = dbCon.NewStmt()) {
				s.AddPars("fnam", (fnam ?? "").ToUpper(), "lnam", (lnam ?? "").ToUpper(), "dob", dob, "zip", (zip ?? "").ToUpper());
				s.Open("select [Chart Number], [Web Enabled], [Appointments Allowed], [Phone 1], [Phone 2], [Phone 3] from [MWPAT] where upper(ifnull([First Name],'')) = :fnam and upper(ifnull([Last Name],'')) = :lnam and [Date of Birth] = :dob and upper(ifnull([Zip Code],'')) = :zip");
				const string NoMatchFormat = "No patient found matching fnam='{0}', lnam='{1}', homePhone='{2}', cellPhone='{3}', dob='{4}', zip='{5}'";

				// Keeps only the digits, so '(555) 010-1234' becomes '5550101234', and null
				// becomes ''.
				Func<string, string> digitsOnly = inStr => {
					string _ret = "";
					string str = inStr ?? "";
					for(int i=0;i<str.Length;i++) {
						char c = str[i];
						if(Char.IsDigit(c)) {
							_ret += c.ToString();
						}
					}
					return _ret;
				};
				string homePhoneDigits = digitsOnly(homePhone);
				string cellPhoneDigits = digitsOnly(cellPhone);

				Func<bool> isPhoneMatch = () => {
					string ph1 = digitsOnly(s.S("Phone 1", ""));
					string ph2 = digitsOnly(s.S("Phone 2", ""));
					string ph3 = digitsOnly(s.S("Phone 3", ""));
					return
						(homePhoneDigits == "" || homePhoneDigits == ph1 || homePhoneDigits == ph2 || homePhoneDigits == ph3) &&
						(cellPhoneDigits == "" || cellPhoneDigits == ph1 || cellPhoneDigits == ph2 || cellPhoneDigits == ph3);
				};
				
				// Reading stops at the first phone match. When none matches, the statement ends at
				// EOF, which is logged and returns null.
				while (s.Read()) {
					if (isPhoneMatch())
						break;
				}
				if (s.IsEof) {
					Log.Error(fhCon.LogTag, "FhCoreMedisoft:QueryPatientSched - " + NoMatchFormat, fnam, lnam, homePhone, cellPhone, dob, zip);
					return null;
				}
				bool isWebEnabled = s.I("Web Enabled", 0) != 0;
				string chartNo = s.S("Chart Number");
				int appointmentsAllowed = s.I("Appointments Allowed", int.MaxValue); // don't have to have a limit if a number isn't specified, so default to effectively infinity if the value is blank

				// verify duplicates
				while(s.Read()) {
					// The remaining rows are scanned so that an ambiguous match is rejected rather
					// than settled by row order.
					if (isPhoneMatch()) {
						// Multiple results matching our patient.....
						throw new Exception(string.Format("FhCoreMedisoft:QueryPatientSched - Multiple matches for patient '{0}', '{1}'",lnam,fnam));
					}
				}
				if (!isWebEnabled) {
					Log.Error(fhCon.LogTag, "FhCoreMedisoft:QueryPatientSched - Patient '{0}' isn't authorized for online scheduling", chartNo);
					return "*NOAUTH";
				}

				// verify web appointments allowed limit not exceeded
				s.AddPars("chartNo", chartNo, "now", DateTime.Now);
				// Counts future, non-cancelled web appointments, comparing Date with the current
				// date and time. With Appointments Allowed at 2 and two such bookings, the result
				// is '*TOOMANY'. A blank limit reads as int.MaxValue and never blocks.
				s.Open("select count(*) apptCt from OHAPP where [Chart Number] = :chartNo and ([Status] is null or [Status] <> '4') and [Date] >= :now and ifnull([Web Appointment], False) = True");
				if (s.I("apptCt") >= appointmentsAllowed) {
					Log.Error(fhCon.LogTag, "FhCoreMedisoft:QueryPatientSched - Patient '{0}' already has {1} active web appointments, limit is {2}", chartNo, s.I("apptCt"), appointmentsAllowed);
					return "*TOOMANY";
				}

				return chartNo;
			}
		}

		/// <summary>
		/// Uses the reason's default length when it is positive, otherwise the scheduler's Default
		/// Interval, otherwise 15 minutes; a missing options row throws. Example: a reason length
		/// of 0 and an interval of 20 give 20.
		/// </summary>
		public override int GetDefaultAppointmentInterval(FhConnection fhCon, string apptReasonCode) {
			using (DbCon dbCon = NewPracticeCon(fhCon, true))
			using (DbStmt s = dbCon.NewStmt()) {
				s.AddPar("code", apptReasonCode);
				if (s.Open("select [Default Appointment Length] apptLen from [OHRSN] where [Code] = :code") && s.I("apptLen", 0) > 0)
					return s.I("apptLen");
				if (!s.Open("select [Default Interval] aptLen from OHOPT"))
					throw new Exception("FhCoreMedisoft:GetDefaultAppointmentInterval - Can't find MWOPT record");
				int _ret = s.I("aptLen", 0);
				if (_ret <= 0)
					_ret = 15;
				return _ret;
			}
		}

		/// <summary>
		/// Returns the start and end of the scheduler day as HHMM integers; 08:30 and 17:00 give
		/// 830 and 1700. A missing options row throws.
		/// </summary>
		public override int[] GetScheduleTimeRange(FhConnection fhCon) {
			using (DbCon dbCon = NewPracticeCon(fhCon, true))
			using (DbStmt s = dbCon.NewStmt()) {
				if (!s.Open("select [Start Time], [End Time] from OHOPT"))
					throw new Exception("FhCoreMedisoft:GetScheduleTimeRange - Can't find OHOPT record");
				DateTime startTime = s.T("Start Time");
				DateTime endTime = s.T("End Time");
				return new int[] { (startTime.Hour * 100) + startTime.Minute, (endTime.Hour * 100) + endTime.Minute };
			}
		}

		/// <summary>
		/// Creates a web-requested appointment; appt.Id must be -1. With a chart number it goes
		/// into OHAPP as a web appointment, using the patient's stored phones and name. Without one
		/// it goes into OHWAI with the caller's name and phone and case 0. In both cases the color
		/// is the reason's default color, null when the reason is not found.
		/// </summary>
		public override void CreateAppointmentSched(FhConnection fhCon, Model.AppointmentInfo appt) {
			Util.Require(appt.Id == -1, "Must be a new appointment");
			using (DbCon dbCon = NewPracticeCon(fhCon, true))
			using (DbStmt s = dbCon.NewStmt()) {

				// pull color from reasons table
				string colorRGB = null;
				s.AddPar("code", appt.ReasonCode);
				if (s.Open("select [Default Appointment Color] color from [OHRSN] where [Code] = :code"))
					colorRGB = s.S("color");

				if ((appt.ChartNo ?? "").Trim() != "") {

					// create scheduled appointment

					string phone = "", mobile = "";
					// The caller's name, cut to 40 characters, is used only when the chart is not
					// found; otherwise it is rebuilt from MWPAT as 'Last, First MI'.
					string name = appt.PatientName.Substring(0, Math.Min(appt.PatientName.Length, 40)); // truncate to field limit
					s.AddPar("chartNo", appt.ChartNo);
					if (s.Open("select [Phone 1], [Phone 3], [First Name], [Last Name], [Middle Initial] from [MWPAT] where [Chart Number] = :chartNo")) {
						phone = s.S("Phone 1", "").Trim();
						mobile = s.S("Phone 3", "").Trim();
						name = s.S("Last Name", "").Trim();
						name = name + (name != "" ? ", " : "") + s.S("First Name", "").Trim();
						name = name + (name != "" ? " " : "") + s.S("Middle Initial", "").Trim();
					}

					s.Insert("OHAPP",
						"Provider", appt.Provider.Id,
						"Date", appt.StartDateTime,
						"Start Time", appt.StartDateTime,
						"Length", appt.LengthMinutes,
						"Chart Number", appt.ChartNo,
						"Name", name,
						"Reason Code", appt.ReasonCode,
						"Note", appt.Note, // appt note premerged
						"Web Appointment", true,
						"Is Break", false,
						"Phone", phone,
						"Cell Phone", mobile,
						"Color", colorRGB,
						"Status", appt.StatusCode,
						"ModifiedUser", appt.UserId
					);
				}
				else {
					// create pending appointment
					s.Insert("OHWAI",
						"Name", appt.PatientName,
						"Note", appt.Note,
						"Reason", appt.ReasonCode,
						"Length", appt.LengthMinutes,
						"Provider", appt.Provider.Id,
						"Date Created", DateTime.Now,
						"Date Modified", DateTime.Now,
						"Color", colorRGB,
						"Phone", appt.Phone,
						"Case Number", 0,
						"Need Referral", false,
						"Status", appt.StatusCode,
						"Web Request", true,
						"User Code", appt.UserId
					);
				}
			}
		}

		/// <summary>
		/// Calls func with the chart numbers of rows whose Patient Type is 'Patient', optionally
		/// leaving out dead and inactive patients. When lastSeenAfter is set, a patient also needs
		/// an appointment with status other than '4' or a transaction dated on or after that day.
		/// The date goes in as short date text, so its time of day drops out.
		/// </summary>
		public override void EnumHL7ExportPatients(FhConnection fhCon, bool excludeDead, bool excludeInactive, DateTime lastSeenAfter, Action<string> func) {
			using (DbCon dbCon = NewPracticeCon(fhCon, true))
			using (DbStmt s = dbCon.NewStmt()) {
				string query = "select [Chart Number] from [mwpat] p";
				string where = " [Patient Type] = 'Patient'";
				// where never starts empty, so every added condition is joined with ' and '.
				if (excludeDead)
					where = where + (where.Length == 0 ? "" : " and ") + "p.[Date of Death] is null";
				if (excludeInactive)
					where = where + (where.Length == 0 ? "" : " and ") + "p.[Inactive] = False";
				if (lastSeenAfter != DateTime.MinValue) {
					string strDateFilter = lastSeenAfter.Date.ToString("d"); // should drop time
					s.AddPar("lastSeenAfter", strDateFilter);
					where = where + (where.Length == 0 ? "" : " and ") + "( exists(select Top 1 [chart number] from [ohapp] apt where apt.[Chart Number] = p.[Chart Number] and apt.[Status] <> '4' and apt.[date] >= :lastSeenAfter)"
						+ " or exists(select top 1 [chart number] from [mwtrn] bd where bd.[Chart Number] = p.[Chart Number] /*and bd.[Transaction Type] in ('A', 'B', 'C', 'D', 'E', 'F', 'G', 'H') */and bd.[Date From] >= :lastSeenAfter)"
						+ ")";
				}
				if (where != "")
					query = query + " where " + where;
				s.Open(query);
				while (s.Read())
					func(s.S("Chart Number"));
			}
		}

		/// <summary>
		/// Calls func with the ID and chart number of each appointment dated today or later that
		/// has a chart number and a status other than '4'.
		/// </summary>
		public override void EnumHL7ExportAppointments(FhConnection fhCon, Action<int, string> func) {
			using (DbCon dbCon = NewPracticeCon(fhCon, true))
			using (DbStmt s = dbCon.NewStmt()) {
				s.AddPar("today", DateTime.Now.Date);
				s.Open("select [ID], [Chart Number] from [OHAPP] where [Date] >= :today and isnull([Chart Number],'') <> '' and [Status] <> '4'");
				while (s.Read())
					func(s.I("ID"), s.S("Chart Number"));
			}
		}

		/// <summary>
		/// Maps stored sex text, in any letter case, to 'M', 'F' or 'U'. Blank text gives '' and
		/// any other value gives 'U'.
		/// </summary>
		public override string DbToHL7_Sex(string from) {
			if (string.IsNullOrWhiteSpace(from))
				return "";
			from = from.ToLower().Trim();
			if (from == "unknown") return "U";
			if (from == "female") return "F";
			if (from == "male") return "M";
			return "U";
		}

		/// <summary>
		/// Maps marital status text, in any letter case, to HL7 table 0002 codes. Unknown or
		/// unmatched text gives 'U', and blank text gives an empty CE.
		/// </summary>
		public override HL7Message.CE DbToHL7_MaritalStatus(string from) {
			if (string.IsNullOrWhiteSpace(from))
				return new HL7Message.CE();
			from = from.ToLower();
			if (from == "divorced") return new HL7Message.CE("D", "Divorced", "HL70002");
			if (from == "legally separated") return new HL7Message.CE("E", "Legally Separated", "HL70002");
			if (from == "married") return new HL7Message.CE("M", "Married", "HL70002");
			if (from == "single") return new HL7Message.CE("S", "Single", "HL70002");
			if (from == "widowed") return new HL7Message.CE("W", "Widowed", "HL70002");
			if (from == "unknown") return new HL7Message.CE("U", "Unknown", "HL70002");
			return new HL7Message.CE("U", "Unknown", "HL70002");
		}

		/// <summary>
		/// Maps relationship names, matched with exact case, to HL7 table 0063 codes. Unmatched
		/// text gives 'UNK', and blank text gives an empty CE.
		/// </summary>
		public override HL7Message.CE DbToHL7_InsRelationship(string from) {
			string hl7code = "HL70063"; // Relationship
			if (string.IsNullOrWhiteSpace(from))
				return new HL7Message.CE();
			if (from == "Child") return new HL7Message.CE("CHD", "Child", hl7code);
			if (from == "Employee") return new HL7Message.CE("EME", "Employee", hl7code);
			if (from == "Employer") return new HL7Message.CE("EMR", "Employer", hl7code);
			if (from == "None") return new HL7Message.CE("NON", "None", hl7code);
			if (from == "Other") return new HL7Message.CE("OTH", "Other", hl7code);
			if (from == "Self") return new HL7Message.CE("SEL", "Self", hl7code);
			if (from == "Spouse") return new HL7Message.CE("SPO", "Spouse", hl7code);
			return new HL7Message.CE("UNK", "Unknown", hl7code);
		}

		/// <summary>
		/// Only 'SEL' maps to Self; every other value, including the 'UNK' that QueryPatientInfo
		/// sets, maps to Unknown.
		/// </summary>
		public override HL7Message.CE DbToHL7_RpRelationship(string from, EhrType ehr) {
			string hl7code = "HL70063"; // Relationship
			if (from == "SEL") return new HL7Message.CE("SEL", "Self", hl7code);
			return new HL7Message.CE("UNK", "Unknown", hl7code);
		}

		/// <summary>
		/// Maps employment status text, in any letter case, to HL7 table 0066 codes. Code 9 covers
		/// unknown and unmatched text, and blank text gives an empty CE.
		/// </summary>
		public override HL7Message.CE DbToHL7_EmpStatus(string from) {
			string hl7code = "HL70066"; // Employment status code
			if (string.IsNullOrWhiteSpace(from))
				return new HL7Message.CE();
			from = from.ToLower().Trim();
			if (from == "full time") return new HL7Message.CE("1", "Full time employed", hl7code);
			if (from == "part time") return new HL7Message.CE("2", "Part time employed", hl7code);
			if (from == "not employed") return new HL7Message.CE("3", "Unemployed", hl7code);
			if (from == "unknown") return new HL7Message.CE("9", "Unknown", hl7code);
			if (from == "retired") return new HL7Message.CE("5", "Retired", hl7code);
			return new HL7Message.CE("9", "Unknown", hl7code);
		}

		/// <summary>
		/// Maps stored status codes '0' to '7' to HL7 table 0278 filler-status pairs. Blank text
		/// gives an empty CE and any other code throws NotImplementedException.
		/// </summary>
		public override HL7Message.CE DbToHL7_ApptStatus(string from) {
			string hl7code = "HL70278";
			if (string.IsNullOrWhiteSpace(from))
				return new HL7Message.CE();
			if (from == "0") return new HL7Message.CE("Booked", "Unconfirmed", hl7code);
			if (from == "1") return new HL7Message.CE("Booked", "Confirmed", hl7code);
			if (from == "2") return new HL7Message.CE("Started", "Checked In", hl7code);
			if (from == "3") return new HL7Message.CE("No Show", "Missed", hl7code);
			if (from == "4") return new HL7Message.CE("Cancelled", "Cancelled", hl7code);
			if (from == "5") return new HL7Message.CE("Started", "Being Seen", hl7code);
			if (from == "6") return new HL7Message.CE("Complete", "Checked Out", hl7code);
			if (from == "7") return new HL7Message.CE("Booked", "Rescheduled", hl7code);
			throw new NotImplementedException(string.Format("FhCoreMedisoft:DbToHL7_ApptStatus - unhandled status '{0}'", from));
		}

		/// <summary>
		/// Every status other than '3' and '4' counts as active, including null.
		/// </summary>
		private bool IsActiveApptStatus(string status) {
			return (status != MS_MISSED && status != MS_CANCEL);
		}

		/// <summary>
		/// Chooses the HL7 scheduling event from a trigger's old and new status: S12 for a new
		/// booking, S14 for a change, S15 for a cancellation and S26 for a no-show. Null means
		/// nothing should be sent. A status absent from the trigger values stays null and counts as
		/// active, so a plain edit yields S14.
		/// </summary>
		public override string AppointmentTriggerToHL7EventType(int logTag, TriggerRec tr) {
			string oldStatus = null;
			string newStatus = null;
			if (tr.Values.ContainsKey("Status")) {
				oldStatus = tr.Values["Status"].OldValue;
				newStatus = tr.Values["Status"].NewValue;
			}

			if (tr.Action == TriggerRec.ActionEnum.Insert) {
				if (!IsActiveApptStatus(newStatus)) {
					Log.Debug(logTag, "FhCoreMedisoft:AppointmentTriggerToHL7EventType - Ignoring new appointment {0} with cancelled status", tr.KeyValue);
					return null;
				}
				else
					return "S12";
			}
			if (tr.Action == TriggerRec.ActionEnum.Delete) {
				if (!IsActiveApptStatus(oldStatus)) {
					Log.Debug(logTag, "FhCoreMedisoft:AppointmentTriggerToHL7EventType - Ignoring delete for {0} with cancelled status", tr.KeyValue);
					return null;
				}
				else
					return "S15";
			}
			// For updates the transition decides. Inactive to active is S12 (for example '4' to
			// '1'), active to '3' is S26, and active to '4' is S15. Inactive to inactive is
			// ignored, and active to active, such as '1' to '2', is S14.
			if (tr.Action == TriggerRec.ActionEnum.Update) {
				if (!IsActiveApptStatus(oldStatus) && IsActiveApptStatus(newStatus))
					return "S12";
				else if (IsActiveApptStatus(oldStatus) && !IsActiveApptStatus(newStatus)) {
					if (newStatus == MS_MISSED) // missed (no show)
						return "S26";
					else
						return "S15"; // cancelled
				}
				else if (!IsActiveApptStatus(oldStatus) && !IsActiveApptStatus(newStatus)) {
					Log.Debug(logTag, "FhCoreMedisoft::AppointmentTriggerToHL7EventType - Ignoring update for {0} with cancelled status", tr.KeyValue);
					return null;
				}
				return "S14";
			}
			throw new NotImplementedException("Unhandled Trigger Status in FhCoreMedisoft:AppointmentTriggerToHL7EventType ");
		}

		/// <summary>
		/// Keeps only the digits. The last 10 digits are formatted as '(AAA)BBB-CCCC'; for 7 to 9
		/// digits the last 7 become 'BBB-CCCC'; fewer than 7 give ''. Example: '1-555-010-1234' has
		/// 11 digits and becomes '(555)010-1234', and '010 1234' becomes '010-1234'.
		/// </summary>
		public override string PhoneToDb(string phone) {
			if (string.IsNullOrEmpty(phone))
				return "";
			phone = Regex.Replace(phone, "[^0-9]", "");
			if (phone.Length >= 7 && phone.Length < 10) {
				phone = phone.Substring(phone.Length - 7);
				phone = phone.Substring(0, 3) + "-" + phone.Substring(3);
			}
			else if (phone.Length >= 10) {
				phone = phone.Substring(phone.Length - 10);
				phone = "(" + phone.Substring(0, 3) + ")" + phone.Substring(3, 3) + "-" + phone.Substring(6);
			}
			else
				phone = "";
			return phone;
		}

		/// <summary>
		/// Returns the stored text trimmed, with null turned into ''.
		/// </summary>
		public override string DbToPhone(string dbPhone) {
			return (dbPhone ?? "").Trim();
		}

		public override string GetEdiIdsTable() {
			return "mwEDI_ID";
		}
		#endregion
	}

}
