using System;

namespace DallaLia.Model
{
	/// <summary>
	/// One insurance carrier of a patient with its insured person and policy. EffDate and EndDate
	/// are MinValue when not set.
	/// </summary>
	public class InsuranceInfo
	{
		public string InsuranceId { get; set; }
		public string Name { get; set; }
		public AddressInfo Address { get; set; }
		public string Phone { get; set; }
		public string InsuredPolicyNo { get; set; }
		public InsuredPerson Insured { get; set; }
		public string GroupNumber { get; set; }
		public string GroupName { get; set; }
		public DateTime EffDate { get; set; }
		public DateTime EndDate { get; set; }
	}
}
