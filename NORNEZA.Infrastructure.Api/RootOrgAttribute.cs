/*
 * Action filter that reads the RootOrgId request header and stores it as a Guid on the current
 * session before the action runs. A malformed value is logged, and the action still runs because
 * next is awaited in finally.
 */
using NORNEZA.Infrastructure.Core;
using Microsoft.AspNetCore.Mvc.Filters;
using System;
using System.Threading.Tasks;


namespace NORNEZA.Infrastructure.Api
{
    /// <summary>
    /// 指组织过滤器
    /// </summary>
    public class RootOrgAttribute : Attribute, IAsyncActionFilter
    {
        public async Task OnActionExecutionAsync(ActionExecutingContext context, ActionExecutionDelegate next)
        {
            try
            {
                var rootOrgId = context.HttpContext.Request.Headers["RootOrgId"].ToString();
                // An absent or empty header leaves the session value unchanged.
                if (!string.IsNullOrEmpty(rootOrgId))
                {
                    AppContext.CurrentSession.RootOrgId = new Guid(rootOrgId);
                }
            }
            catch (Exception ex)
            {
                LoggerManager.GetLogger().Error($"{LogHelper.GetCurSourceFileName()} - {LogHelper.GetLineNum()}:{ex.Message}");
            }
            finally
            {
                await next();
            }
        }
    }
}
