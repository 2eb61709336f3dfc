/*
 * Each implementation has a TenantKey and answers MatchTenantKey, and GetConnection returns the
 * connection for a tenant under the given options.
 */
namespace NORNEZA.Infrastructure.EF
{
    /// <summary>
    /// 按租户生成数据库连接
    /// </summary>
    public interface IConnectionGenerator
    {
        string TenantKey { get; }

        string GetConnection(TenantOption option, TenantInfo tenantInfo);

        bool MatchTenantKey(string tenantKey);
    }
}
