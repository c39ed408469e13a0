namespace ELLERA.Common.Models
{
	/// <summary>
	/// One line of a billing post: a procedure with its modifiers, units and diagnosis codes, or a
	/// line that carries only a BillingNote.
	/// </summary>
	public class BillingPostDetail
	{
		public string BillingNote { get; set; }
		public string ProcedureCode { get; set; }
		public string ProcedureModifier1 { get; set; }
		public string ProcedureModifier2 { get; set; }
		public string ProcedureModifier3 { get; set; }
		public string ProcedureModifier4 { get; set; }
		public decimal Units { get; set; }
		public string[] DiagnosisCodes { get; set; }
	}
}
