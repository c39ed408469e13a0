/*
 * Describes one appointment: its time span, patient, colors, status flags, copay and selected
 * case.
 */
using System;

namespace ELLERA.Common.Models
{
	public class AppointmentInfo
	{
		public int Id { get; set; }
		public DateTime StartDateTime { get; set; }
		public DateTime EndDateTime { get; set; }
		public string Reason { get; set; }
		public PatientInfo Patient { get; set; }

		public AppointmentColor AppointmentColor { get; set; }
		public AppointmentColor AppointmentTextColor { get; set; }

		public string AppointmentDescription { get; set; }
		public string AppointmentPhone { get; set; }

		public string ProviderCode { get; set; }

		public AppointmentStatusEnum AppointmentStatus { get; set; }
		/// <summary>
		/// Starts at None (-3) because the enum's default value, 0, is Inactive; without this
		/// initializer a new instance would read as Inactive.
		/// </summary>
		public EligibilityStatusEnum EligibilityStatus { get; set; } = EligibilityStatusEnum.None;
		public bool ChargesSent { get; set; }
		public bool IntakeDone { get; set; }
		public string ResourceId { get; set; }
		public bool IsRepeating { get; set; }
		/// <summary>
		/// Nullable, so an absent copay stays distinct from zero, unlike the non-nullable copay in
		/// PatientBillingInfo.
		/// </summary>
		public decimal? CopayAmount { get; set; }

		public CaseInfo SelectedCase { get; set; }
	}
}
