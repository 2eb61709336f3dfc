/*
 * The ways a tenant's connection can be set apart: by database, tenant, configuration, table or
 * schema.
 */
namespace NORNEZA.Infrastructure.EF.Configuration
{
    /// <summary>
    /// 租户连接的区分方式
    /// </summary>
    public enum ConnectionResolverType
    {
        ByDatabase,
        ByTenant,
        ByConfig,
        ByTable,
        BySchema
    }
}
