/*
 * Describes an appointment reason by code, with display colors and a default length in minutes.
 */
namespace ELLERA.Common.Models
{
	public class AppointmentReason
	{
		public string Code { get; set; }
		public string Description { get; set; }

		public AppointmentColor AppointmentColor { get; set; }
		public AppointmentColor AppointmentTextColor { get; set; }

		public int DefaultAppointmentLengthMinutes { get; set; }
	}
}
