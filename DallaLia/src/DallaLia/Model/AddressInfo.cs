namespace DallaLia.Model
{
	/// <summary>
	/// A postal address as read from the practice database.
	/// </summary>
	public class AddressInfo
	{
		public string Street1 { get; set; }
		public string Street2 { get; set; }
		public string City { get; set; }
		public string State { get; set; }
		public string Zip { get; set; }
	}
}
