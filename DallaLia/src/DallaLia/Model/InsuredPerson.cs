using System;
using System.Collections.Generic;

namespace DallaLia.Model
{
	/// <summary>
	/// An insured person or guarantor: the contact plus the demographic and employer details HL7
	/// reports for them. Codes are the practice database's own; DOB is MinValue when unknown.
	/// </summary>
	public class InsuredPerson
	{
		public ContactInfo ContactInfo { get; set; }
		public string Relationship { get; set; }
		public DateTime DOB { get; set; }
		public string Ethnicity { get; set; }
		public List<string> Races { get; set; }
		public string Language { get; set; }
		public string Sex { get; set; }
		public string SSN { get; set; }
		public string EmploymentStatus { get; set; }
		public string EmployerName { get; set; }
		public AddressInfo EmployerAddress { get; set; }
		public string EmployerPhone { get; set; }
	}
}
