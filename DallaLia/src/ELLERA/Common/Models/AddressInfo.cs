namespace ELLERA.Common.Models
{
	/// <summary>
	/// A postal address as exchanged with clients.
	/// </summary>
	public class AddressInfo
	{
		public string Address1 { get; set; }
		public string Address2 { get; set; }
		public string City { get; set; }
		public string State { get; set; }
		public string Zip { get; set; }
	}
}
