using System;

namespace DallaLia.Model
{
	/// <summary>
	/// An appointment as the HL7 messages and the scheduler report it. StatusCode is the practice
	/// database's status code as text. A new appointment has Id -1 (CreateAppointmentSched requires it).
	/// </summary>
	public class AppointmentInfo
	{
		public int Id { get; set; } = -1;
		public ContactInfo Provider { get; set; }
		public DateTime StartDateTime { get; set; }
		public int LengthMinutes { get; set; }
		public string ChartNo { get; set; }
		public string PatientName { get; set; }
		public string ReasonCode { get; set; }
		public string ReasonDescription { get; set; }
		public string Note { get; set; }
		public string Phone { get; set; }
		public string UserId { get; set; }
		public string StatusCode { get; set; }
		public string ResourceCode { get; set; }
		public string ResourceDescription { get; set; }
	}
}
