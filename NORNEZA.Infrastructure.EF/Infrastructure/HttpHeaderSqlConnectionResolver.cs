/*
 * Resolves the connection string from the injected TenantInfo. It returns the tenant's Conn when
 * set and an empty string otherwise.
 */
using NORNEZA.Infrastructure.Api;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Primitives;

namespace NORNEZA.Infrastructure.EF.Infrastructure
{
    public class HttpHeaderSqlConnectionResolver : IConnectionResolver
    {
        private readonly TenantInfo tenantInfo;
        private readonly IConfiguration configuration;

        public HttpHeaderSqlConnectionResolver(TenantInfo tenantInfo, IConfiguration configuration)
        {
            this.tenantInfo = tenantInfo;
            this.configuration = configuration;
        }

        public string GetConnection()
        {
            // A null tenantInfo and a null or empty Conn both fall through to string.Empty, so the
            // result is never null.
            if (!string.IsNullOrEmpty(tenantInfo?.Conn))
                return tenantInfo?.Conn;
            
            return string.Empty;
        }
    }
}
