/*
 * Gives API controllers wrappers that run an action, catch its exceptions and return them as a
 * failed result object instead of letting them propagate. SafeExecute and SafeExecuteAsync wrap a
 * returned value and can retry some failures; SafeJsonExecute and SafeGetPagedData let the action
 * fill a result object it is given. All four report a CodeException with its code and the message
 * built by GetErrorMsg. Any other exception is logged and reported with a location prefix from
 * LogHelper. GetExpressionFromQueryString turns query parameters into a filter predicate.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
using NORNEZA.Infrastructure.Api.Model;
using NORNEZA.Infrastructure.Core;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Primitives;
 
namespace NORNEZA.Infrastructure.Api
{
    public abstract class BaseApiController : ControllerBase
    {
        /// <summary>
        /// 抛出带消息码的自定义异常
        /// </summary>
        /// <param name="code"></param>
        /// <param name="objs"></param>
        protected void ThrowError(string code, params object[] objs)
        {
            LibMessageUtils.ThrowError(code, objs);
        }

        /// <summary>
        /// Retry happens only when the message contains one of NeedRetryExceptions' entries and
        /// retryTime is 1 to 3, so the default of 0 never retries. A caller passing 1 recurses with
        /// 2, 3 and 4, and stops at 4 because 4 &lt;= 3 fails: four attempts in all, with a
        /// 5-second pause before each retry. A CodeException is never retried.
        /// </summary>
        protected virtual JsonActionResult<TResult> SafeExecute<TResult>(Func<TResult> execAction, int retryTime = 0)
        {
            var result = new JsonActionResult<TResult>();
            try
            {
                result.Data = execAction();
            }
            catch (CodeException e)
            {
                LoggerManager.GetLogger().Error(e.ToString());
                result.IsSuccessful = false;
                result.ErrorMessage = this.GetErrorMsg(e);
                result.Code = e.Code;
            }
            catch (Exception e)
            {
                if (NeedRetryExceptions.RetryExceptions().Any(o => e.Message.Contains(o)) && retryTime <= 3 && retryTime > 0)
                {
                    retryTime = retryTime + 1;
                    // Blocks the current thread during the wait.
                    Thread.Sleep(5000);
                    return SafeExecute<TResult>(execAction, retryTime);
                }
                var errMsg = $"{LogHelper.GetCurSourceFileName()} - {LogHelper.GetLineNum().ToString()}:{e.Message}";
                LoggerManager.GetLogger().Error(errMsg);
                result.IsSuccessful = false;
                result.ErrorMessage = errMsg;
            }
            return result;
        }

        /// <summary>
        /// Uses the same retry rule and count as SafeExecute. The wait is Thread.Sleep rather than
        /// an awaited delay, so it still blocks a thread for 5 seconds on each retry.
        /// </summary>
        protected virtual async Task<JsonActionResult<TResult>> SafeExecuteAsync<TResult>(Func<Task<TResult>> execAction, int retryTime = 0)
        {
            var result = new JsonActionResult<TResult>();
            try
            {
                result.Data = await execAction();
            }
            catch (CodeException e)
            {
                LoggerManager.GetLogger().Error(e.ToString());
                result.IsSuccessful = false;
                result.ErrorMessage = this.GetErrorMsg(e);
                result.Code = e.Code;
            }
            catch (Exception e)
            {
                if (NeedRetryExceptions.RetryExceptions().Any(o => e.Message.Contains(o)) && retryTime <= 3 && retryTime > 0)
                {
                    retryTime = retryTime + 1;
                    Thread.Sleep(5000);
                    return await SafeExecuteAsync(execAction, retryTime);
                }
                var errMsg = $"{LogHelper.GetCurSourceFileName()} - {LogHelper.GetLineNum().ToString()}:{e.Message}";
                LoggerManager.GetLogger().Error(errMsg);
                result.IsSuccessful = false;
                result.ErrorMessage = errMsg;
            }
            return result;
        }

        /// <summary>
        /// Appends the innermost exception's message after a detail separator. For example, an
        /// outer "A" wrapping "B", which wraps "C", gives "A" plus the separator plus "C". With no
        /// inner exception, only the outer message is returned.
        /// </summary>
        protected string GetErrorMsg(Exception ex)
        {
            string errMsg = string.Empty;
            this.GetInnerErrorMsg(ex.InnerException, ref errMsg);
            return ex.Message + (!string.IsNullOrEmpty(errMsg) ? ",报错明细:" + errMsg : string.Empty);
        }

        /// <summary>
        /// Walks the InnerException chain recursively, overwriting error at each level, so the
        /// deepest message is the one that remains.
        /// </summary>
        private void GetInnerErrorMsg(Exception ex, ref string error)
        {
            if (ex == null)
                return;
            error = ex.Message;
            GetInnerErrorMsg(ex.InnerException, ref error);
        }

        /// <summary>
        /// The action sets Data and any other fields on the result it is handed. No retry is
        /// attempted here. A failure after the action has partly filled the result leaves those
        /// fields in place, alongside IsSuccessful set to false.
        /// </summary>
        protected JsonActionResult<TResult> SafeJsonExecute<TResult>(Action<JsonActionResult<TResult>> execAction)
        {
            var result = new JsonActionResult<TResult>();
            try
            {
                execAction(result);
            }
            catch (CodeException e)
            {
                LoggerManager.GetLogger().Error(e.ToString());
                result.IsSuccessful = false;
                result.ErrorMessage = this.GetErrorMsg(e);
                result.Code = e.Code;
            }
            catch (Exception e)
            {
                var errMsg = $"{LogHelper.GetCurSourceFileName()} - {LogHelper.GetLineNum().ToString()}:{e.Message}";
                LoggerManager.GetLogger().Error(errMsg);
                result.IsSuccessful = false;
                result.ErrorMessage = errMsg;
            }
            return result;
        }

        /// <summary>
        /// Works like SafeJsonExecute but for a paged result, which the action fills itself.
        /// </summary>
        protected PagedActionResult<TResult> SafeGetPagedData<TResult>(Action<PagedActionResult<TResult>> execAction)
        {
            var result = new PagedActionResult<TResult>();
            try
            {
                execAction(result);
            }
            catch (CodeException e)
            {
                LoggerManager.GetLogger().Error(e.ToString());
                result.IsSuccessful = false;
                result.ErrorMessage = this.GetErrorMsg(e);
                result.Code = e.Code;
            }
            catch (Exception e)
            {
                var errMsg = $"{LogHelper.GetCurSourceFileName()} - {LogHelper.GetLineNum().ToString()}:{e.Message}";
                LoggerManager.GetLogger().Error(errMsg);
                result.IsSuccessful = false;
                result.ErrorMessage = errMsg;
            }
            return result;
        }

        /// <summary>
        /// Returns null when there are no usable parameters, so callers must handle a missing
        /// predicate.
        /// </summary>
        protected Expression<Func<TEntity, bool>> GetExpressionFromQueryString<TEntity>()
        {
            Expression<Func<TEntity, bool>> predicate = null;

            // Every query key except "$format" becomes one filter rule, with the key as the field
            // and the raw value as the value. For example, ?Name=x&$format=json yields a single
            // rule for Name.
            var filters = base.Request.Query
                                      .ToDictionary(q => q.Key, q => q.Value)
                                      .Where(q=>!q.Key.Equals("$format"));

            if (filters.Count() > 0)
            {
                //赋值
                FilterGroup filter = new FilterGroup();
                foreach (var item in filters)
                {
                    filter.Rules.Add(new FilterRule(item.Key, item.Value));
                }
                predicate = filter.BuildExpression<TEntity>();
            }

            return predicate;
        }
    }
}
