/*
 * Produces the TenantInfo for a request from its HttpContext; sender is supplied by the caller.
 */
namespace NORNEZA.Infrastructure.EF
{
    /// <summary>
    /// 从请求中识别租户
    /// </summary>
    public interface ITenantInfoGenerator
    {
        TenantInfo GenerateTenant(object sender, Microsoft.AspNetCore.Http.HttpContext httpContext);
    }
}
