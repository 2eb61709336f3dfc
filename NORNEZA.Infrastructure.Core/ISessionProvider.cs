/*
 * Single-method contract that hands out an ISession through GetSession.
 */
namespace NORNEZA.Infrastructure.Core
{
    public interface ISessionProvider
    {
        ISession GetSession();
    }
}
