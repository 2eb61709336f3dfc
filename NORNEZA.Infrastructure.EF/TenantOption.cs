/*
 * Options for building a tenant connection. ConnectionType picks one of the ConnectionResolverType
 * schemes, and ConnectionPrefix and ConnectionName give the names those schemes use.
 */
using NORNEZA.Infrastructure.EF.Configuration;

namespace NORNEZA.Infrastructure.EF
{
    /// <summary>
    /// 租户连接选项
    /// </summary>
    public class TenantOption
    {
        public ConnectionResolverType ConnectionType { get; set; }

        /// <summary>
        /// 按数据库区分租户时，连接名为前缀加租户名
        /// </summary>
        public string ConnectionPrefix { get; set; }

        public string ConnectionName { get; set; }
    }
}
