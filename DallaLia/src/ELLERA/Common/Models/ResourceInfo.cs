/*
 * Describes a resource by id and name, with a default appointment length and start and end times
 * held as TimeSpan values.
 */
using System;

namespace ELLERA.Common.Models
{
	public class ResourceInfo
	{
		public string Id { get; set; }
		public string Name { get; set; }
		public int DefaultAppointmentLengthMinutes { get; set; }
		public TimeSpan StartTime { get; set; }
		public TimeSpan EndTime { get; set; }
	}
}
