/*
 * Names three systems with explicit numbers starting at 1, so 0 matches no member.
 */
namespace ELLERA.Common.Models
{
	public enum SystemEnum { Medisoft = 1, Lytec = 2, Choice = 3 }
}
