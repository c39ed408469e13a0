using System;

namespace ELLERA.Common.Models
{
	/// <summary>
	/// A patient as exchanged with clients. Id and ChartId both hold the chart number; Age is text
	/// and stays unset when the date of birth is unknown (MinValue).
	/// </summary>
	public class PatientInfo
	{
		public string Id { get; set; }
		public string ChartId { get; set; }
		public string FirstName { get; set; }
		public string MiddleName { get; set; }
		public string LastName { get; set; }
		public string Weight { get; set; }
		public string Age { get; set; }
		public string Gender { get; set; }
		public string SocialSecurity { get; set; }
		public DateTime DOB { get; set; }
		public AddressInfo PrimaryAddress { get; set; }
		public string PrimaryPhone { get; set; }
		public string HomePhone { get; set; }
		public string WorkPhone { get; set; }
		public string MobilePhone { get; set; }
	}
}
