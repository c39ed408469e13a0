/*
 * Pairs a diagnosis code with its description.
 */
namespace ELLERA.Common.Models
{
	public class DiagnosisCode
	{
		public string Code { get; set; }
		public string Description { get; set; }
	}
}
