/*
 * Bundles an appointment's note, patient detail and appointment info into one object.
 */
namespace ELLERA.Common.Models
{
	public class AppointmentDetail
	{
		public string					ApptNote { get; set; }
		public PatientDetail			PatientDetail { get; set; }
		public AppointmentInfo			AppointmentInfo { get; set; }
	}
}
