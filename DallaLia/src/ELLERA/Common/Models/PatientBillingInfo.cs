/*
 * Carries a patient's billing view: three insurance carriers with policy numbers, the referring
 * provider, copay, balance, a default case and per-account balance lines.
 */
namespace ELLERA.Common.Models
{
	public class PatientBillingInfo
	{
		public string PrimaryInsCarrier { get; set; }
		public string PrimaryPolicyNo { get; set; }
		public string SecondaryInsCarrier { get; set; }
		public string SecondaryPolicyNo { get; set; }
		public string TertiaryInsCarrier { get; set; }
		public string TertiaryPolicyNo { get; set; }
		public string RefProvider { get; set; }
		public string RefProviderPhone { get; set; }
		public decimal CopayAmount { get; set; }
		public decimal AccountBalance { get; set; }

		public CaseInfo		DefaultCase { get; set; }
		/// <summary>
		/// Breaks a balance down by chart number and name; this class does not compute
		/// AccountBalance from these rows.
		/// </summary>
		public AccountBalanceDetail[] AccountBalanceDetails { get; set; }
	}

	public class AccountBalanceDetail
	{
		public string ChartNumber { get; set; }
		public string Name { get; set; }
		public decimal Amount { get; set; }
	}
}
