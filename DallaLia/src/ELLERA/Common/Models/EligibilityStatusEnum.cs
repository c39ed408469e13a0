/*
 * Negative values mark states with no verification result, while 0 and 1 mark inactive and active.
 */
namespace ELLERA.Common.Models
{
    public enum EligibilityStatusEnum
	{
		None = -3,
		VerificationNotAttempted = -2,
		Unknown = -1,
		Inactive = 0,
        Active = 1,
	}
}
