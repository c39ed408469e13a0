/*
 * Holds a filled-in intake form as a flat record of mostly string fields: patient identity and
 * contact data, employer, guarantor, emergency contact, three insurance holders, medical history
 * answers and signature names. Each field is a plain settable property with no validation, so
 * formats such as dates, phone numbers and zip codes are whatever the sender supplied. The
 * employer, guarantor and insurance blocks repeat the same address fields under the Emp, Guar and
 * Ins1 to Ins3 prefixes.
 */
using System.Collections.Generic;

namespace ELLERA.Common.Models
{
	public class PatientIntake
	{
		public string ChartNumber { get; set; }
		public string LastName { get; set; }
		public string FirstName { get; set; }
		public string MiddleName { get; set; }
		public string Street1 { get; set; }
		public string Street2 { get; set; }
		public string City { get; set; }
		public string State { get; set; }
		public string ZipCode { get; set; }
		public string Country { get; set; }
		public string HomePhone { get; set; }
		public string CellPhone { get; set; }
		public string WorkPhone { get; set; }
		public string EMail { get; set; }
		/// <summary>
		/// Kept as a string rather than a DateTime, so no date parsing or format check happens when
		/// the object is built or deserialized.
		/// </summary>
		public string DateOfBirth { get; set; }
		public string Sex { get; set; }
		public string SocialSecurityNumber { get; set; }
		public string MaritalStatus { get; set; }
		public string Ethnicity { get; set; }
		public string Language { get; set; }
		public string Race1 { get; set; }
		public string Race2 { get; set; }
		public string AssignedProvider { get; set; }
		public string ReferringProvider { get; set; }
		public string ReferralSource { get; set; }
		public string Employer { get; set; }
		/// <summary>
		/// Employer address block; unlike the patient, guarantor and insurance blocks, it has no
		/// country field.
		/// </summary>
		public string EmpStreet1 { get; set; }
		public string EmpStreet2 { get; set; }
		public string EmpCity { get; set; }
		public string EmpState { get; set; }
		public string EmpZipCode { get; set; }
		public string EmploymentStatus { get; set; }
		public string Self { get; set; }
		/// <summary>
		/// Guarantor block, with its own name, address and three phone numbers but no email field.
		/// </summary>
		public string GuarLastName { get; set; }
		public string GuarFirstName { get; set; }
		public string GuarMiddleName { get; set; }
		public string GuarStreet1 { get; set; }
		public string GuarStreet2 { get; set; }
		public string GuarCity { get; set; }
		public string GuarState { get; set; }
		public string GuarZipCode { get; set; }
		public string GuarCountry { get; set; }
		public string GuarHomePhone { get; set; }
		public string GuarCellPhone { get; set; }
		public string GuarWorkPhone { get; set; }
		public string ContactName { get; set; }
		public string ContactPhone { get; set; }
		/// <summary>
		/// Ins1, Ins2 and Ins3 each have the same eleven fields, so a change to one block normally
		/// needs the same change in the other two.
		/// </summary>
		public string Ins1Name { get; set; }
		public string Ins1LastName { get; set; }
		public string Ins1FirstName { get; set; }
		public string Ins1MiddleName { get; set; }
		public string Ins1Street1 { get; set; }
		public string Ins1Street2 { get; set; }
		public string Ins1City { get; set; }
		public string Ins1State { get; set; }
		public string Ins1ZipCode { get; set; }
		public string Ins1Country { get; set; }
		public string Ins1Relationship { get; set; }
		public string Ins2Name { get; set; }
		public string Ins2LastName { get; set; }
		public string Ins2FirstName { get; set; }
		public string Ins2MiddleName { get; set; }
		public string Ins2Street1 { get; set; }
		public string Ins2Street2 { get; set; }
		public string Ins2City { get; set; }
		public string Ins2State { get; set; }
		public string Ins2ZipCode { get; set; }
		public string Ins2Country { get; set; }
		public string Ins2Relationship { get; set; }
		public string Ins3Name { get; set; }
		public string Ins3LastName { get; set; }
		public string Ins3FirstName { get; set; }
		public string Ins3MiddleName { get; set; }
		public string Ins3Street1 { get; set; }
		public string Ins3Street2 { get; set; }
		public string Ins3City { get; set; }
		public string Ins3State { get; set; }
		public string Ins3ZipCode { get; set; }
		public string Ins3Country { get; set; }
		public string Ins3Relationship { get; set; }
		public string UserCode { get; set; }
		public int Flag { get; set; }
		/// <summary>
		/// A list of pairs rather than a dictionary, so it keeps insertion order and allows the
		/// same key more than once.
		/// </summary>
		public List<KeyValuePair<string, string>> MedicalHistory { get; set; }
		public string[] SignedFormNames { get; set; }
		public string PatientSignatureFirstName { get; set; }
		public string PatientSignatureLastName { get; set; }
		public int AppointmentID { get; set; }
	}
}
