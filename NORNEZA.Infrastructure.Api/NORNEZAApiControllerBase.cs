/*
 * Holds the plumbing shared by the entity and tree controllers. The first part is a unit of work
 * that is created on first use and then kept. The second part is a set of Wit* read actions that
 * wrap query helpers in SafeExecute for single entities, lists and sorted lists, or in
 * SafeGetPagedData for pages. Paged actions fill Data and TotalCount of the PagedActionResult
 * inside a callback. The remaining methods run caller actions around the unit of work: the
 * obsolete WitCommitTransaction overloads begin, commit and roll back a transaction;
 * WitSafeExecute turns exceptions into a failed result; and UnifiedCommit calls SaveChanges. A
 * CodeException supplies a Code and a GetErrorMsg message, while other exceptions supply their
 * Message.
 */
using NORNEZA.Infrastructure.Api;
using NORNEZA.Infrastructure.Core;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Primitives;
using System;
using System.Collections.Generic;

namespace NORNEZA.Infrastructure.Api
{
    /// <summary>
    /// 唯一可写只能单实例模式
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public abstract class NORNEZAApiControllerBase<T> : CommonApiController where T : MesEntityBase, new()
    {
        /// <summary>
        /// 工作单元实体变量
        /// </summary>
        IUnitOfWork _UnitOfWork;

        /// <summary>
        /// 工作单元可访问属性
        /// </summary>
        protected IUnitOfWork UnitOfWork
        {
            get
            {
                // On first read, GetUnitOfWork<T> is called and its result is stored; later reads
                // return the stored instance. This means BeginTransaction, CommitTransaction,
                // RollbackTransaction and SaveChanges within one controller instance all reach the
                // same object. If GetUnitOfWork returns null, the next read simply calls it again.
                if (this._UnitOfWork == null)
                {
                    this._UnitOfWork = this.GetUnitOfWork<T>();
                }
                return this._UnitOfWork;
            }
        }

        #region 唯一可写3个方法

        /// <summary>
        /// 获取一个实体
        /// </summary>
        /// <param name="id"></param>
        /// <param name="param"></param>
        /// <returns></returns>
        protected JsonActionResult<T> WitEntity(string id, params string[] param)
        {
            // The three WitEntity overloads look up one T by id string, by expression, or by
            // expression plus filter. The param names are passed through unchanged to the matching
            // GetEntity overload.
            return this.SafeExecute<T>(() =>
            {
                return this.GetEntity<T>(id, param);
            });
        }

        /// <summary>
        /// 获取一个实体
        /// </summary>
        /// <param name="expression"></param>
        /// <param name="param"></param>
        /// <returns></returns>
        protected JsonActionResult<T> WitEntity(System.Linq.Expressions.Expression<Func<T, bool>> expression, params string[] param)
        {
            // When the second argument is a BaseFilter, the overload below is chosen; otherwise
            // any string arguments bind to param here.
            return this.SafeExecute<T>(() =>
            {
                return this.GetEntity<T>(expression, param);
            });
        }



        /// <summary>
        /// 获取一个实体
        /// </summary>
        /// <param name="expression"></param>
        /// <param name="filter"></param>
        /// <param name="param"></param>
        /// <returns></returns>
        protected JsonActionResult<T> WitEntity(System.Linq.Expressions.Expression<Func<T, bool>> expression, BaseFilter filter, params string[] param)
        {
            return this.SafeExecute<T>(() =>
            {
                return this.GetEntity<T>(expression, filter, param);
            });
        }
        /// <summary>
        /// 实体列表排序
        /// </summary>
        /// <param name="expression"></param>
        /// <param name="fiter"></param>
        /// <param name="param"></param>
        /// <returns></returns>

        [Obsolete("唯一方法已经弃用，改用GetOrderEntities代替；本方法注意和8月份前的改动，请使用排序方法", false)]
        protected JsonActionResult<IEnumerable<T>> WitActionOrderEntities(Action<IOrderable<T>> orderBy, System.Linq.Expressions.Expression<Func<T, bool>> expression, BaseFilter fiter, params string[] param)
        {
            // The false flag in Obsolete makes calls a compiler warning rather than an error, so
            // existing callers still build. orderBy is an Action applied to an IOrderable<T> and
            // is passed on together with the expression and the filter.
            return this.SafeExecute<IEnumerable<T>>(() =>
            {
                return this.ActionOrderEntities<T>(orderBy, expression, fiter, param);
            });
        }

        /// <summary>
        /// 获取实体列表
        /// </summary>
        /// <param name="expression"></param>
        /// <param name="fiter"></param>
        /// <param name="param"></param>
        /// <returns></returns>
        protected JsonActionResult<IEnumerable<T>> WitEntities(System.Linq.Expressions.Expression<Func<T, bool>> expression, BaseFilter fiter, params string[] param)
        {
            // Unlike WitOrderEntities, this goes to GetEntities, which takes no sort arguments.
            return this.SafeExecute<IEnumerable<T>>(() =>
            {
                return this.GetEntities<T>(expression, fiter, param);
            });
        }

        /// <summary>
        /// 获取实体分页列表
        /// </summary>
        /// <param name="expression"></param>
        /// <param name="fiter"></param>
        /// <param name="param"></param>
        /// <returns></returns>
        protected PagedActionResult<T> WitPaged(System.Linq.Expressions.Expression<Func<T, bool>> expression, BasePageFilter fiter, params string[] param)
        {
            // The callback receives the result object and copies both fields from the page that
            // GetPageEntities returns. TotalCount therefore comes from the helper rather than from
            // counting the items in Data.
            return this.SafeGetPagedData<T>((result) =>
            {
                var page = this.GetPageEntities<T>(expression, fiter, param);
                result.Data = page.Data;
                result.TotalCount = page.TotalCount;
            });
        }

        /// <summary>
        /// 通过action获取排序分页
        /// </summary>
        /// <param name="actionexpression"></param>
        /// <param name="expression"></param>
        /// <param name="fiter"></param>
        /// <param name="param"></param>
        /// <returns></returns>
        [Obsolete("唯一方法已经弃用，改用WitOrderPagedSync代替；本方法注意和8月份前的改动，请使用排序方法", false)]
        protected async System.Threading.Tasks.Task<PagedActionResult<T>> WitActionOrderPagedSync(Action<IOrderable<T>> orderBy, System.Linq.Expressions.Expression<Func<T, bool>> expression, BasePageFilter fiter, params string[] param)
        {
            // Nothing in the body is awaited, so the whole page is fetched on the calling thread
            // before the returned Task completes.
            return this.SafeGetPagedData<T>((result) =>
            {
                // SafeGetPagedData takes a plain callback, so the page is waited for inside it;
                // Data and TotalCount are filled, and errors caught, before the result returns.
                var page = this.ActionOrderPageEntitiesSync<T>(orderBy, expression, fiter, param).GetAwaiter().GetResult();
                result.Data = page.Data;
                result.TotalCount = page.TotalCount;
            });
        }

        /// <summary>
        /// 获取排序分页
        /// </summary>
        /// <param name="expression"></param>
        /// <param name="fiter"></param>
        /// <param name="param"></param>
        /// <returns></returns>
        protected async System.Threading.Tasks.Task<PagedActionResult<T>> WitOrderPagedSync(System.Linq.Expressions.Expression<Func<T, bool>> expression, BasePageFilter fiter, params string[] param)
        {
            // Same blocking pattern as WitActionOrderPagedSync, but ordering is left to
            // GetOrderPageEntitiesSync instead of an orderBy action.
            return this.SafeGetPagedData<T>((result) =>
            {
                var page = this.GetOrderPageEntitiesSync<T>(expression, fiter, param).GetAwaiter().GetResult();
                result.Data = page.Data;
                result.TotalCount = page.TotalCount;
            });
        }

        #endregion
        /// <summary>
        /// 通过action获取排序分页
        /// </summary>
        /// <param name="actionexpression"></param>
        /// <param name="expression"></param>
        /// <param name="fiter"></param>
        /// <param name="param"></param>
        /// <returns></returns>
        [Obsolete("建议使用WitOrderPaged()进行排序，比较方便", false)]
        protected PagedActionResult<T> WitActionOrderPaged(Action<IOrderable<T>> orderBy, System.Linq.Expressions.Expression<Func<T, bool>> expression, BasePageFilter fiter, params string[] param)
        {
            return this.SafeGetPagedData<T>((result) =>
            {
                // Same copy step as WitPaged; ordering comes from orderBy, which is applied by
                // ActionOrderPageEntities.
                var page = this.ActionOrderPageEntities<T>(orderBy, expression, fiter, param);
                result.Data = page.Data;
                result.TotalCount = page.TotalCount;
            });
        }

        /// <summary>
        /// 通过action获取排序分页
        /// </summary>
        /// <param name="actionexpression"></param>
        /// <param name="expression"></param>
        /// <param name="fiter"></param>
        /// <param name="param"></param>
        /// <returns></returns>
        protected PagedActionResult<T0> WitActionOrderPaged<T0>(System.Linq.Expressions.Expression<Func<T0, bool>> expression, BasePageFilter pageFilter, string[] selectField, params string[] paths) where T0 : MesEntityBase, new()
        {
            // This method is generic over its own T0, so a controller for T can page a different
            // entity type. Only paths is params, so selectField must always be passed explicitly,
            // either as null or as an array, before any path names.
            return this.SafeGetPagedData<T0>((result) =>
            {
                var page = this.GetOrderPageEntities<T0>(expression, pageFilter, selectField, paths);
                result.Data = page.Data;
                result.TotalCount = page.TotalCount;
            });
        }

        /// <summary>
        /// 获取排序分页
        /// </summary>
        /// <param name="expression"></param>
        /// <param name="fiter"></param>
        /// <param name="param"></param>
        /// <returns></returns>
        protected PagedActionResult<T> WitOrderPaged(System.Linq.Expressions.Expression<Func<T, bool>> expression, BasePageFilter fiter, params string[] param)
        {
            return this.SafeGetPagedData<T>((result) =>
            {
                // No separate sort arguments are passed here; GetOrderPageEntities receives only
                // the expression, fiter and param.
                var page = this.GetOrderPageEntities<T>(expression, fiter, param);
                result.Data = page.Data;
                result.TotalCount = page.TotalCount;
            });
        }

        #region 排序实体列表
        /// <summary>
        /// 排序实体列表
        /// </summary>
        /// <param name="expression"></param>
        /// <param name="fiter"></param>
        /// <param name="param"></param>
        /// <returns></returns>
        protected JsonActionResult<IEnumerable<T>> WitOrderEntities(System.Linq.Expressions.Expression<Func<T, bool>> expression, string sort, string order, BaseFilter fiter, params string[] param)
        {
            return this.SafeExecute<IEnumerable<T>>(() =>
            {
                // In this signature sort and order come before fiter, but in the GetOrderEntities
                // call they come after it. Keep the two argument orders apart when editing either
                // method.
                return this.GetOrderEntities<T>(expression, fiter, sort, order, param);
            });
        }


        /// <summary>
        /// 排序实体列表
        /// </summary>
        /// <param name="expression"></param>
        /// <param name="fiter"></param>
        /// <param name="param"></param>
        /// <returns></returns>
        protected JsonActionResult<IEnumerable<T>> WitOrderEntities(System.Linq.Expressions.Expression<Func<T, bool>> expression, BaseFilter fiter, params string[] param)
        {
            return this.SafeExecute<IEnumerable<T>>(() =>
            {
                // This overload has no sort or order arguments. Overload resolution picks it when
                // the second argument is a BaseFilter.
                return this.GetOrderEntities<T>(expression, fiter, param);
            });
        }
        #endregion
        /// <summary>
        /// 本方法已经废弃，请使用SafeExecute开启事务,GetEntity和save方法，直接使用GetEntity不好用，状态无法更改，save方法，直接使用SaveChanges没有事务，不保存
        ///
        /// 包括保存事务（该事务作用于当前dbcontext对象）
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="execAction"></param>
        /// <param name="comitAction"></param>
        /// <returns></returns>
        [Obsolete("已废弃", false)]
        protected JsonActionResult<TResult> WitCommitTransaction<TResult>(Action execAction, Func<TResult> comitAction)
        {
            // The result starts out fresh. On success only Data is set, so IsSuccessful,
            // ErrorMessage and Code keep whatever values the constructor gave them.
            JsonActionResult<TResult> result = new JsonActionResult<TResult>();
            try
            {
                // execAction runs before BeginTransaction, so anything it writes to the database
                // happens outside the transaction that the catch blocks roll back.
                if (execAction != null)
                {
                    execAction();

                }

                // The steps run in order: begin, then comitAction, then commit. If comitAction or
                // the commit throws, control passes to a catch that calls RollbackTransaction.
                UnitOfWork.BeginTransaction();
                result.Data = comitAction();
                UnitOfWork.CommitTransaction();
            }
            catch (CodeException ex)
            {
                //如果工作单元中的DbContext为null，rollback肯定报异常,什么情况下，Dbcontext为null，
                //1、第一种DbSet操作之前没有触发过一次。。。 DbSet用repository接口代替，CURD
                //2、第二种，还有一个原因，在controller外定义了requireitory对象（实例化uoW.uoWFactor(ioc对象),每次new uow对象，ioc每次都是新的创建对象
                //WebApi(单例)外面定义的requireitory对象（实例化uoW.uoWFactor(ioc对象),在请求方法之前就定义好了，所以导致ioc是同一个IOC，导致uow.Dbcontext和它的invoker.ObjectContext为Null
                try
                {
                    // The rollback has its own try, so a failing rollback is only logged at Info
                    // level and the original exception still fills the result.
                    UnitOfWork.RollbackTransaction();
                }
                catch (Exception rollbackException)
                {
                    LoggerManager.GetLogger().Info("rollback Error" + rollbackException.ToString());
                }
                result.IsSuccessful = false;
                result.ErrorMessage = GetErrorMsg(ex);

                // Only this branch copies a Code into the result; the general branch below leaves
                // Code as it was initialised.
                result.Code = ex.Code;
                LoggerManager.GetLogger().Error(result.ErrorMessage);
            }
            catch (Exception ex)
            {
                //如果工作单元中的DbContext为null，rollback肯定报异常,什么情况下，Dbcontext为null，
                //1、第一种DbSet操作之前没有触发过一次。。。 DbSet用repository接口代替，CURD

                try
                {
                    UnitOfWork.RollbackTransaction();
                }
                catch (Exception rollbackException)
                {
                    LoggerManager.GetLogger().Info("rollback Error" + rollbackException.ToString());
                }
                // The log receives ex.ToString(), which includes the stack trace, while the caller
                // gets only ex.Message.
                LoggerManager.GetLogger().Error(ex.ToString());
                result.IsSuccessful = false;
                result.ErrorMessage = ex.Message;
            }


            return result;
        }

        /// <summary>
        /// 本方法已经废弃，请使用SafeExecute开启事务，GetEntity和save方法，直接使用GetEntity不好用，状态无法更改，save方法，直接使用SaveChanges没有事务，不保存
        /// </summary>
        /// <param name="execAction"></param>
        /// <param name="comitAction"></param>
        [Obsolete("已废弃", false)]
        protected void WitCommitTransaction(Action execAction, Action comitAction)
        {
            try
            {
                // A null execAction is allowed and is skipped; the transaction then covers only
                // comitAction.
                if (execAction != null)
                {
                    execAction();

                }

                // Any exception, a CodeException included, is rolled back and then rethrown.
                UnitOfWork.BeginTransaction();
                comitAction();
                UnitOfWork.CommitTransaction();
            }
            catch (CodeException ex)
            {
                //如果工作单元中的DbContext为null，rollback肯定报异常,什么情况下，Dbcontext为null，
                //1、第一种DbSet操作之前没有触发过一次。。。 DbSet用repository接口代替，CURD
                //2、第二种，还有一个原因，在controller外定义了requireitory对象（实例化uoW.uoWFactor(ioc对象),每次new uow对象，ioc每次都是新的创建对象
                //WebApi(单例)外面定义的requireitory对象（实例化uoW.uoWFactor(ioc对象),在请求方法之前就定义好了，所以导致ioc是同一个IOC，导致uow.Dbcontext和它的invoker.ObjectContext为Null
                try
                {
                    // As above, a failing rollback is logged and does not replace the exception
                    // being handled.
                    UnitOfWork.RollbackTransaction();
                }
                catch (Exception rollbackException)
                {
                    LoggerManager.GetLogger().Info("rollback Error" + rollbackException.ToString());
                }

                // The CodeException is logged and passed on, so the caller sees the failure.
                string msg = this.GetErrorMsg(ex);
                LoggerManager.GetLogger().Info("rollback Error" + msg.ToString());
                // A bare throw rethrows the caught exception with its original stack trace.
                throw;
            }
            catch (Exception)
            {
                //如果工作单元中的DbContext为null，rollback肯定报异常,什么情况下，Dbcontext为null，
                //1、第一种DbSet操作之前没有触发过一次。。。 DbSet用repository接口代替，CURD

                try
                {
                    // Exceptions other than CodeException are rolled back the same way and
                    // rethrown without extra logging.
                    UnitOfWork.RollbackTransaction();
                }
                catch (Exception rollbackException)
                {
                    LoggerManager.GetLogger().Info("rollback Error" + rollbackException.ToString());
                }
                throw;
            }
        }

        /// <summary>
        /// 本方法已经废弃，请使用SafeExecute开启事务，GetEntity和save方法，直接使用GetEntity不好用，状态无法更改，save方法，直接使用SaveChanges没有事务，不保存
        /// </summary>
        /// <param name="execAction"></param>
        /// <param name="comitAction"></param>
        [Obsolete("已废弃", false)]
        protected void WitCommitTransaction(Action comitAction)
        {
            try
            {


                // This overload has no execAction, so all the work in comitAction runs inside the
                // transaction.
                UnitOfWork.BeginTransaction();
                comitAction();
                UnitOfWork.CommitTransaction();
            }
            catch (CodeException ex)
            {
                //如果工作单元中的DbContext为null，rollback肯定报异常,什么情况下，Dbcontext为null，
                //1、第一种DbSet操作之前没有触发过一次。。。 DbSet用repository接口代替，CURD
                //2、第二种，还有一个原因，在controller外定义了requireitory对象（实例化uoW.uoWFactor(ioc对象),每次new uow对象，ioc每次都是新的创建对象
                //WebApi(单例)外面定义的requireitory对象（实例化uoW.uoWFactor(ioc对象),在请求方法之前就定义好了，所以导致ioc是同一个IOC，导致uow.Dbcontext和它的invoker.ObjectContext为Null
                try
                {
                    UnitOfWork.RollbackTransaction();
                }
                catch (Exception rollbackException)
                {
                    LoggerManager.GetLogger().Info("rollback Error" + rollbackException.ToString());
                }

                // As above, a CodeException is logged and passed on to the caller.
                string msg = this.GetErrorMsg(ex);
                LoggerManager.GetLogger().Info("rollback Error" + msg.ToString());
                throw;
            }
            catch
            {
                // Every exception that is not a CodeException is rolled back and then rethrown
                // unchanged.
                try
                {
                    UnitOfWork.RollbackTransaction();
                }
                catch (Exception rollbackException)
                {
                    LoggerManager.GetLogger().Info("rollback Error" + rollbackException.ToString());
                }
                throw;
            }
        }

        /// <summary>
        /// 执行安全事务
        /// </summary>
        /// <param name="execAction"></param>
        /// <param name="comitAction"></param>
        /// <returns></returns>
        protected JsonActionResult<TResult> WitSafeExecute<TResult>(Action execAction, Func<JsonActionResult<TResult>> comitAction)
        {
            // No transaction is begun here: both actions run directly, and any exception from
            // either becomes a failed result instead of propagating.
            JsonActionResult<TResult> result = new JsonActionResult<TResult>();
            try
            {
                if (execAction != null)
                {
                    execAction();

                }
                // The assignment replaces the pre-built result with the one comitAction returns,
                // so its fields come back as they are. The pre-built result is returned only when
                // an exception is caught. If comitAction returns null without throwing, null is
                // returned.
                result = comitAction();


            }
            catch (CodeException ex)
            {
                result.IsSuccessful = false;
                result.ErrorMessage = GetErrorMsg(ex);

                result.Code = ex.Code;
                LoggerManager.GetLogger().Error(result.ErrorMessage);
            }
            catch (Exception ex)
            {
                // Only the general branch logs the full exception text; the CodeException branch
                // logs just the message built by GetErrorMsg.
                LoggerManager.GetLogger().Error(ex.ToString());
                result.IsSuccessful = false;
                result.ErrorMessage = ex.Message;
            }


            return result;
        }

        /// <summary>
        /// 执行安全事务
        /// </summary>
        /// <param name="execAction"></param>
        /// <param name="comitAction"></param>
        /// <returns></returns>
        protected JsonActionResult<TResult> WitSafeExecute<TResult>(Action execAction, Func<TResult> comitAction)
        {
            JsonActionResult<TResult> result = new JsonActionResult<TResult>();
            try
            {
                if (execAction != null)
                {
                    execAction();

                }
                // This overload places a plain TResult into Data of the pre-built result, instead
                // of taking a whole JsonActionResult from comitAction.
                result.Data = comitAction();


            }
            catch (CodeException ex)
            {
                result.IsSuccessful = false;
                result.ErrorMessage = GetErrorMsg(ex);

                result.Code = ex.Code;
                LoggerManager.GetLogger().Error(result.ErrorMessage);
            }
            catch (Exception ex)
            {
                LoggerManager.GetLogger().Error(ex.ToString());
                result.IsSuccessful = false;
                result.ErrorMessage = ex.Message;
            }


            return result;
        }

        /// <summary>
        /// 执行安全事务 ==> 整合风格 ==> 事务 ==> 拟统一 ！！！ 统一所有的事务，什么都可以提交，
        /// </summary>
        /// <param name="execAction"></param>
        /// <param name="comitAction"></param>
        /// <returns></returns>
        protected JsonActionResult<TResult> UnifiedCommit<TResult>(Action execAction, Func<TResult> comitAction)
        {
            JsonActionResult<TResult> result = new JsonActionResult<TResult>();
            try
            {
                if (execAction != null)
                {
                    execAction();
                    // SaveChanges runs only when execAction is given, and it runs before
                    // comitAction, so comitAction starts after those changes are saved. When
                    // execAction is null, nothing is saved here, and comitAction's own changes are
                    // saved only if it saves them itself.
                    UnitOfWork.SaveChanges();

                }
                result.Data = comitAction();


            }
            catch (CodeException ex)
            {
                // Failures are reported the same way as in WitSafeExecute: a CodeException
                // supplies Code and the GetErrorMsg text, and anything else supplies Message.
                result.IsSuccessful = false;
                result.ErrorMessage = GetErrorMsg(ex);

                result.Code = ex.Code;
                LoggerManager.GetLogger().Error(result.ErrorMessage);
            }
            catch (Exception ex)
            {
                LoggerManager.GetLogger().Error(ex.ToString());
                result.IsSuccessful = false;
                result.ErrorMessage = ex.Message;
            }


            return result;
        }

        /// <summary>
        /// 提交事务 ==>  统一所有的事务，什么都可以提交，
        /// </summary>
        /// <param name="comitAction"></param>
        protected void UnifiedCommit(Action comitAction)
        {

            try
            {
                comitAction();
                // SaveChanges follows comitAction, so the action's changes are saved only if it
                // finishes without throwing.
                UnitOfWork.SaveChanges();
            }
            catch (CodeException ex)
            {
                string msg = this.GetErrorMsg(ex);
                LoggerManager.GetLogger().Info("rollback Error" + msg.ToString());
                // No rollback is attempted because no transaction was begun. The exception is
                // logged and then rethrown to the caller.
                throw;
            }
            catch (Exception ex)
            {
                LoggerManager.GetLogger().Info("rollback Error" + ex.ToString());
                throw;
            }
        }
    }
}
