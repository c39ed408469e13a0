using System;
using System.Collections.Generic;

namespace DallaLia.Model
{
	/// <summary>
	/// A patient as the HL7 messages report it. Guarantor and Insurances are filled only when
	/// insurance was asked for. DOB and DeathDate are MinValue when unknown.
	/// </summary>
	public class PatientInfo
	{
		public ContactInfo ContactInfo { get; set; }
		public DateTime DOB { get; set; }
		public DateTime DeathDate { get; set; }
		public string Sex { get; set; }
		public string SSN { get; set; }
		public string MaritalStatus { get; set; }
		public string Ethnicity { get; set; }
		public string Language { get; set; }
		public List<string> Races { get; set; }
		public ContactInfo Provider { get; set; }
		public ContactInfo RefProvider { get; set; }
		public bool IsDead { get; set; }
		public bool IsActive { get; set; }
		public string EmployerName { get; set; }
		public AddressInfo EmployerAddress { get; set; }
		public string EmployerPhone { get; set; }
		public InsuredPerson Guarantor { get; set; }
		public List<InsuranceInfo> Insurances { get; set; }
	}
}
