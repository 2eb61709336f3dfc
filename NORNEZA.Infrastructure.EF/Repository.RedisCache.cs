/*
 * Caches entity lists in Redis and clears those caches when entities change, as part of the
 * partial Repository class. SetRedisValue loads the entities for the caller's organization through
 * GetEntities. When Redis is on, it stores them under "sort_" list keys, one per group value or
 * one per organization, and records each list key in an index hash ("opt_grouplist_..." or
 * "opt_list_..."). SetRedis and DelRedis write or delete per-entity keys shaped
 * "{TypeName}_value_orgId" and drop the matching list key and index entry, so a later
 * SetRedisValue call rebuilds them. When ConfigurationManager.IsRedis is false, SetRedisValue
 * reads straight from the database and the other two methods return without touching Redis.
 */
using System;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Collections.Generic;
using System.Collections;
using System.ComponentModel.DataAnnotations;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.Extensions.Configuration;
using NORNEZA.Infrastructure.Core;
using NORNEZA.Infrastructure.Api;
using NORNEZA.Infrastructure.Api.Redis;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.EntityFrameworkCore.Storage;
using System.Threading.Tasks;
using NORNEZA.Infrastructure.Utility;
using CSRedis;
using AppContext = NORNEZA.Infrastructure.Api.AppContext;

namespace NORNEZA.Infrastructure.EF
{
    public partial class Repository : IRepository, IDependInject
    {
        #region redis
        /// <summary>
        /// Rebuilds the cached list for T and returns the entities it loaded. groupValue narrows
        /// the query to one group, and type supplies the name used in the index hash key.
        /// </summary>
        private async Task<List<T>> SetRedisValue<T>(BaseFilter filter, Type type, string groupValue) where T : MesEntityBase, new()
        {
            // Works on a deep copy so the organization and group rules added below do not change
            // the caller's filter.
            BaseFilter tmpFilter = CloneExtends.DeepCloneObject<BaseFilter>(filter);
            // The session's root organization takes precedence over filter.OrgId. With neither
            // set, orgid is null and the key segment built from it is empty, because ToString of a
            // null Guid? returns "".
            Guid? orgid = AppContext.CurrentSession?.RootOrgId ?? filter.OrgId;
            tmpFilter.OrgId = orgid;
            RedisClass redisClass = CsRedisHelper<T>.GetRedisClass();
            // Both branches below need GroupName, so a type without Redis configuration is
            // rejected here.
            if (redisClass == null)
            {
                throw new Exception("实体未配置成redis类型");
            }
            string groupId = redisClass.GroupName;
            if (ConfigurationManager.IsRedis == false)
            {
                // Without Redis, the group value only becomes an equality rule on the group
                // property, and nothing is cached.
                if (!string.IsNullOrEmpty(groupValue))
                {
                    FilterRule rule = new FilterRule();
                    rule.Field = groupId;
                    rule.Operate = FilterOperate.Equal;
                    rule.Value = groupValue;
                    tmpFilter.FilterGroup.Rules.Add(rule);
                }
                return GetEntities<T>(null, tmpFilter).ToList();
            }
            else
            {
                // Key for the ungrouped list: ClassName "Item" and org X give "sort_Item_X". The
                // grouped branch replaces it with per-group keys.
                string keys = "sort_" + redisClass.ClassName + "_" + orgid.ToString();
                List<T> list;
                // A GroupName of "ID" counts as ungrouped, since grouping by the identity would
                // yield one list per entity.
                if (!string.IsNullOrEmpty(groupId) && groupId != "ID")
                {
                    if (!string.IsNullOrEmpty(groupValue))
                    {
                        FilterRule rule = new FilterRule();
                        rule.Field = groupId;
                        rule.Operate = FilterOperate.Equal;
                        rule.Value = groupValue;
                        tmpFilter.FilterGroup.Rules.Add(rule);
                    }
                    list = GetEntities<T>(null, tmpFilter).ToList();
                    // Splits the loaded rows by the group property, and each group is cached as
                    // its own list.
                    var groupList = list.GroupByMany(groupId);
                    if (!string.IsNullOrEmpty(groupValue))
                    {
                        if (!groupList.Any(x => Convert.ToString(x.Key) == groupValue))//如果配置授权, 授权组ID不是登陆ORGuid，那么就会没有授权组，继而导致记录到不缓存
                        {
                            // The requested group has no rows, so an empty list is cached under
                            // its key and registered in the index like any other group.
                            keys = "sort_" + redisClass.ClassName + "_" + groupValue + "_" + orgid.ToString();
                            await CsRedisManager.StringSetAsync(keys, new List<T>());
                            //用户角色配置组ID, 组ID
                            string groupkeys = "opt_grouplist_" + type.Name + "_" + orgid.ToString();
                            await CsRedisManager.GetClient().HSetAsync(groupkeys, groupValue, keys);
                        }
                    }
                    foreach (var item in groupList)
                    {
                        // A null group value becomes an empty segment, so org X gives
                        // "sort_Item__X".
                        string datakey = item.Key != null ? item.Key.ToString() : "";
                        keys = "sort_" + redisClass.ClassName + "_" + datakey + "_" + orgid.ToString();
                        await CsRedisManager.StringSetAsync(keys, item.Items);
                        //用户角色配置组ID, 组ID
                        string groupkeys = "opt_grouplist_" + type.Name + "_" + orgid.ToString();
                        // The index hash, one per type and organization, maps each group value to
                        // its list key.
                        await CsRedisManager.GetClient().HSetAsync(groupkeys, datakey, keys);
                    }
                }
                else
                {
                    list = GetEntities<T>(null, tmpFilter).ToList();
                    await CsRedisManager.StringSetAsync(keys, list);
                    // For ungrouped types, the org-wide hash "opt_list_orgId" maps the type name
                    // to the list key.
                    await CsRedisManager.GetClient().HSetAsync("opt_list_" + orgid.ToString(), type.Name, keys);
                }
                return list;
            }
        }


        /// <summary>
        /// Mirrors one entity change into Redis. Add, Update and any other handle value write the
        /// entity, and Delete removes it. In each case the list cache for its group or organization
        /// is then cleared. Async calls are blocked on with Wait.
        /// </summary>
        private void SetRedis<T>(T entity, RedisHanddle handle) where T : MesEntityBase, new()
        {
            if (ConfigurationManager.IsRedis == false)
            {
                return;
            }
            try
            {
                RedisClass redisClass = CsRedisHelper<T>.GetRedisClass();
                if (redisClass != null)
                {
                    Type type = typeof(T);
                    string classKey = "{" + type.Name + "}";
                    //如果keys不为空，以后多组件拼接
                    if (!redisClass.DicKeys.Any())
                    {
                        // With no configured key properties, ID becomes the only key. The entry is
                        // added to the RedisClass returned above.
                        redisClass.DicKeys.Add("ID", "GUID");
                    }
                    var keyParams = redisClass.DicKeys.Distinct();
                    ///{ T}_ definecode_ ORG
                    foreach (var item in keyParams)
                    {
                        // Each key property gives one per-entity key: type Item with ID g and
                        // ORG_ID o gives "{Item}_g_o". A property name not found on T makes
                        // GetProperty return null, and the GetValue call then throws.
                        var defVal = type.GetProperty(item.Key).GetValue(entity);
                        var key = classKey + "_" + defVal + "_" + entity.ORG_ID.ToString();
                        if (handle == RedisHanddle.Add || handle == RedisHanddle.Update)
                        {
                            CsRedisManager.StringSetAsync(key, entity).Wait();
                        }
                        else if (handle == RedisHanddle.Delete)
                        {
                            CsRedisManager.KeyDeleteAsync(key).Wait();
                        }
                        else
                        {
                            CsRedisManager.StringSetAsync(key, entity).Wait();
                        }
                    }
                    //构建排序分组缓存
                    var groupId = redisClass.GroupName;
                    // The group's list key and the type's whole index hash are removed rather than
                    // updated, so SetRedisValue must run again to refill them.
                    if (!string.IsNullOrEmpty(groupId) && groupId != "ID")
                    {
                        // If the group property is missing on T, the null-conditional leaves an
                        // empty segment in the key.
                        string keys = "sort_" + redisClass.ClassName + "_" + type.GetProperty(groupId)?.GetValue(entity) + "_" + entity.ORG_ID.ToString();
                        //开始清短缓存
                        if (CsRedisManager.KeyExists(keys)) CsRedisManager.KeyDelete(keys);
                        //清除互联互系
                        string groupkeys = "opt_grouplist_" + type.Name + "_" + entity.ORG_ID.ToString();
                        if (CsRedisManager.KeyExists(groupkeys))
                        {
                            CsRedisManager.KeyDelete(groupkeys);
                        }
                    }
                    else
                    {
                        // For ungrouped types, removes the org list key and the type's entry in
                        // the org index hash.
                        string keys = "sort_" + redisClass.ClassName + "_" + entity.ORG_ID.ToString();
                        string orgkeys = "opt_list_" + entity.ORG_ID.ToString();
                        if (CsRedisManager.KeyExists(keys)) CsRedisManager.KeyDeleteAsync(keys).Wait();
                        if (CsRedisManager.GetClient().HExists(orgkeys, type.Name))
                        {
                            CsRedisManager.GetClient().HDelAsync(orgkeys, type.Name).Wait();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        /// <param name="selectField">多个字段如：new string[] { "DefineCode" ,"ID"}</param>
        /// <param name="queryTable">IQueryable类型</param>
        /// <returns></returns>
        private List<Object> DynamicSelect(string[] selectField, IQueryable queryTable)
        {
            // Builds a Dynamic LINQ projection string, so {"DefineCode","ID"} becomes
            // "New(DefineCode,ID)", and returns the projected rows as dynamic objects.
            string strselect = "New(";
            foreach (var item in selectField)
            {
                strselect = strselect + item + ",";
            }
            // Trim drops the trailing comma. An empty field array yields "New()".
            strselect = strselect.Trim(',');
            strselect += ")";
            return (queryTable.Select(strselect)).ToDynamicList<object>();
        }
        /// <summary>
        /// 去除有效缓存缓存key
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="entities"></param>
        private void DelRedis<T>(IEnumerable<T> entities) where T : MesEntityBase, new()
        {
            // Returns early without Redis or with null or empty input, which also keeps the
            // FirstOrDefault calls below from returning null.
            if (ConfigurationManager.IsRedis == false || entities == null || entities.Any() == false) return;
            try
            {
                RedisClass redisClass = CsRedisHelper<T>.GetRedisClass();
                if (redisClass != null)
                {
                    Type type = typeof(T);
                    string classKey = "{" + type.Name + "}";
                    //如果keys不为空，以后多组件拼接
                    if (!redisClass.DicKeys.Any())
                    {
                        redisClass.DicKeys.Add("ID", "GUID");
                    }
                    var keyParams = redisClass.DicKeys.Distinct();
                    // Projects only the key properties of each entity, so key values are read from
                    // the projected type instead of T.
                    var groupParam = DynamicSelect(keyParams.Select(i => i.Key).ToArray(), entities.AsQueryable());
                    var delarr = new List<string>();
                    var firstData = groupParam.FirstOrDefault();
                    // The first row's type is used for every row because all rows share one
                    // projection type.
                    var entityType = firstData.GetType();
                    // Every key built below uses the first entity's ORG_ID.
                    var orgid = entities.FirstOrDefault().ORG_ID?.ToString();
                    foreach (var item in groupParam)
                    {
                        foreach (var item2 in keyParams)
                        {
                            delarr.Add(classKey + "_" + entityType.GetProperty(item2.Key).GetValue(item) + "_" + orgid);
                        }
                    }
                    // All per-entity keys are deleted in a single Del call.
                    CsRedisManager.GetClient().Del(delarr.ToArray());
                    var groupId = redisClass.GroupName;
                    // Grouped types lose their org index hash and a list key, and ungrouped types
                    // lose the org list key and their index entry, matching SetRedis.
                    if (!string.IsNullOrEmpty(groupId) && groupId != "ID")
                    {
                        string keys = "sort_" + redisClass.ClassName + "_" + groupId + "_" + orgid;
                        //开始清短缓存
                        if (CsRedisManager.KeyExists(keys)) CsRedisManager.KeyDelete(keys);
                        //清除互联互系
                        string groupkeys = "opt_grouplist_" + type.Name + "_" + orgid;
                        if (CsRedisManager.KeyExists(groupkeys))
                        {
                            CsRedisManager.KeyDelete(groupkeys);
                        }
                    }
                    else
                    {
                        string keys = "sort_" + redisClass.ClassName + "_" + orgid;
                        string orgkeys = "opt_list_" + orgid;
                        if (CsRedisManager.KeyExists(keys)) CsRedisManager.KeyDeleteAsync(keys).Wait();
                        if (CsRedisManager.GetClient().HExists(orgkeys, type.Name))
                        {
                            CsRedisManager.GetClient().HDelAsync(orgkeys, type.Name).Wait();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        #endregion
    }
}
