/*
 * Joins a patient's demographic info with their billing info.
 */
namespace ELLERA.Common.Models
{
	public class PatientDetail
	{
		public PatientInfo Patient { get; set; }
		public PatientBillingInfo PatientBilling { get; set; }
	}
}
