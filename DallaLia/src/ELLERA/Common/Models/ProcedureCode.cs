namespace ELLERA.Common.Models
{
	/// <summary>
	/// A procedure code with its description and the default modifiers and units it is billed with.
	/// </summary>
	public class ProcedureCode
	{
		public string Code { get; set; }
		public string Description { get; set; }
		public string Modifier1 { get; set; }
		public string Modifier2 { get; set; }
		public string Modifier3 { get; set; }
		public string Modifier4 { get; set; }
		public int Units { get; set; }
	}
}
