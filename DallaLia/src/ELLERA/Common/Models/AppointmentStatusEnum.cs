/*
 * Lists appointment states with explicit numbers, so reordering the members leaves each value
 * unchanged.
 */
namespace ELLERA.Common.Models
{
	public enum AppointmentStatusEnum
	{
		Unconfirmed_Pending		= 0,
		Confirmed				= 1,
		CheckedIn_Waiting		= 2,
		Missed					= 3,
		Cancelled				= 4,
		BeingSeen				= 5,
		CheckedOut_Completed	= 6,
		Rescheduled				= 7,
		Late					= 8,
	}
}
