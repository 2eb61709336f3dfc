/*
 * This is the tree-entity counterpart of the flat write controller. It offers the same Wit* write
 * actions for a T derived from TreeEntityBase<T>, but forwards them to the Tree-prefixed helpers
 * instead of the plain ones. Each action wraps one helper call in SafeExecute and returns its
 * JsonActionResult; GetCount is the only helper shared with the flat path. The single-id real
 * delete and the comma-string batch delete turn database update failures into fixed in-use
 * messages. WitTreeOrderEntities returns TreeNode<T> items rather than a flat list of entities.
 */
using NORNEZA.Infrastructure.Api;
using NORNEZA.Infrastructure.Core;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;

namespace NORNEZA.Infrastructure.Api
{
    /// <summary>
    /// 唯一可写树形实体WebApi控制器基类派生类
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public abstract class NORNEZATreeApiController<T> : NORNEZAApiControllerBase<T> where T : TreeEntityBase<T>, new()
    {
        /// <summary>
        /// 添加一个树形实体到仓储
        /// </summary>
        /// <param name="entity"></param>
        /// <returns></returns>
        protected JsonActionResult<bool> WitAdd(T entity)
        {
            // There is no WitUpdate overload with a field list in this class; tree updates always
            // go through TreeUpdateEntity with the whole entity.
            return this.SafeExecute<bool>(() =>
            {
                return this.TreeAddEntity<T>(entity);
            });

        }

        /// <summary>
        /// 更新一个树形实体
        /// </summary>
        /// <param name="entity"></param>
        /// <returns></returns>
        protected JsonActionResult<bool> WitUpdate(T entity)
        {
            return this.SafeExecute<bool>(() =>
            {
                return this.TreeUpdateEntity<T>(entity);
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
                return this.TreeDeleteEntity<T>(expression);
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
                return this.TreeDeleteEntity<T>(entities);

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
                return this.TreeDeleteEntity<T>(entity);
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
                return this.TreeRealDeleteEntity<T>(expression);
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
                return this.TreeRealDeleteEntity<T>(entities);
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
                return this.TreeRealDeleteEntity<T>(entity);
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
            // One TreeBantchAddEntity call covers the whole sequence, so the result carries one
            // bool for all entities.
            return this.SafeExecute<bool>(() =>
            {
                return this.TreeBantchAddEntity<T>(entities);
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
                return this.TreeBantchUpdateEntity<T>(entities);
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
                // Counting has no tree-specific helper; the same GetCount<T> as in the flat
                // controller is used.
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
                // The id string goes to TreeDeleteEntity unparsed.
                return this.TreeDeleteEntity<T>(id);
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
                    // Unlike the flat controller, the id is not parsed into a Guid here.
                    // TreeRealDeleteEntity receives the string, and whatever it throws is checked
                    // below.
                    return this.TreeRealDeleteEntity<T>(id);
                }
                catch (Exception ex)
                {
                    // This uses the same mapping as the flat WitRealDelete(String). A
                    // DbUpdateException, or a DomainException whose Message mentions
                    // DbUpdateException in any case, becomes a plain Exception with the in-use
                    // message; anything else is rethrown.
                    if (ex is Microsoft.EntityFrameworkCore.DbUpdateException)
                        throw new Exception("该资料已被用，不允许执行此操作");
                    else if (ex is DomainException)
                    {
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
                try
                {
                    // Parsing sits inside the try, so a null ids string or a malformed Guid also
                    // reaches the catch. Those exceptions are neither update errors nor
                    // DomainExceptions, so they are rethrown rather than rewritten. For example,
                    // ",," yields an empty list and TreeBantchDeleteEntity receives no Guids.
                    List<Guid> temps = ids.Split(',', StringSplitOptions.RemoveEmptyEntries).Select((t) => new Guid(t)).ToList();

                    return this.TreeBantchDeleteEntity<T>(temps);
                }
                catch (Exception ex)
                {


                    // The batch wording differs from the single-id message, but the rule for
                    // choosing it is the same.
                    if (ex is Microsoft.EntityFrameworkCore.DbUpdateException)
                        throw new Exception("存在资料已被用，不允许执行此操作");
                    else if (ex is DomainException)
                    {
                        if (ex.Message.IndexOf("DbUpdateException", StringComparison.OrdinalIgnoreCase) > -1)
                            throw new Exception("存在资料已被用，不允许执行此操作");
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
        protected JsonActionResult<bool> WitBatchDelete(String[] ids)
        {
            return this.SafeExecute<bool>(() =>
            {
                // A null array gives a null list. An element that is not a Guid throws from new
                // Guid before the helper is called.
                List<Guid> temps = ids == null ? null : ids.Select((t) => new Guid(t)).ToList();

                return this.TreeBantchDeleteEntity<T>(temps);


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
                // A null or empty ids string short-circuits to a null list. In the flat
                // WitRealBatchDelete(String), by contrast, "" gives an empty list and null fails
                // in Split. A string of spaces is not empty, so it still reaches new Guid and
                // throws FormatException.
                List<Guid> temps = string.IsNullOrEmpty(ids) ? null : ids.Split(',', StringSplitOptions.RemoveEmptyEntries).Select((t) => new Guid(t)).ToList();

                return this.TreeRealBantchDeleteEntity<T>(temps);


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
                // Same null rule as WitBatchDelete(String[]); the list is complete before
                // TreeRealBantchDeleteEntity runs.
                List<Guid> temps = ids == null ? null : ids.Select((t) => new Guid(t)).ToList();

                return this.TreeRealBantchDeleteEntity<T>(temps);


            });


        }



        /// <summary>
        ///数排序实体列表
        /// </summary>
        /// <param name="expression"></param>
        /// <param name="fiter"></param>
        /// <param name="param"></param>
        /// <returns></returns>
        protected JsonActionResult<IEnumerable<TreeNode<T>>> WitTreeOrderEntities(System.Linq.Expressions.Expression<Func<T, bool>> expression, BaseFilter filter, bool isTracking = false, params string[] paths)
        {
            return this.SafeExecute<IEnumerable<TreeNode<T>>>(() =>
            {
                // isTracking defaults to false and comes before the params array, so a call that
                // supplies paths must also give isTracking, either by position or by name. Its
                // meaning is left to TreeOrderEntities, which returns TreeNode<T> items instead of
                // plain T.
                return this.TreeOrderEntities<T>(expression, filter, isTracking, paths);
            });
        }


    }
}
