/*
 * Serves entity lists from a Redis cache with a database fallback, as part of the Repository
 * class. GetEntitiesByRedis and GetEntitiesByGroupRedis first resolve the organization id from the
 * current session. Then they either query the database directly when Redis is off, or read cached
 * lists keyed by entity type and organization. Entities whose Redis class names a group field are
 * cached per group value: a hash "opt_grouplist_{type}_{org}" maps each group value to the string
 * key that holds its list, while other entities are cached as one list. Missing, empty, unreadable
 * or duplicated cache entries are rebuilt through SetRedisValue or a direct query.
 */
using NORNEZA.Infrastructure.Api;
using NORNEZA.Infrastructure.Api.Redis;
using NORNEZA.Infrastructure.Core;
using NORNEZA.Infrastructure.Utility;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Linq.Expressions;
using System.Reflection;
using System.Threading.Tasks;
using AppContext = NORNEZA.Infrastructure.Api.AppContext;

namespace NORNEZA.Infrastructure.EF
{
   public partial class Repository : IRepository, IDependInject
    {

        /// <summary>
        /// 订单页面特用，redis处理
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="expression"></param>
        /// <param name="pageFilter"></param>
        /// <param name="paths"></param>
        /// <returns></returns>
        public PagedResultDto<T> GetOrderPageByRedis<T>(Expression<Func<T, bool>> expression, BasePageFilter pageFilter, params string[] paths) where T : MesEntityBase, new()
        {

            // .Result blocks the calling thread until the task finishes; the whole matching set is
            // loaded and paging is done in memory.
            var data = this.GetEntitiesTableByRedis(expression,pageFilter,paths).Result;
            var result = new PagedResultDto<T>();
            // TotalCount is taken before paging: 45 rows with Start 40 and Limit 20 give
            // TotalCount 45 and 5 items.
            result.TotalCount = data.Count();
            result.Items = data.Skip(pageFilter.Start).Take(pageFilter.Limit).ToList();
            return result;
        }

        /// <summary>
        /// Finds static extension methods declared in top-level, non-generic types of the assembly
        /// whose first parameter type is exactly extendedType, so methods written for its base
        /// types or interfaces do not match.
        /// </summary>
        private static IEnumerable<MethodInfo> GetExtensionMethods(Assembly assembly, Type extendedType)
        {
            // GetTypes runs when the query is built, but the filtering runs only when the result
            // is enumerated, and again on each enumeration.
            var query = from type in assembly.GetTypes()
                        where !type.IsGenericType && !type.IsNested
                        from method in type.GetMethods(BindingFlags.Static
                            | BindingFlags.Public | BindingFlags.NonPublic)
                        where method.IsDefined(typeof(System.Runtime.CompilerServices.ExtensionAttribute), false)
                        where method.GetParameters()[0].ParameterType == extendedType
                        select method;
            return query;
        }

        #region 查询

        /// <summary>
        /// 获取实体列表（队列重新生成）
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="filter"></param>
        /// <returns></returns>
        public async Task<List<T>> GetEntitiesByRedis<T>(BaseFilter filter) where T : MesEntityBase, new()
        {
            // Any field selection the caller passed is dropped, on the caller's filter as well as
            // on the clone taken below.
            filter.SelectField = new string[0];
            //判断是否有租户下的物理组织机构
            var orgid = AppContext.CurrentSession?.RootOrgId ?? filter.OrgId;
            // The session's root organization wins over the filter's own OrgId; the resolved id is
            // written back and is part of every cache key below, so each organization has its own
            // cache entries.
            filter.OrgId = orgid;
            // The clone is taken after the session data rule is applied, so the database fallback
            // and cache rebuilds run with the session's row restrictions.
            if (filter != null && AppContext.CurrentSession?.DataRule != null && !filter.IgnoreDataRule && !filter.DataRule.Any())
            {
                filter.DataRule = AppContext.CurrentSession.DataRule;
            }
            // Later queries and rebuilds get a deep clone, so nothing they do to it reaches the
            // caller's filter.
            var tmpFilter = filter.DeepCloneObject<BaseFilter>();
            if (!ConfigurationManager.IsRedis)
            {
                return this.GetEntities<T>(null, tmpFilter).ToList();
            }
            // Entities without a Redis class configuration cannot be served from the cache and
            // raise an exception.
            var redisClass = CsRedisHelper<T>.GetRedisClass();
            if(redisClass==null)
            {
                throw new Exception("实体未配置成redis类型");
            }
            var groupId = redisClass.GroupName;
            //领域模型类型
            var type = typeof(T);
            var perKey = type.Name;
            var list = new List<T>();
            bool isUpdateRedis = false;
            // A group field other than ID splits the cache per group value; otherwise one list
            // holds every row.
            if (!string.IsNullOrEmpty(groupId) && groupId != "ID")
            {
                var groupkeys = "opt_grouplist_" + perKey + "_" + orgid;
                if (CsRedisManager.KeyExists(groupkeys))
                {
                    // Each hash field is a group value, and its value is the name of the string
                    // key holding that group's list.
                    var keyList = await CsRedisManager.GetClient().HGetAllAsync(groupkeys);
                    // One filter is reused for every missing group; it carries only the
                    // organization and data rule, not the caller's other rules.
                    var baseFilter = new BaseFilter(orgid);
                    baseFilter.DataRule = tmpFilter.DataRule;
                    baseFilter.IgnoreDataRule = tmpFilter.IgnoreDataRule;
                    foreach (var k in keyList)
                    {
                        try
                        {
                            // A listed key that no longer exists is rebuilt from the database with
                            // an equality rule on the group field.
                            if (CsRedisManager.KeyExists(k.Value))
                            {
                                var keyData = await CsRedisManager.StringGetAsync<List<T>>(k.Value);
                                if (keyData != null && keyData.Any()) list.AddRange(keyData);
                            }
                            else
                            {
                                var rule = new FilterRule();
                                rule.Field = groupId;
                                rule.Operate = FilterOperate.Equal;
                                rule.Value = k.Key;
                                // The shared baseFilter holds only the rule of the group being
                                // rebuilt, so the query for B carries "=B" alone.
                                baseFilter.FilterGroup.Rules.Clear();
                                baseFilter.FilterGroup.Rules.Add(rule);
                                var keyData = this.GetEntities<T>(null, baseFilter).ToList();
                                if (keyData != null && keyData.Any())
                                {
                                    list.AddRange(keyData);
                                    // Only a rebuild that returns rows marks the cache for
                                    // rewriting; an empty result leaves the hash field pointing at
                                    // the missing key.
                                    isUpdateRedis = true;
                                }
                           
                            }
                         }
                        catch (Exception)
                        {
                            // Any failure for one group drops its field from the hash, so that
                            // group is left out of this result and is no longer listed by the
                            // hash.
                            if(CsRedisManager.GetClient().HExists(groupkeys, k.Key))
                            {
                                await CsRedisManager.GetClient().HDelAsync(groupkeys, k.Key);
                            }
                        }

                    }
                    if(isUpdateRedis)//更新缓存
                    {
                        // The combined list is regrouped by the group field and every group found,
                        // cached or rebuilt, is written back; group value B yields the key
                        // sort_{ClassName}_B_{orgid}, using the Redis class name rather than the
                        // type name used for the hash key.
                        var groupList = list.GroupByMany(new string[] { groupId });
                        foreach (var item in groupList)
                        {
                            if (item.Key != null)
                            {
                                // Key parts are joined with commas; with a single group field this
                                // is just the value.
                                string datakey = string.Join(',', item.Key);
                                var keys = "sort_" + redisClass.ClassName + "_" + datakey + "_" + orgid;
                                await CsRedisManager.StringSetAsync(keys, item.Items);
                                await CsRedisManager.GetClient().HSetAsync(groupkeys, datakey, keys);
                            }
                         }
                       
                    }
                }
                else
                {
                    // With no hash yet for this type and organization, the whole cache is built
                    // through SetRedisValue with no group value.
                    list = await SetRedisValue<T>(tmpFilter,type,null);
                }
            }
            else
            {
                var keys = "sort_" + perKey + "_" + orgid;
                if (CsRedisManager.KeyExists(keys))
                {
                    list = await CsRedisManager.StringGetAsync<List<T>>(keys);
                    if (list != null)
                    {
                        // Null entries in the cached list are dropped.
                        list = list.Where(i => i != null).ToList();
                    }
                    else
                    {
                        // A key that exists but reads back as null is deleted and rebuilt.
                        await CsRedisManager.KeyDeleteAsync(keys);
                        list = await SetRedisValue<T>(tmpFilter, type,null);
                    }
                }
                else
                {
                    list = await SetRedisValue<T>(tmpFilter, type,null);
                }
                // An entity is kept only when FindIndex finds its ID first at its own index, so
                // only the first of each ID survives. For IDs 1,2,1 the result holds 1,2; the
                // counts 3 and 2 differ and the cache is rebuilt. The check is quadratic in list
                // length.
                var cList = list.Where((x, i) => list.FindIndex(z => z.ID == x.ID) == i).ToList();
                if (list.Count != cList.Count)
                {
                    await CsRedisManager.KeyDeleteAsync(keys);
                    list = await SetRedisValue<T>(tmpFilter, type,null);
                }

            }
            // Lists from the grouped path keep hash order and are not checked for duplicate IDs.
            return list;
        }

        /// <summary>
        /// 获取实体列表（队列重新生成权重分组）
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="filter"></param>
        /// <returns></returns>
        public async Task<List<T>> GetEntitiesByGroupRedis<T>(BaseFilter filter,string groupValue) where T : MesEntityBase, new()
        {
            filter.SelectField = new string[0];
            //判断是否有租户下的物理组织机构
            var orgid = AppContext.CurrentSession?.RootOrgId ?? filter.OrgId;
            filter.OrgId = orgid;
            // Unlike GetEntitiesByRedis, no session data rule is copied in here, so the clone
            // carries only the caller's own DataRule.
            var tmpFilter = filter.DeepCloneObject<BaseFilter>();
            // The Redis class is checked before IsRedis, so an unconfigured entity throws even
            // when Redis is off.
            var redisClass = CsRedisHelper<T>.GetRedisClass();
            if (redisClass == null)
            {
                throw new Exception("实体未配置成redis类型");
            }
            var groupId = redisClass.GroupName;
            if (!ConfigurationManager.IsRedis)
            {
                // With Redis off, a group rule is added only when a group field is configured and
                // groupValue is non-empty; otherwise every row matching the caller's filter is
                // returned.
                if (!string.IsNullOrEmpty(groupId) && groupId != "ID")
                {
                    if (!string.IsNullOrEmpty(groupValue))
                    {
                        var rule = new FilterRule();
                        rule.Field = groupId;
                        rule.Operate = FilterOperate.Equal;
                        rule.Value = groupValue;
                        tmpFilter.FilterGroup.Rules.Add(rule);
                    }
                }
                return this.GetEntities<T>(null, tmpFilter).ToList();
            }
            else 
            {
                //领域模型类型
                var type = typeof(T);
                var perKey = type.Name;
                var list = new List<T>();
                if (!string.IsNullOrEmpty(groupId) && groupId != "ID")
                {
                    var groupkeys = "opt_grouplist_" + perKey + "_" + orgid;

                    if (CsRedisManager.KeyExists(groupkeys))
                    {
                        // A hash that does not list groupValue yet means that group is built
                        // through SetRedisValue.
                        if (CsRedisManager.GetClient().HExists(groupkeys, groupValue))
                        {
                            var data = await CsRedisManager.GetClient().HGetAsync<string>(groupkeys, groupValue);
                            if (!string.IsNullOrEmpty(data))
                            {
                                try
                                {
                                    var keyData = await CsRedisManager.StringGetAsync<List<T>>(data);
                                    if (keyData != null && keyData.Any()) list.AddRange(keyData);
                                    else
                                    {
                                        // An empty list deletes the whole hash, not just this
                                        // field, and rebuilds through SetRedisValue for this group
                                        // value.
                                        await CsRedisManager.GetClient().DelAsync(groupkeys);
                                        list = await SetRedisValue<T>(tmpFilter, type, groupValue);
                                    }
                                }
                                catch
                                {
                                    // A failed read is handled the same way as an empty list.
                                    await CsRedisManager.GetClient().DelAsync(groupkeys);
                                    list = await SetRedisValue<T>(tmpFilter, type, groupValue);
                                }

                            }
                            else
                            {
                                // A field holding an empty key name deletes the hash and returns
                                // an empty list for this call without rebuilding.
                                await CsRedisManager.GetClient().DelAsync(groupkeys);
                            }
               
                        }
                        else
                        {
                            list = await SetRedisValue<T>(tmpFilter, type, groupValue);
                        }

                    }
                    else
                    {
                        list = await SetRedisValue<T>(tmpFilter, type, groupValue);
                    }

                }
                else
                {
                    // Ungrouped entities are always built through SetRedisValue with an empty
                    // group value; this method never reads the single cached list.
                    list = await SetRedisValue<T>(tmpFilter, type, "");
                }

                return list;
            }
        }
        #endregion
    }
}
