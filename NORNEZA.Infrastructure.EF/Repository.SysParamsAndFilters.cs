/*
 * Builds the pieces an EF query needs and the side data around it. DoGetEntityExp joins the
 * caller's predicate with a not-deleted check and with filter, permission and data-rule
 * conditions, or with a root-org check when no filter is given. It also returns the include paths
 * and sort orders for the query. GetIncludes and GetRealInclude turn include and select paths into
 * navigation paths with any Nav_SysParams segment cut off. FillGetEntitySysParam loads T_PF_PARAM
 * rows separately and puts them into Nav_SysParams properties by reflection, GetSysParams gathers
 * those rows back out of entities, and DelRedisGroup removes Redis cache keys for an entity type
 * and organisation.
 */
using NORNEZA.Infrastructure.Core;
using NORNEZA.Infrastructure.Utility;
using NORNEZA.Infrastructure.Api.Redis;
using Castle.Core.Internal;
using Microsoft.EntityFrameworkCore;
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Collections.Generic;
using NORNEZA.Infrastructure.Api;
using System.Reflection;
using AppContext = NORNEZA.Infrastructure.Api.AppContext;

namespace NORNEZA.Infrastructure.EF
{
    /// <summary>
    /// 适用于EF仓储实现
    /// </summary>
    public partial class Repository : IRepository, IDependInject
    {
        /// <summary>
        /// 删除分组的
        /// </summary>
        private void DelRedisGroup<T>(Guid orgId) where T : MesEntityBase, new()
        {
            // Nothing is touched when Redis caching is off, so callers can call this without
            // checking the setting first.
            if (!ConfigurationManager.IsRedis)
                return;
            try
            {
                // Without Redis metadata for T there is no cache key to build.
                RedisClass redisClass = CsRedisHelper<T>.GetRedisClass();
                if (redisClass != null)
                {
                    Type type = typeof(T);
                    string className = type.Name;
                    string groupName = redisClass.GroupName;
                    // A group name other than "ID" means the type is cached per group. Both its
                    // sort key and its group-list key for this organisation are deleted. For
                    // example, ClassName "T_A", group "TYPE" and an org id give
                    // "sort_T_A_TYPE_<org>". The group-list key uses type.Name, not
                    // redisClass.ClassName.
                    if (!string.IsNullOrEmpty(groupName) && groupName != "ID")
                    {
                        string sortKey = $"sort_{redisClass.ClassName}_{groupName}_{orgId.ToString()}";
                        //删除缓存的
                        if (CsRedisManager.KeyExists(sortKey))
                            CsRedisManager.KeyDelete(sortKey);
                        //删除字典
                        string key = $"opt_grouplist_{type.Name}_{orgId.ToString()}";
                        if (CsRedisManager.KeyExists(key))
                        {
                            CsRedisManager.KeyDelete(key);
                        }
                    }
                    else
                    {
                        // Ungrouped types share one hash per organisation, "opt_list_<org>", with
                        // a field per class name. Only this class's field is removed, so other
                        // types' cached lists stay.
                        string sortKey = $"sort_{redisClass.ClassName}_{orgId.ToString()}";
                        string key = $"opt_list_{orgId.ToString()}";
                        if (CsRedisManager.KeyExists(sortKey))
                            CsRedisManager.KeyDeleteAsync(sortKey).Wait();
                        if (CsRedisManager.GetClient().HExists(key, className))
                        {
                            CsRedisManager.GetClient().HDelAsync(key, new string[] { className }).Wait();
                        }
                    }
                }
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        #region 实体查询
        #region Nav导航属性处理
        /// <summary>
        /// 增强Nav对象
        /// </summary>
        public void FillGetEntitySysParam<T>(IEnumerable<T> entities, BaseFilter filter, string[] includes)
        {
            // Include paths come from both the argument and the filter. Duplicates between the two
            // sources are not removed here.
            List<string> allIncludes = new List<string>();
            if (includes != null && includes.Any())
                allIncludes.AddRange(includes);
            if (filter != null && filter.Include != null && filter.Include.Any())
                allIncludes.AddRange(filter.Include);
            // Parameters are loaded only when some include path was asked for. With no entities or
            // no paths, the entities are left as they are.
            if (entities == null || !entities.Any() || !allIncludes.Any())
                return;
            var firstEntity = entities.FirstOrDefault();
            // Only the first entity is checked. Any later element of another type turns into null
            // in the list below because of the "as" cast.
            if (!(firstEntity is MesEntityBase))
                return;
            List<MesEntityBase> mesEntityBases = new List<MesEntityBase>();
            LinqExtensions.ForEach(entities, t => mesEntityBases.Add((object)t as MesEntityBase));
            List<Guid> ids = new List<Guid>();
            //获得ID
            DoForEachEntitiesOnIncludes(mesEntityBases, null, string.Empty, allIncludes, (idPropertyInfo, obj) =>
            {
                if (obj != null)
                {
                    object idObj = idPropertyInfo.GetValue(obj);
                    if (idObj != null)
                    {
                        // The id is parsed from its string form, so its value must print as a
                        // GUID.
                        ids.Add(new Guid(idObj.ToString()));
                    }
                }
            });
            if (!ids.Any())
                return;
            // A single query fetches the parameters for all collected ids, and a null ENTITY_ID is
            // compared as Guid.Empty. Repeated ids in the list do not change the Contains result.
            List<T_PF_PARAM> sysParams = UnitOfWork.GetEntities<T_PF_PARAM>(t => ids.Contains(t.ENTITY_ID ?? Guid.Empty)).ToList();
            if (sysParams != null && sysParams.Any())
            {
                // The second pass walks the same paths again, so each object can be matched to its
                // own rows from the single result list.
                DoForEachEntitiesOnIncludes(mesEntityBases, null, string.Empty, allIncludes, (idPropertyInfo, obj) =>
                {
                    if (obj != null)
                    {
                        object idObj = idPropertyInfo.GetValue(obj);
                        if (idObj != null)
                        {
                            var id = new Guid(idObj.ToString());
                            var thisSysParams = sysParams.Where(t => t.ENTITY_ID == id).ToList();
                            if (thisSysParams != null && thisSysParams.Any())
                            {
                                // The property is set by reflection because obj is untyped here.
                                // Objects with no Nav_SysParams property, or with no matching
                                // rows, keep their current value.
                                var prop = obj.GetType().GetProperty("Nav_SysParams");
                                if (prop != null)
                                    prop.SetValue(obj, thisSysParams);
                            }
                        }
                    }
                });
            }
        }
        #endregion

        #region 关联子实体获取
        /// <summary>
        /// Returns the T_PF_PARAM rows that belong to the given entities, or null when there are no
        /// entities.
        /// </summary>
        private List<T_PF_PARAM> GetSysParams<T>(IEnumerable<T> entities, bool isDelete = false) where T : MesEntityBase, new()
        {
            if (entities == null || !entities.Any())
                return null;
            T firstEntity = entities.FirstOrDefault();
            if (firstEntity == null)
                return null;
            // For deletes, the stored rows are looked up by entity ID. If none exist, the method
            // falls through and uses the rows carried in Nav_SysParams instead.
            if (isDelete)
            {
                List<Guid> ids = entities.Select(t => new Guid(t.ID.ToString())).ToList();
                var list = UnitOfWork.GetEntities<T_PF_PARAM>(t => ids.Contains(t.ENTITY_ID ?? Guid.Empty)).ToList();
                if (list.Any())
                    return list;
            }
            List<T_PF_PARAM> allList = new List<T_PF_PARAM>();
            foreach (T item in entities)
            {
                if (item.Nav_SysParams != null && item.Nav_SysParams.Any())
                {
                    allList.AddRange(item.Nav_SysParams);
                    // Copies each owner's IS_DELETED flag onto the VIR_IS_DELETED of its
                    // parameters before they are handed back.
                    item.Nav_SysParams.ForEach(t => t.VIR_IS_DELETED = item.IS_DELETED);
                    // Clearing the navigation means the entity no longer holds the rows. The
                    // caller gets them only through the returned list.
                    item.Nav_SysParams = null;
                }
            }
            // This is an empty list, not null, when entities exist but none carry parameters.
            return allList;
        }

        /// <summary>
        /// 得到真实的路径
        /// </summary>
        private string GetRealInclude(string p)
        {
            // A path made only of whitespace trims to "" and is returned as empty.
            if (!string.IsNullOrEmpty(p))
                p = p.Trim();
            if (string.IsNullOrEmpty(p))
                return p;
            // Example: "Nav_Order.Nav_SysParams" finds the segment at index 10, and Substring(0,
            // 9) gives "Nav_Order". The "- 1" drops the dot, and anything after the segment is
            // dropped too. A path that starts with Nav_SysParams gives "".
            int index = p.IndexOf("Nav_SysParams", StringComparison.OrdinalIgnoreCase);
            if (index > -1)
            {
                if (index > 0)
                    return p.Substring(0, index - 1);
                else
                    return string.Empty;
            }
            else
                return p;
        }

        /// <summary>
        /// 构建需要获得的euqal Nav
        /// </summary>
        private string[] GetIncludes(BaseFilter baseFilter, params string[] paths)
        {
            // The dictionary works as a set, so each resolved path is kept once across all three
            // sources.
            Dictionary<string, byte> dict = new Dictionary<string, byte>();
            if (paths != null)
            {
                foreach (var ipath in paths)
                {
                    var rpath = GetRealInclude(ipath);
                    if (!string.IsNullOrEmpty(rpath) && !dict.ContainsKey(rpath))
                        dict[rpath] = 0;
                }
            }
            if (baseFilter != null && baseFilter.Include != null)
            {
                foreach (var ipath in baseFilter.Include)
                {
                    var rpath = GetRealInclude(ipath);
                    if (!string.IsNullOrEmpty(rpath) && !dict.ContainsKey(rpath))
                        dict[rpath] = 0;
                }
                // A dotted select field implies a navigation: "Nav_User.Nav_Dept.NAME" adds
                // "Nav_User.Nav_Dept". A field that starts with a dot fails the "> 0" test and is
                // skipped. Select fields are read only when the filter has an Include list.
                foreach (var ipath in baseFilter.SelectField.Where(i => i.IndexOf(".") > 0))
                {
                    int findex = ipath.LastIndexOf(".");
                    var fpath = GetRealInclude(ipath.Substring(0, findex));
                    if (!string.IsNullOrEmpty(fpath) && !dict.ContainsKey(fpath))
                        dict[fpath] = 0;
                }
            }
            // Returns null rather than an empty array when no path remains. DoGetEntityExp tests
            // for null before it appends lastNav.
            if (dict.Any())
                return dict.Keys.ToArray();
            else
                return null;
        }

        #region 获取过滤器表达式及其他方法
        /// <summary>
        /// 得到表达式
        /// </summary>
        private Expression<Func<T, bool>> DoGetEntityExp<T>(Expression<Func<T, bool>> expression, BaseFilter parmFilter,
            string[] paths, IDictionary<string, string> orders, out Expression<Func<T, bool>> orgExpression, out string[] realPaths, out Dictionary<string,
            DbOrder> realOrders, bool appendDataNav) where T : MesEntityBase, new()
        {
            BaseFilter baseFilter;
            string lastNav;
            ParameterExpression parameter;
            // orgExpression starts as an always-true predicate. It is then replaced by
            // GetPermissionExpression, or narrowed to the root org below.
            orgExpression = Expression.Lambda<Func<T, bool>>(Expression.Constant(true, typeof(bool)), new ParameterExpression[]
            {
                Expression.Parameter(typeof(T), "t")
            });
            baseFilter = parmFilter;
            parameter = Expression.Parameter(typeof(T), "t");
            // Soft-deleted rows are always excluded, whether or not a predicate was passed in.
            if (expression == null)
            {
                expression = Expression.Lambda<Func<T, bool>>(Expression.Not(Expression.Property(parameter, typeof(EntityBase<Guid>).GetMethod("get_IS_DELETED"))), new ParameterExpression[]
                {
                    parameter
                });
            }
            else
            {
                expression = expression.And(Expression.Lambda<Func<T, bool>>(Expression.Not(Expression.Property(parameter, typeof(EntityBase<Guid>).GetMethod("get_IS_DELETED"))), new ParameterExpression[]
                {
                    parameter
                }));
            }
            lastNav = "";
            if (baseFilter != null)
            {
                // The permission predicate, when there is one, is added with AND. Its out value
                // becomes the org-only predicate returned to the caller.
                Expression<Func<T, bool>> permissionExpression = GetPermissionExpression<T>(baseFilter, out orgExpression);
                if (permissionExpression != null)
                {
                    expression = expression.And(permissionExpression);
                }
                expression = expression.And(baseFilter.BuildExpression<T>(UnitOfWork));

                //数据授权
                Type type = typeof(T);
                #region 处理授权
                // Data rules apply only to types marked with DataRuleFieldAttribute, and only when
                // the filter does not ask to skip them.
                DataRuleFieldAttribute rule = type.GetAttribute<DataRuleFieldAttribute>();
                if (rule != null && !parmFilter.IgnoreDataRule)
                {
                    FilterRule filterRule;

                    // A null Guid? is the comparison value for the "no related record" rules built
                    // below.
                    System.Nullable<Guid> isNullTable = default(System.Nullable<Guid>);
                    BaseFilter dataRuleFilter = new BaseFilter();
                    FilterGroup group = new FilterGroup();
                    // The group is OR-ed: a row passes if any rule in it matches. Rows with a null
                    // key along the path therefore pass alongside rows with an allowed value.
                    group.IsAnd = false;
                    dataRuleFilter.FilterGroup.Groups.Add(group);
                    string[] propertyList = rule.FileName.Split('.');
                    Type currentType = type;
                    string prefixPath = "";
                    // For example, FileName "Nav_Dept.ID" sets lastNav to "Nav_Dept". That path is
                    // later added to realPaths, so the rule's navigation is loaded with the query.
                    if (appendDataNav)
                    {
                        int lastIndex2;
                        lastIndex2 = rule.FileName.LastIndexOf('.');
                        if (lastIndex2 > 0)
                        {
                            lastNav = rule.FileName.Substring(0, lastIndex2);
                        }
                    }

                    // Walks the dotted rule path one property at a time, moving currentType to
                    // each property's type.
                    foreach (string strProperty in propertyList)
                    {
                        var property = currentType.GetProperty(strProperty);
                        Type childRuleType = property.PropertyType;
                        if (property.Name.StartsWith("Nav_"))
                        {
                            // For a navigation property, the foreign key column behind it is found
                            // from the EF model by the navigation's name.
                            List<EFModelForeignKey> foreignKeyName = UnitOfWork.GetModelForeignKey(currentType.Name);
                            //找出外键
                            var foreignKey = foreignKeyName.FirstOrDefault(t => t.Name.Equals(property.Name));
                            if (foreignKey != null)
                            {
                                PropertyInfo column = currentType.GetProperty(foreignKey.ForeignFieldName);
                                //可空的GUID
                                if (column != null && column.PropertyType.IsNullableType())
                                {

                                    FilterRule rule2 = new FilterRule();
                                    rule2.Field = prefixPath + column.Name;
                                    rule2.Operate = FilterOperate.Equal;
                                    // If the foreign key column is nullable, a "column equals
                                    // null" rule lets rows with no related record through.
                                    rule2.Value = isNullTable;
                                    group.Rules.Add(rule2);
                                }
                            }

                        }
                        else
                        {
                            if (property.PropertyType.IsNullableType())
                            {
                                filterRule = new FilterRule();
                                filterRule.Field = prefixPath + property.Name;
                                filterRule.Operate = FilterOperate.Equal;
                                filterRule.Value = isNullTable;
                                group.Rules.Add(filterRule);
                            }
                        }
                        // The prefix grows with each step, for example "" then "Nav_Dept." then
                        // "Nav_Dept.ID.", so later rules name the full path from T.
                        prefixPath = prefixPath + property.Name + ".";
                        currentType = childRuleType;
                    }

                    if (baseFilter.DataRule.Any())
                    {
                        // Each allowed value becomes an "equals" rule on the full rule path,
                        // inside the same OR group.
                        foreach (string id in baseFilter.DataRule)
                        {
                            FilterRule rule3 = new FilterRule();
                            rule3.Field = rule.FileName;
                            rule3.Operate = FilterOperate.Equal;
                            rule3.Value = id;
                            group.Rules.Add(rule3);
                        }
                        expression = expression.And(dataRuleFilter.BuildExpression<T>(UnitOfWork));

                    }
                    else
                    {
                        // With data rules in force but no allowed values, a constant false is
                        // added and the query returns no rows. The null rules built above are not
                        // applied in this case.
                        expression = expression.And(Expression.Lambda<Func<T, bool>>(Expression.Constant(false, typeof(bool)), new ParameterExpression[]
                        {
                            Expression.Parameter(typeof(T), "t")
                        }));
                    }
                }
                #endregion
            }
            else
            {
                // With no filter, rows are limited to the current session's root organisation, but
                // only when a session with a RootOrgId exists.
                if (AppContext.CurrentSession?.RootOrgId != null)
                {
                    parameter = Expression.Parameter(typeof(T), "t");
                    // The session property is read inside the expression tree. Its value is taken
                    // when the query is evaluated, not copied in when the expression is built.
                    expression = expression.And(Expression.Lambda<Func<T, bool>>(Expression.Equal(Expression.Property(parameter, typeof(EntityBase<Guid>).GetMethod("get_ORG_ID")), Expression.Property(Expression.Property(null, typeof(AppContext).GetMethod("get_CurrentSession")), typeof(ISession).GetMethod("get_RootOrgId")), false, typeof(Guid).GetMethod("op_Equality")), new ParameterExpression[]
                    {
                        parameter
                    }));
                    parameter = Expression.Parameter(typeof(T), "t");
                    // The same org condition is added to orgExpression, so both outputs share the
                    // org limit.
                    orgExpression = orgExpression.And(Expression.Lambda<Func<T, bool>>(Expression.Equal(Expression.Property(parameter, typeof(EntityBase<Guid>).GetMethod("get_ORG_ID")), Expression.Property(Expression.Property(null, typeof(AppContext).GetMethod("get_CurrentSession")), typeof(ISession).GetMethod("get_RootOrgId")), false, typeof(Guid).GetMethod("op_Equality")), new ParameterExpression[]
                    {
                        parameter
                    }));
                }
            }
            realPaths = GetIncludes(baseFilter, paths);
            if (!string.IsNullOrEmpty(lastNav))
            {
                if (realPaths == null)
                    realPaths = new string[] { lastNav };
                else
                    realPaths = realPaths.Append(lastNav).ToArray();
            }
            // Orders are filled in order: filter.Sort, then filter.Orders, then the orders
            // argument. A later entry with the same field overwrites an earlier one, so the
            // argument wins.
            realOrders = new Dictionary<string, DbOrder>();
            if (baseFilter != null)
            {
                if (!string.IsNullOrEmpty(baseFilter.Sort))
                {
                    realOrders[baseFilter.Sort] = baseFilter.Order;
                }
                if (baseFilter.Orders != null && baseFilter.Orders.Any<DataOrder>())
                {
                    foreach (var dataOrder in baseFilter.Orders)
                    {
                        realOrders[dataOrder.Field] = dataOrder.Order;
                    }
                }
            }

            if (orders != null && orders.Any<KeyValuePair<string, string>>())
            {
                foreach (KeyValuePair<string, string> keyValue in orders)
                {
                    DbOrder order = DbOrder.ASC;
                    // Only the exact, case-sensitive value "DESC" sorts descending. "desc" or any
                    // other value gives ascending.
                    if (keyValue.Value == "DESC")
                    {
                        order = DbOrder.DESC;
                    }
                    realOrders[keyValue.Key] = order;
                }
            }

            return expression;
        }
        #endregion
        #endregion
        #endregion
    }
}
