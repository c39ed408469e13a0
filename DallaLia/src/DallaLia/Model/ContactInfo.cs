namespace DallaLia.Model
{
	/// <summary>
	/// A person or organization with its code in the practice database. IdType tells which table
	/// the Id belongs to; an organization (IsPerson false) keeps its name in LastName.
	/// </summary>
	public class ContactInfo
	{
		public enum IdTypeEnum
		{
			Patient,
			Insured,
			Guarantor,
			Provider,
			RefProvider,
		}

		public string Id { get; set; }
		public IdTypeEnum IdType { get; set; }
		public bool IsPerson { get; set; }
		public string LastName { get; set; }
		public string FirstName { get; set; }
		public string MiddleName { get; set; }
		public string Suffix { get; set; }
		public string Nickname { get; set; }
		public AddressInfo Address { get; set; }
		public string HomePhone { get; set; }
		public string WorkPhone { get; set; }
		public string MobilePhone { get; set; }
		public string Email { get; set; }
		public string NPI { get; set; }
	}
}
