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
        public String defaultstr = "User ID=postgres;Password=<password>;Host=192.168.2.98;Port=5432;Database=tenant_db;CommandTimeout=1024;";
        public CombindedConnectionGenerator(IConfiguration configuration)
        {
            this.configuration = configuration;
        }

        public string GetConnection(TenantOption option, TenantInfo tenantInfo)
        {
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
