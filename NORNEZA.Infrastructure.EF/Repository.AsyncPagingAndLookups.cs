/*
 * Provides the repository's async paged queries, a Redis lookup for single entities that falls
 * back to the database, and count and existence checks. The GetOrderPageEntitiesSync overloads
 * each fill in defaults and pass down to the last, full overload. That overload builds the
 * predicate with DoGetEntityExp, works out the page window and delegates to UnitOfWork. It then
 * fills system parameters on a non-empty page. The Redis lookup builds a cache key from the type
 * name, the key text and the org id, and on a miss it queries the database with the type's
 * configured key fields and writes the found entity back to the cache.
 */
using NORNEZA.Infrastructure.Api;
using NORNEZA.Infrastructure.Api.Redis;
using NORNEZA.Infrastructure.Core;
using NORNEZA.Infrastructure.Utility;
using Microsoft.CSharp.RuntimeBinder;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace NORNEZA.Infrastructure.EF
{
    /// <summary>
    /// 仓储接口实现
    /// </summary>
    public partial class Repository : IRepository, IDependInject
    {
        /// <summary>
        /// Adds filterGroup to the caller's filter, so repeated calls with the same filter
        /// accumulate groups. It then calls getEntities closed over the runtime type with that
        /// filter and appends any non-null result to navLists.
        /// </summary>
        private void GetGroupRules(Type type, BaseFilter filter, MethodInfo getEntities , List<dynamic> navLists , FilterGroup filterGroup) {
            filter.FilterGroup.Groups.Add(filterGroup);
            // getEntities must be a generic method definition with one type parameter that takes a
            // single filter argument, because it is closed with MakeGenericMethod and invoked on
            // this repository.
            dynamic entities = getEntities.MakeGenericMethod(type).Invoke(this, new object[] { filter });
            if (entities != null)
            {
                navLists.AddRange(entities);
            }
        }



        /// <summary>
        /// 获取排序分页数据
        ///     1.依据 实体 + 过滤条件+排序字段 获取排序分页数据
        /// </summary> 
        /// <typeparam name="T">数据类型</typeparam>
        /// <param name="expression">实体</param>
        /// <param name="pageFilter">分页，排序，过滤条件</param>
        /// <param name="paths">指定加载导航属性路径</param>
        /// <returns>过滤，排序完后的分页数据</returns>
        public async Task<PagedResultDto<T>> GetOrderPageEntitiesSync<T>(Expression<Func<T, bool>> expression,
            BasePageFilter pageFilter,
           params string[] paths)
          where T : MesEntityBase, new()
        {
            // A page size of 0 makes the full overload take Start and Limit from pageFilter
            // instead of explicit values.
            return await GetOrderPageEntitiesSync<T>(expression, pageFilter, 0, 0, paths);
        }

        /// <summary>
        /// 获取排序分页数据
        ///     1.依据 实体 + 过滤条件+排序字段 获取排序分页数据
        /// </summary> 
        /// <typeparam name="T">数据类型</typeparam>
        /// <param name="expression">实体</param>
        /// <param name="pageFilter">分页，排序，过滤条件</param>
        /// <param name="paths">指定加载导航属性路径</param>
        /// <param name="pageSize">分页数</param>
        /// <returns>过滤，排序完后的分页数据</returns>
        public async Task<PagedResultDto<T>> GetOrderPageEntitiesSync<T>(Expression<Func<T, bool>> expression,
          BasePageFilter pageFilter,
          int pageSize,
          int startIndex,
         params string[] paths)
        where T : MesEntityBase, new()
        {
            // Tracking stays on unless pageFilter explicitly sets IsNoTranking to true; a null
            // pageFilter therefore also means tracking.
            return await GetOrderPageEntitiesSync<T>(expression, pageFilter, pageSize, startIndex, pageFilter?.IsNoTranking != true, paths);
        }
        /// <summary>
        /// 获取排序分页数据
        ///     1.依据 实体 + 过滤条件+排序字段 获取排序分页数据
        /// </summary> 
        /// <typeparam name="T">数据类型</typeparam>
        /// <param name="expression">实体</param>
        /// <param name="pageFilter">分页，排序，过滤条件</param>
        /// <param name="isTracking">是否追踪（ false 高速UI展示 true 业务写操作 ）</param>
        /// <param name="paths">指定加载导航属性路径</param>
        /// <returns>过滤，排序完后的分页数据</returns>
        public async Task<PagedResultDto<T>> GetOrderPageEntitiesSync<T>(Expression<Func<T, bool>> expression,
            BasePageFilter pageFilter,
            int pageSize,
            int startIndex,
            bool isTracking = true,
         params string[] paths)
        where T : MesEntityBase, new()
        {
            // Passes no explicit order dictionary, leaving ordering to what DoGetEntityExp
            // derives.
            return await GetOrderPageEntitiesSync<T>(expression, pageFilter, null, pageSize, startIndex, isTracking, paths);
        }
        /// <summary>
        /// 获取排序分页数据
        ///     1.依据 实体 + 过滤条件+排序字段 获取排序分页数据
        /// </summary> 
        /// <typeparam name="T">数据类型</typeparam>
        /// <param name="expression">实体</param>
        /// <param name="pageFilter">分页，排序，过滤条件</param>
        /// <param name="isTracking">是否追踪（ false 高速UI展示 true 业务写操作 ）</param>
        /// <param name="paths">指定加载导航属性路径</param>
        /// <returns>过滤，排序完后的分页数据</returns>
        public async Task<PagedResultDto<T>> GetOrderPageEntitiesSync<T>(Expression<Func<T, bool>> expression,
            BasePageFilter pageFilter,
            Dictionary<string,string> orders,
            int pageSize,
            int startIndex,
            bool isTracking = true,
         params string[] paths)
        where T : MesEntityBase, new()
        {
            // Passes no order callback.
            return await GetOrderPageEntitiesSync<T>(expression, pageFilter, orders, pageSize, startIndex, null, isTracking, paths);
        }
        /// <summary>
        /// Orders through a callback on IOrderable and passes page size 0, so paging always comes
        /// from pageFilter.
        /// </summary>
        public async Task<PagedResultDto<T>> GetOrderPageEntitiesSync<T>(Expression<Func<T, bool>> expression,
            BasePageFilter pageFilter,
            Action<IOrderable<T>> orderBy,
            bool isTracking = true,
         params string[] paths)
        where T : MesEntityBase, new()
        {
            return await GetOrderPageEntitiesSync<T>(expression, pageFilter, null, 0, 0, orderBy, isTracking, paths);
        }

        /// <summary>
        /// 获取排序分页数据
        ///     1.依据 实体 + 过滤条件+排序字段 获取排序分页数据
        /// </summary> 
        /// <typeparam name="T">数据类型</typeparam>
        /// <param name="expression">实体</param>
        /// <param name="pageFilter">分页，排序，过滤条件</param>
        /// <param name="isTracking">是否追踪（ false 高速UI展示 true 业务写操作 ）</param>
        /// <param name="paths">指定加载导航属性路径</param>
        /// <returns>过滤，排序完后的分页数据</returns>
        public async Task<PagedResultDto<T>> GetOrderPageEntitiesSync<T>(Expression<Func<T, bool>> expression,
            BasePageFilter pageFilter,
            Dictionary<string, string> orders,
            int pageSize,
            int startIndex,
            Action<IOrderable<T>> orderBy,
            bool isTracking = true,
         params string[] paths)
        where T : MesEntityBase, new()
        {
            string[] realPaths = null;
            Dictionary<string, DbOrder> realOrders = null;
            // DoGetEntityExp merges expression and pageFilter into the final predicate and outputs
            // the include paths and orders actually sent to UnitOfWork.
            var exp = DoGetEntityExp<T>(expression, pageFilter, paths, orders, out var orgExpression, out realPaths, out realOrders, false);

            int tempPageSize = 0;
            int tempStartIndex = 0;
            // An explicit pageSize wins over pageFilter. For example, pageSize 20 with startIndex
            // 40 ignores pageFilter.Start and Limit, while pageSize 0 with a null pageFilter
            // leaves both values at 0.
            if (pageSize != 0)
            {
                tempPageSize = pageSize;
                tempStartIndex = startIndex;
            }
            else
            {
                if (pageFilter != null)
                {
                    tempStartIndex = pageFilter.Start;
                    tempPageSize = pageFilter.Limit;
                }
            }
            // The order dictionary, the order callback and the tracking flag all reach UnitOfWork
            // together; how they combine is decided there.
            var ret = await UnitOfWork.GetOrderPageEntitiesSync<T>(exp, realOrders, tempPageSize, tempStartIndex, orderBy, isTracking, realPaths);

            // System parameters are filled only for a non-empty page, and FillGetEntitySysParam
            // receives the caller's original paths rather than realPaths.
            if (ret != null && ret.Items.Any())
                FillGetEntitySysParam<T>(ret.Items, pageFilter, paths);

            return ret;
        }

        /// <summary>
        /// 获取实体数据
        ///     1.依据 实体 + 过滤条件 + 排序 获取实体对象,，没有数据将返回Null
        ///     2.从redids获取如果没找到再从数据库中获取
        /// </summary> 
        /// <typeparam name="T">数据类型</typeparam>
        /// <param name="key">redis key</param>
        /// <param name="orgid">企业Id</param>
        /// <returns>没找到为NUll</returns>
        public T GetEntityByRedis<T>(string key, Guid orgid)
           where T : MesEntityBase, new()
        {

            // The current session's root org id takes precedence, and the orgid argument is used
            // only when that is absent.
            Guid orgidTemp = NORNEZA.Infrastructure.Api.AppContext.CurrentSession?.RootOrgId ?? orgid;
            var guid = Guid.Empty;
            // A key that parses as a Guid sets isGuid to true, which lets fields ending in "ID" be
            // matched; any other key skips those fields.
            if (Guid.TryParse(key, out guid))
            {
                var res = GetEntityByRedisMethod<T>(key, orgidTemp, true);
                // Blocks on the async lookup through Result.
                return res.Result;
            }
            else
            {
                var res = GetEntityByRedisMethod<T>(key, orgidTemp, false);
                return res.Result;
            }
        }
        /// <summary>
        /// 获取实体List数据
        ///     1.依据 实体 + 过滤条件 + 排序 获取实体对象,，没有数据将返回Null
        ///     2.从redids获取如果没找到再从数据库中获取
        /// </summary> 
        /// <typeparam name="T">数据类型</typeparam>
        /// <param name="key">redis key</param>
        /// <param name="orgid">企业Id</param>
        /// <returns>没找到为NUll</returns>
        public T GetEntityByRedis<T>(Guid key, Guid orgid)
          where T : MesEntityBase, new()
        {

            Guid orgidTemp = NORNEZA.Infrastructure.Api.AppContext.CurrentSession?.RootOrgId ?? orgid;
            // A Guid key is always looked up with isGuid true.
            var res = GetEntityByRedisMethod<T>(key.ToString(), orgidTemp, true);
            return res.Result;
        }


        private async Task<T> GetEntityByRedisMethod<T>(string key, Guid orgid, bool isGuid)
           where T : MesEntityBase, new()
        {
            var type = typeof(T);
            var perKey = "{" + type.Name + "}";
            // For example, type Order, key "A1" and org id g give the cache key "{Order}_A1_g", so
            // the same key under different orgs is cached separately.
            string keys = perKey + "_" + key + "_" + orgid.ToString();
            T entity = null;
            //默认从Redis 获取，如果缓存中没有 则从数据库中获取然后更新到Redis
            if (CsRedisManager.KeyExists(keys) && ConfigurationManager.IsRedis)
                entity = await CsRedisManager.StringGetAsync<T>(keys);
            else
            {
                // The database fallback reads without tracking and ignores data rules, scoped to
                // the resolved org id.
                BaseFilter filter = new BaseFilter(orgid);
                filter.IsNoTranking = true;
                filter.IgnoreDataRule = true;
                var temp = CsRedisHelper<T>.GetRedisClass();
                if (temp != null)
                {
                    if ((temp.DicKeys.Any()))
                    {
                        FilterGroup group = new FilterGroup();
                        // The rules are combined with OR, so a match on any one configured key
                        // field returns the entity.
                        group.IsAnd = false;
                        foreach (var lb in temp.DicKeys)
                        {
                            // When the key is not a Guid, fields whose name ends in "ID" get no
                            // rule.
                            if (!isGuid && lb.Key.EndsWith("ID"))
                            {

                            }
                            else
                            {
                                group.Rules.Add(new FilterRule(lb.Key,
                                   key,
                                   FilterOperate.Equal));
                            }
                        }
                        filter.FilterGroup.Groups.Add(group);
                    }
                    else
                    {
                        // A Redis-configured type with no key fields cannot be looked up, so this
                        // throws instead of querying without rules.
                        throw new Exception("未配置rediskey");
                    }
                }
                else
                {
                    // Types with no Redis configuration throw before any database query.
                    throw new Exception("未配置成redis类型");
                }
                // The null expression leaves the filter's rules as the only query condition.
                entity = GetEntity<T>(null, filter);

                //更新到Redis
                if (entity != null && ConfigurationManager.IsRedis)
                {
                   // The entity is written back only when it was found and Redis is enabled, so
                   // misses are not cached and each later miss queries the database again.
                   await CsRedisManager.StringSetAsync<T>(keys, entity, -1);
                }
            }

            return entity;
        }

        /// <summary>
        /// 获取实体数据
        ///     1.依据 实体 + 过滤条件 + 排序 获取实体对象,，也可仅仅传递过滤件，没有数据将返回Null
        /// </summary>
        /// <typeparam name="T">数据类型</typeparam>
        /// <param name="expression">实体</param>
        /// <param name="filter">过滤条件</param>
        public List<T> GetEntitiesByRedis<T>(Expression<Func<T, bool>> expression, BaseFilter filter)
               where T : MesEntityBase, new()
        {
            // Clears any field selection on the caller's filter, which mutates that filter for
            // later use too.
            filter.SelectField = new string[] { };
            // The same org precedence as the single-entity lookup applies, and the result is
            // written back into the filter.
            var orgid = NORNEZA.Infrastructure.Api.AppContext.CurrentSession?.RootOrgId ?? filter.OrgId;
            filter.OrgId = orgid;
            // Blocks on the filter-only overload, and expression is applied afterwards in memory
            // through a compiled delegate rather than in the query.
            var entities= GetEntitiesByRedis<T>(filter).Result;
            if (expression!= null)
                entities = entities.Where(expression.Compile()).ToList();
            return entities;
        }
        /// <summary>
        /// 获取数据
        /// </summary>
        /// <typeparam name="T">实体类型</typeparam>
        /// <param name="expression">过滤条件</param>
        /// <param name="filter">过滤条件</param>
        public bool IsAny<T>(Expression<Func<T, bool>> expression, BaseFilter filter)
            where T : MesEntityBase, new()
        {
            string[] realPaths = null;
            Dictionary<string, DbOrder> realOrders = null;
            // Only the predicate is used here; no include paths or orders are passed in.
            var exp = DoGetEntityExp<T>(expression, filter, null, null, out var _, out realPaths, out realOrders, false);

            // Existence is decided by counting every matching row and comparing the count with
            // zero.
            return UnitOfWork.GetCount(exp) > 0;
        }

        /// <summary>
        /// 获取数据
        /// </summary>
        /// <typeparam name="T">实体类型</typeparam>
        /// <param name="expression">过滤条件</param>
        /// <param name="filter">过滤条件</param>
        public int GetCount<T>(Expression<Func<T, bool>> expression, BaseFilter filter)
            where T : MesEntityBase, new()
        {
            string[] realPaths = null;
            Dictionary<string, DbOrder> realOrders = null;
            // Builds the same predicate as IsAny, so both methods agree on which rows match.
            var exp = DoGetEntityExp<T>(expression, filter, null, null, out var _, out realPaths, out realOrders, false);

            return UnitOfWork.GetCount(exp);
        }
    }
}
