using System;
using System.Collections.Generic;

namespace DallaLia.Model
{
	/// <summary>
	/// One charge to post to the practice database, from an HL7 DFT message or a mobile billing
	/// post. AppointmentId is -1 when the charge has no appointment; DiagnosisCodes is created
	/// with the object.
	/// </summary>
	public class ChargeInfo
	{
		/// <summary>
		/// A diagnosis in its ICD-9 and ICD-10 forms; either may be blank.
		/// </summary>
		public class Diagnosis
		{
			public string Icd9Code { get; set; }
			public string Icd9Desc { get; set; }
			public string Icd10Code { get; set; }
			public string Icd10Desc { get; set; }
		}

		public string MessageId { get; set; }
		public string ChartID { get; set; }
		public string ProviderID { get; set; }
		public string ProcedureCode { get; set; }
		public string Mod1 { get; set; }
		public string Mod2 { get; set; }
		public string Mod3 { get; set; }
		public string Mod4 { get; set; }
		public string LastName { get; set; }
		public string FirstName { get; set; }
		public string SSN { get; set; }
		public string Facility { get; set; }
		public string BillingNote { get; set; }
		public DateTime BirthDate { get; set; }
		public DateTime DateFrom { get; set; }
		public decimal Units { get; set; }
		public int AppointmentId { get; set; }
		public int CaseNumber { get; set; }
		public List<Diagnosis> DiagnosisCodes { get; set; } = new List<Diagnosis>();
	}
}
