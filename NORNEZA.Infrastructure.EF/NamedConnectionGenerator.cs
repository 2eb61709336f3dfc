/*
 * Looks up a tenant's connection string by name in the configuration's ConnectionStrings section,
 * with the name chosen by the option's ConnectionType.
 */
using NORNEZA.Infrastructure.Api;
using Microsoft.Extensions.Configuration;
using NORNEZA.Infrastructure.EF.Configuration;

namespace NORNEZA.Infrastructure.EF
{
    public class NamedConnectionGenerator : IConnectionGenerator
    {
        private readonly IConfiguration configuration;
        public string TenantKey => "unknow";

        public NamedConnectionGenerator(IConfiguration configuration)
        {
            this.configuration = configuration;
        }

        public string GetConnection(TenantOption option, TenantInfo tenantInfo)
        {
            string connectionString = null;
            switch (option.ConnectionType)
            {
                case ConnectionResolverType.ByDatabase:
                    // One connection per tenant: prefix "Conn_" and tenant "a" look up "Conn_a". A
                    // missing entry gives null, and a null tenantInfo throws here.
                    connectionString = configuration.GetConnectionString(option.ConnectionPrefix + tenantInfo.Name);
                    break;
                case ConnectionResolverType.ByTenant:
                // Both types share one named connection for all tenants; any other ConnectionType
                // returns null.
                case ConnectionResolverType.ByConfig:
                    connectionString = configuration.GetConnectionString(option.ConnectionName);
                    break;
            }
            return connectionString;
        }

        public bool MatchTenantKey(string tenantKey)
        {
            // Never claims a tenant key, unlike CombindedConnectionGenerator, which accepts every
            // key.
            return false;
        }
    }
}
