/*
 * Keeps one process-wide IHttpContextAccessor so code without constructor injection can reach the
 * current request. Current stays null until Register has been called.
 */
using Microsoft.AspNetCore.Http;

namespace NORNEZA.Infrastructure.Api
{
    /// <summary>
    /// 获取HttpContext
    /// </summary>
    /// <remarks>解决不能在程序集外部访问HttpContext.Current</remarks>
    public static class HttpContext
    {
        /// <summary>
        /// Shared by every caller in the process; each Register call replaces it.
        /// </summary>
        private static IHttpContextAccessor contextAccessor;

        /// <summary>
        /// 获取当前请求上下文
        /// </summary>
        public static Microsoft.AspNetCore.Http.HttpContext Current => contextAccessor?.HttpContext;

        /// <summary>
        /// HttpContext容器
        /// </summary>
        /// <param name="httpContextAccessor">HTTP请求上下文访问器接口</param>
        public static void Register(IHttpContextAccessor httpContextAccessor)
        {
            contextAccessor = httpContextAccessor;
        }
    }
}
