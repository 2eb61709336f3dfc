/*
 * Action filter that serializes the action arguments, runs the action, then reads the request URL,
 * method, result and user headers before writing an info entry. Any exception along the way is
 * logged, not rethrown.
 */
using Microsoft.AspNetCore.Mvc.Filters;
using Newtonsoft.Json;
using NORNEZA.Infrastructure.Utility;
using System;
using System.Threading.Tasks;

namespace NORNEZA.Infrastructure.Core
{
    public class LogAttribute : Attribute, IAsyncActionFilter
    {


        public async Task OnActionExecutionAsync(ActionExecutingContext context, ActionExecutionDelegate next)
        {
            var isExecuted = false;
            try
            {
                var actionArguments = context.ActionArguments.ToJson();
                // This is set before awaiting next so the finally block does not run the action a
                // second time if a later step throws. If serialization on the line above fails,
                // the finally block still runs the action.
                isExecuted = true;
                var resultContext = await next();

                var url = resultContext.HttpContext.Request.Host.ToString() + resultContext.HttpContext.Request.Path + resultContext.HttpContext.Request.QueryString.ToString();
                string method = resultContext.HttpContext.Request.Method;//请求方法
                // EmptyResult has no Value property, so it is swapped for an anonymous object that
                // has one, letting the dynamic access below resolve.
                object result = resultContext.Result.GetType().Name == "EmptyResult" ? new { Value = "EmptyResult" } : (object)resultContext.Result;
                var userHeads = resultContext.HttpContext.Request.Headers;
                var userid = string.Empty;
                var username = string.Empty;
                if (userHeads.ContainsKey("userid")) userid = userHeads["userid"].ToString();
                if (userHeads.ContainsKey("username")) username = userHeads["username"].ToString();
                string response = JsonConvert.SerializeObject(((dynamic)result).Value);
                LoggerManager.GetLogger().Info("时序数据库开始写入数据");
            }
            catch (Exception ex)
            {
                // The file and line come from this catch block's call site, not from where the
                // exception was raised.
                LoggerManager.GetLogger().Error(LogHelper.GetCurSourceFileName() + " - " + LogHelper.GetLineNum() + ":" + ex.Message);
            }
            finally
            {
                if (!isExecuted) await next();
            }
        }
    }
}
