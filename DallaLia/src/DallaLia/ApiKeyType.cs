/*
 * Enumerates four kinds of API key, each pinned to an explicit number.
 */
namespace DallaLia
{
	public enum ApiKeyType
	{
		Mobile		= 0,
		Scheduler	= 1,
		DralerexPlus	= 2,
		Dralano		= 3,
	}
}
