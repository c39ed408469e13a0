/*
 * Gathers what a billing post carries: the appointment and case numbers, patient identity,
 * provider, facility, start date and an array of detail lines.
 */
using System;

namespace ELLERA.Common.Models
{
	public class BillingPost
	{
		public int AppointmentId { get; set; }
		public DateTime BirthDate { get; set; }
		public string ChartID { get; set; }
		public DateTime DateFrom { get; set; }
		public BillingPostDetail[] Details { get; set; }
		public string Facility { get; set; }
		public string PatientFirstName { get; set; }
		public string PatientLastName { get; set; }
		public string PatientSocialSecurity { get; set; }
		public string ProviderID { get; set; }
		public int CaseNumber { get; set; }
	}
}
