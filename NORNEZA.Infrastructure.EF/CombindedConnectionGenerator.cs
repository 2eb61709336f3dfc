/*
 * Resolves a tenant's connection string by keeping the one its TenantInfo already holds, and
 * otherwise falling back to the "default" connection string read once in the constructor.
 */
using NORNEZA.Infrastructure.Api;
using Microsoft.Extensions.Configuration;
using System;

namespace NORNEZA.Infrastructure.EF
{
    public class CombindedConnectionGenerator : IConnectionGenerator
    {
        private static Lazy<Random> random = new Lazy<Random>();
        private readonly IConfiguration configuration;
        public string TenantKey => "";
        /// <summary>
        /// The connection of a tenant without its own: the default connection string of the
        /// configuration.
        /// </summary>
        public String defaultstr;
        public CombindedConnectionGenerator(IConfiguration configuration)
        {
            this.configuration = configuration;
            defaultstr = configuration?.GetConnectionString("default");
        }

        public string GetConnection(TenantOption option, TenantInfo tenantInfo)
        {
            // A null tenantInfo is replaced so the fallback still applies; an empty Conn on a
            // passed-in TenantInfo is overwritten in place, so the caller's object keeps the
            // default afterwards.
            if (tenantInfo == null) tenantInfo =new TenantInfo();
            if (string.IsNullOrEmpty(tenantInfo?.Conn))
                tenantInfo.Conn = defaultstr;
            return tenantInfo.Conn;
        }

        public bool MatchTenantKey(string tenantKey)
        {
            return true;
        }
    }
}
