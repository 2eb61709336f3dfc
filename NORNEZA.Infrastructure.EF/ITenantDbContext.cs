/*
 * Exposes the tenant a data context was created for; TenantBaseDbContext implements it.
 */
namespace NORNEZA.Infrastructure.EF
{
    /// <summary>
    /// 带租户的数据上下文
    /// </summary>
    public interface ITenantDbContext
    {
        TenantInfo Tenant { get; }
    }
}
