/*
 * Adds TenantInfoMiddleware to the pipeline, so components added after UseTenantDb see the
 * request's tenant name and connection.
 */
using NORNEZA.Infrastructure.Api;
using Microsoft.AspNetCore.Builder;

namespace NORNEZA.Infrastructure.EF
{
    public static  class TenantApplicationBuilderExtension
    {
        public static IApplicationBuilder UseTenantDb(this IApplicationBuilder app)
        {
            return app.UseMiddleware<TenantInfoMiddleware>();
        }
    }
}
