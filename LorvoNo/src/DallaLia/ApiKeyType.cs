/*
 * Lists four API key kinds, numbered 0 to 3 in declared order.
 */
using System.Data.SqlClient;

namespace DallaLia
{
    public enum ApiKeyType { Mobile, Scheduler, DralerexPlus, Dralano };
}
