/*
 * Database kinds numbered from 1, so default(DataBaseType) matches no member.
 */
namespace NORNEZA.Infrastructure.Core
{
    public enum DataBaseType
    {
        SQL = 1,
        MySQL = 2,
        Oracle = 3,
        Postgresql = 4
    }
}
