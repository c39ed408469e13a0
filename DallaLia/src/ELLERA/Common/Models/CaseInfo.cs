/*
 * Describes a case for a chart: its number, description, closed flag, guarantor and three
 * insurance slots.
 */
namespace ELLERA.Common.Models
{
	public class CaseInfo
	{
		public int CaseNumber { get; set; }
		public string Description { get; set; }
		public string ChartId { get; set; }
		public bool CaseClosed { get; set; }
		public string Guarantor { get; set; }
		public string GuarantorName { get; set; }
		/// <summary>
		/// Slots 1 to 3 repeat the same code, name and policy-number triple; a slot the caller
		/// never sets stays null.
		/// </summary>
		public string Insurance1Code { get; set; }
		public string Insurance1Name { get; set; }
		public string Insurance1PolicyNumber { get; set; }
		public string Insurance2Code { get; set; }
		public string Insurance2Name { get; set; }
		public string Insurance2PolicyNumber { get; set; }
		public string Insurance3Code { get; set; }
		public string Insurance3Name { get; set; }
		public string Insurance3PolicyNumber { get; set; }
	}
}
