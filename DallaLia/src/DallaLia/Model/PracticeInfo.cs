namespace DallaLia.Model
{
	/// <summary>
	/// The practice's name, address and contact details. StartTime and EndTime are the office hours
	/// as "HH:mm" text.
	/// </summary>
	public class PracticeInfo
	{
		public string Name { get; set; }
		public AddressInfo Address { get; set; }
		public string Phone { get; set; }
		public string Email { get; set; }
		public string StartTime { get; set; }
		public string EndTime { get; set; }
	}
}
