using System;

namespace ELLERA.Common.Models
{
	/// <summary>
	/// A provider, with the default appointment length and the span of the working day used for
	/// scheduling. UserId is the provider's code.
	/// </summary>
	public class ProviderInfo
	{
		public string UserId { get; set; }
		public string FirstName { get; set; }
		public string MiddleName { get; set; }
		public string LastName { get; set; }
		public string Phone { get; set; }
		public int DefaultAppointmentLengthMinutes { get; set; }
		public TimeSpan StartTime { get; set; }
		public TimeSpan EndTime { get; set; }
	}
}
