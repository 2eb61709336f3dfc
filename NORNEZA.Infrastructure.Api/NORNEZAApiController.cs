/*
 * Gives controllers for an entity type T a set of protected write actions: add, update, delete,
 * real delete, batch add, batch update, batch delete and count. Each action passes a single lambda
 * to SafeExecute and returns the JsonActionResult it gets back. Inside the lambda, the work is
 * forwarded to a base-class helper with T as the type argument. String-id overloads turn their
 * text keys into Guids, some before the helper is called and some after. The single-id real delete
 * rewrites database update failures into a fixed in-use message. This class keeps no state of its
 * own; the unit of work and the helpers come from NORNEZAApiControllerBase<T> and the classes
 * above it.
 */
using NORNEZA.Infrastructure.Api;
using NORNEZA.Infrastructure.Core;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace NORNEZA.Infrastructure.Api
{
    /// <summary>
    /// 唯一可写泛型实体WebApi控制器基类派生类
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public abstract class NORNEZAApiController<T> : NORNEZAApiControllerBase<T> where T : MesEntityBase, new()
    {
        /// <summary>
        /// 添加一个实体到仓储
        /// </summary>
        /// <param name="entity"></param>
        /// <returns></returns>
        protected JsonActionResult<bool> WitAdd(T entity)
        {
            // The helper call sits inside the lambda, so it runs only when SafeExecute invokes it,
            // and the bool it returns is what SafeExecute<bool> receives.
            return this.SafeExecute<bool>(() =>
            {
                return this.AddEntity<T>(entity);
            });
        }

        /// <summary>
        /// 更新一个实体
        /// </summary>
        /// <param name="entity"></param>
        /// <returns></returns>
        protected JsonActionResult<bool> WitUpdate(T entity)
        {
            return this.SafeExecute<bool>(() =>
            {
                return this.UpdateEntity<T>(entity);
            });
        }

        /// <summary>
        /// 更新一个实体的指定字段
        /// </summary>
        /// <param name=""></param>
        /// <returns></returns>
        protected JsonActionResult<bool> WitUpdate(T entity, params string[] updateField)
        {
            // updateField is a params array, so a call such as WitUpdate(entity) binds to the
            // one-argument overload above. This overload is chosen only when at least one field
            // name, or an explicit array, is passed.
            return this.SafeExecute<bool>(() =>
            {
                return this.UpdateEntity<T>(entity, updateField);
            });
        }


        /// <summary>
        /// 删除满足表达式的实体列表
        /// </summary>
        /// <param name="expression"></param>
        /// <returns></returns>
        protected JsonActionResult<bool> WitDelete(System.Linq.Expressions.Expression<Func<T, bool>> expression)
        {
            return this.SafeExecute<bool>(() =>
            {
                return this.DeleteEntity<T>(expression);
            });
        }

        /// <summary>
        /// 删除满足实体列表集合
        /// </summary>
        /// <param name="expression"></param>
        /// <returns></returns>
        protected JsonActionResult<bool> WitDelete(IEnumerable<T> entities)
        {
            return this.SafeExecute<bool>(() =>
            {
                // The sequence is handed on without being enumerated here, so a deferred LINQ
                // query is first evaluated inside DeleteEntity.
                return this.DeleteEntity<T>(entities);

            });

        }


        /// <summary>
        /// 删除指定实体
        /// </summary>
        /// <param name="entity"></param>
        /// <returns></returns>
        protected JsonActionResult<bool> WitDelete(T entity)
        {
            return this.SafeExecute<bool>(() =>
            {
                return this.DeleteEntity<T>(entity);
            });


        }

        /// <summary>
        /// 真实删除满足表达式的实体列表
        /// </summary>
        /// <param name="expression"></param>
        /// <returns></returns>
        protected JsonActionResult<bool> WitRealDelete(System.Linq.Expressions.Expression<Func<T, bool>> expression)
        {
            return this.SafeExecute<bool>(() =>
            {
                return this.RealDeleteEntity<T>(expression);
            });
        }

        /// <summary>
        /// 真实删除满足实体列表集合
        /// </summary>
        /// <param name="expression"></param>
        /// <returns></returns>
        protected JsonActionResult<bool> WitRealDelete(IEnumerable<T> entities)
        {
            return this.SafeExecute<bool>(() =>
            {
                return this.RealDeleteEntity<T>(entities);

            });


        }


        /// <summary>
        /// 删除指定实体
        /// </summary>
        /// <param name="entity"></param>
        /// <returns></returns>
        protected JsonActionResult<bool> WitRealDelete(T entity)
        {
            return this.SafeExecute<bool>(() =>
            {
                return this.RealDeleteEntity<T>(entity);
                //真实删除

            });


        }
        /// <summary>
        /// 批量添加
        /// </summary>
        /// <param name="expression"></param>
        /// <returns></returns>
        protected JsonActionResult<bool> WitBantchAdd(IEnumerable<T> entities)
        {
            // One BantchAddEntity call covers the whole sequence, so the returned JsonActionResult
            // carries one bool for all the entities rather than one per item.
            return this.SafeExecute<bool>(() =>
            {
                return this.BantchAddEntity<T>(entities);
            });
        }

        /// <summary>
        /// 批量添加
        /// </summary>
        /// <param name="expression"></param>
        /// <returns></returns>
        protected JsonActionResult<bool> WitBantchUpdate(IEnumerable<T> entities)
        {
            return this.SafeExecute<bool>(() =>
            {
                return this.BantchUpdateEntity<T>(entities);
            });

        }


        /// <summary>
        /// 获取数据条数
        /// </summary>
        /// <param name="fiter"></param>
        /// <param name="param"></param>
        /// <returns></returns>
        protected JsonActionResult<int> WitCount(System.Linq.Expressions.Expression<Func<T, bool>> expression, BaseFilter filter)
        {
            return this.SafeExecute<int>(() =>
            {
                // The expression and the filter are passed together; how they are combined is left
                // to GetCount.
                return this.GetCount<T>(expression, filter);
            });

        }

        /// <summary>
        /// 删除满足条件的一条
        /// </summary>
        /// <param name="expression"></param>
        /// <returns></returns>
        protected JsonActionResult<bool> WitDelete(String id)
        {
            return this.SafeExecute<bool>(() =>
            {
                // The id string goes to DeleteEntity unparsed, unlike WitRealDelete(String) below,
                // which builds a Guid itself before deleting.
                return this.DeleteEntity<T>(id);
            });


        }





        /// <summary>
        /// 删除满足条件的一条
        /// </summary>
        /// <param name="expression"></param>
        /// <returns></returns>
        protected JsonActionResult<bool> WitRealDelete(String id)
        {
            return this.SafeExecute<bool>(() =>
            {
                try
                {
                    // new Guid(string) throws FormatException for text that is not a Guid and
                    // ArgumentNullException for null. Both land in the catch below and, since
                    // neither is an update error, are rethrown unchanged.
                    var temp = new Guid(id);
                    // Comparing ID with the parsed Guid turns the single-key request into a call
                    // to the expression overload of RealDeleteEntity.
                    Expression<Func<T, bool>> expression = t => t.ID == temp;
                    return this.RealDeleteEntity<T>(expression);
                }
                catch (Exception ex)
                {
                    // A DbUpdateException is replaced by a plain Exception carrying the fixed
                    // in-use message. The original is not attached as InnerException, so its
                    // details go no further than this point.
                    if (ex is Microsoft.EntityFrameworkCore.DbUpdateException)
                        throw new Exception("该资料已被用，不允许执行此操作");
                    else if (ex is DomainException)
                    {
                        // A DomainException counts as the same case only when its Message contains
                        // the text DbUpdateException in any letter case, because IndexOf returns
                        // -1 when the text is absent. Any other DomainException falls through to
                        // the rethrow.
                        if (ex.Message.IndexOf("DbUpdateException", StringComparison.OrdinalIgnoreCase) > -1)
                            throw new Exception("该资料已被用，不允许执行此操作");
                    }
                    throw ex;
                }
            });



        }


        /// <summary>
        /// 删除满足条件的一条
        /// </summary>
        /// <param name="expression"></param>
        /// <returns></returns>
        protected JsonActionResult<bool> WitBatchDelete(String ids)
        {
            return this.SafeExecute<bool>(() =>
            {
                // Parsing happens inside SafeExecute, so a null ids string or a malformed entry
                // gives a failed result. Empty entries are dropped: "a,,b" yields two Guids.
                List<Guid> temps = ids.Split(',', StringSplitOptions.RemoveEmptyEntries).Select((i) => new Guid(i)).ToList();
                try
                {
                    // The Guids are parsed before this try, so a bad entry never reaches the
                    // catch; only exceptions from BantchDeleteEntity do. An empty ids string gives
                    // an empty list rather than an error, since Split with RemoveEmptyEntries
                    // returns no parts for "".
                    return this.BantchDeleteEntity<T>(temps);
                }
                catch (Exception ex)
                {
                    throw ex;
                }

            });


        }





        /// <summary>
        /// 删除满足条件的一条
        /// </summary>
        /// <param name="expression"></param>
        /// <returns></returns>
        protected JsonActionResult<bool> WitBatchDelete(String[] ids)
        {
            return this.SafeExecute<bool>(() =>
            {
                // A null array becomes a null list rather than an empty one. Unlike the
                // comma-string overload, every element is parsed as it stands, so a null or empty
                // element throws from new Guid before BantchDeleteEntity is called.
                List<Guid> temps = ids == null ? null : ids.Select((i) => new Guid(i)).ToList();
                return this.BantchDeleteEntity<T>(temps);
            });


        }


        /// <summary>
        /// 删除满足条件的一条
        /// </summary>
        /// <param name="expression"></param>
        /// <returns></returns>
        protected JsonActionResult<bool> WitRealBatchDelete(String ids)
        {
            return this.SafeExecute<bool>(() =>
            {
                // As in WitBatchDelete(String), parsing runs inside SafeExecute, so a null ids
                // string or a malformed entry gives a failed result.
                List<Guid> temps = ids.Split(',', StringSplitOptions.RemoveEmptyEntries).Select((i) => new Guid(i)).ToList();
                // There is no catch here, so whatever RealBantchDeleteEntity throws reaches
                // SafeExecute without the in-use rewriting that WitRealDelete(String) applies.
                return this.RealBantchDeleteEntity<T>(temps);


            });


        }





        /// <summary>
        /// 删除满足条件的一条
        /// </summary>
        /// <param name="expression"></param>
        /// <returns></returns>
        protected JsonActionResult<bool> WitRealBatchDelete(String[] ids)
        {
            return this.SafeExecute<bool>(() =>
            {
                // As in WitBatchDelete(String[]), null in gives null out, and the whole list is
                // built before RealBantchDeleteEntity runs.
                List<Guid> temps = ids == null ? null : ids.Select((i) => new Guid(i)).ToList();

                return this.RealBantchDeleteEntity<T>(temps);
            });


        }
    }
}
