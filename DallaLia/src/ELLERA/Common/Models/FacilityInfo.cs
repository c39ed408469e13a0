/*
 * Pairs a facility code with its display name.
 */
namespace ELLERA.Common.Models
{
	public class FacilityInfo
	{
		public string Code { get; set; }
		public string Name { get; set; }
	}
}
