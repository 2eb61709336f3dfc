/*
 * Fills the injected TenantInfo from the request's TenantName header the first time a non-empty
 * value arrives, and returns that same instance on every call.
 */
using NORNEZA.Infrastructure.Api;
using Microsoft.AspNetCore.Http;

namespace NORNEZA.Infrastructure.EF
{
    public class SimpleHeaderTenantInfoGenerator : ITenantInfoGenerator
    {
        private readonly TenantInfo tenantInfo;

        public SimpleHeaderTenantInfoGenerator(TenantInfo tenantInfo)
        {
            this.tenantInfo = tenantInfo;
        }

        public TenantInfo GenerateTenant(object sender, HttpContext httpContext)
        {
            // Once IsPresent is set, later calls return the instance unchanged even if the header
            // differs. A missing or empty header, or no HttpContext, leaves it absent.
            if (!tenantInfo.IsPresent)
            {
                string tenantName = httpContext?.Request?.Headers["TenantName"].ToString();
                if (!string.IsNullOrEmpty(tenantName))
                {
                    tenantInfo.IsPresent = true;
                    tenantInfo.Name = tenantName;
                    tenantInfo.Generator = this;
                }
            }
            return tenantInfo;
        }
    }
}
