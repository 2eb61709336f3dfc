/*
 * Loads entities of type T from the Redis-backed store, fills their navigation properties from the
 * same store, then filters and sorts the result in memory. When Redis is off, the query goes to
 * the database through GetOrderEntities instead. Each include path is walked one segment at a
 * time: all entities of the navigation type are loaded through GetEntitiesByRedis, and each one is
 * matched to its parent by foreign-key value. The predicate and the sort are applied only after
 * all navigations are filled, so they see the loaded navigation data.
 */
#define INFO
#define OracleDA
#define MysqlDA

#pragma warning disable CS0169
#pragma warning disable CS0109
using NORNEZA.Infrastructure.Api;
using NORNEZA.Infrastructure.Core;
using NORNEZA.Infrastructure.Core.Extensions;
using NORNEZA.Infrastructure.Core.Refctor;
using NORNEZA.Infrastructure.Utility;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Linq.Expressions;
using System.Reflection;
using System.Threading.Tasks;
using Castle.Components.DictionaryAdapter.Xml;

// ReSharper disable once CheckNamespace
namespace NORNEZA.Infrastructure.EF
{
    /// <summary>
    ///     仓储
    /// </summary>
    public partial class Repository : IRepository, IDependInject
    {



        /// <summary>
        /// Returns the Redis list narrowed by expression and filter, with the entities named by
        /// paths attached. An empty or null Redis result is returned as is.
        /// </summary>
        public async Task<List<T>> GetEntitiesTableByRedis<T>(Expression<Func<T, bool>> expression,BaseFilter filter, params string[] paths)
          where T : MesEntityBase, new()
        {
            // Clears any field projection, so each cached entity keeps every property that the
            // navigation matching and the predicate read.
            filter.SelectField = new string[] { };
            var realOrgId = NORNEZA.Infrastructure.Api.AppContext.CurrentSession?.RootOrgId ?? filter.GetOrgId();
            if (!ConfigurationManager.IsRedis)
            {
                // Entities are tracked unless the filter explicitly sets IsNoTranking to true.
                return GetOrderEntities(expression, filter, filter?.IsNoTranking != true, paths).ToList();
            }
            string[] realPaths = null;
            Dictionary<string, DbOrder> realOrders = null;
            Expression<Func<T, bool>> orgExpression = null;
            // Builds the combined predicate and sends back the resolved include paths through
            // realPaths, which drive the navigation loop below.
            Expression<Func<T, bool>> exp = DoGetEntityExp(expression, filter, paths, null, out orgExpression, out realPaths, out realOrders, true);
            var list = await GetEntitiesByRedis<T>(filter);
            if (list == null || !list.Any()) return list;
            if (realPaths != null && realPaths.Any())
            {
                // Maps each walked path to the entities loaded at that level. "." holds the root
                // list, "./Order" the orders matched to it, "./Order/Lines" the lines matched to
                // those orders.
                Hashtable hasDataList = new Hashtable();
                hasDataList["."] = list;
                foreach (string path in realPaths)
                {
                    // A path such as "Order.Lines" is split into segments, and each segment
                    // resolves against the type reached by the one before it.
                    string[] splitPaths = path.Split('.').ToArray();
                    Type type = typeof(T);
                    List<string> hasDealNavPath = new List<string>();
                    string currentPath = ".";
                    bool isICollection = false;
                    foreach (string spath in splitPaths)
                    {
                        // If an earlier segment matched nothing, nothing is stored for this key,
                        // so the rest of the path is dropped.
                        dynamic currentList = hasDataList[currentPath];
                        if (currentList == null)
                        {
                            break;
                        }
                        // Skips a segment name already handled in this path. currentPath then
                        // stays where it was.
                        if (!hasDealNavPath.Contains(spath))
                        {
                            PropertyInfo navProp = null;
                            PropertyInfo idProp = null;
                            PropertyInfo[] fieldInfos = type.GetProperties();
                            Type theType = type;

                            foreach (PropertyInfo p in fieldInfos)
                            {
                                if (p.Name == spath)
                                {
                                    navProp = p;
                                    type = p.PropertyType;
                                    isICollection = false;
                                    //外键属性
                                    var foreignKey = UnitOfWork.GetModelForeignKey(theType.Name, spath);
                                    // For a collection, the foreign key is read from the element
                                    // type, found by its full name, because each child points back
                                    // to its parent.
                                    if (typeof(IEnumerable).IsAssignableFrom(type))
                                    {
                                        isICollection = true;
                                        var genericTypeFullName = type.GenericTypeArguments[0].FullName;
                                        type = genericTypeFullName.FindTypeInCurrentDomain();
                                        idProp = type.GetProperty(foreignKey.ForeignFieldName);
                                        break;
                                    }
                                    // For a single reference, the foreign key sits on the owning
                                    // type and holds the ID of the related entity.
                                    idProp = theType.GetProperty(foreignKey.ForeignFieldName);
                                    break;
                                }
                            }
                            // Stops this path when no property has the segment's name or the
                            // foreign-key property cannot be found.
                            if (navProp != null && idProp != null)
                            {
                                // GetEntitiesByRedis is generic, so it is called through
                                // reflection with the runtime navigation type. The task's Result
                                // is read after it is awaited.
                                var methodInfo = (Task)GetType().GetMethod("GetEntitiesByRedis", new Type[] { typeof(BaseFilter) }).MakeGenericMethod(type).Invoke(this, new object[] { filter });
                                await methodInfo;
                                dynamic navLists = methodInfo.GetType().GetProperty("Result").GetValue(methodInfo);
                                List<object> navList = new List<object>();
                                // navList collects every matched child, so the next segment starts
                                // from these entities and not from the whole loaded set.
                                currentPath = currentPath + "/" + navProp.Name;
                                hasDataList[currentPath] = navList;
                                foreach (dynamic t in currentList)
                                {
                                    if (!isICollection)
                                    {
                                        // For a reference, matching compares strings: a parent
                                        // with OrderID 5 gets the loaded entity whose ID converts
                                        // to "5". Only the first match is kept.
                                        var navId = t.GetType().GetProperty(idProp.Name).GetValue(t)?.ToString();
                                        foreach (dynamic s in navLists)
                                        {
                                            if (s.ID.ToString() == navId)
                                            {
                                                navList.Add(s);
                                                t.GetType().GetProperty(navProp.Name).SetValue(t, s);
                                                break;
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // For a collection, every loaded child whose foreign key
                                        // equals the parent's ID is added to a fresh list. That
                                        // list replaces the property even when it stays empty.
                                        object id = t.ID;
                                        dynamic colNavList = type.GetListObject();
                                        foreach (dynamic s in navLists)
                                        {
                                            if (s.GetType().GetProperty(idProp.Name).GetValue(s)?.ToString()== id.ToString())
                                            {
                                                MethodInfo methodInfos = colNavList.GetType().GetMethod("Add");
                                                methodInfos.Invoke(colNavList, new object[] { s });
                                                navList.Add(s);
                                            }
                                        }
                                        t.GetType().GetProperty(navProp.Name).SetValue(t, colNavList);
                                    }
                                }
                            }
                            else
                            {
                                break;
                            }
                            hasDealNavPath.Add(spath);
                            navProp = null;
                            idProp = null;
                        }
                    }
                }
            }
            if (exp != null)
            {
                // The compiled predicate runs in memory after navigation loading, so it can test
                // navigation properties.
                list = list.Where(exp.Compile()).ToList();
            }

            // Sorts by the property named in filter.Sort, ascending only for DbOrder.ASC and
            // descending otherwise.
            if (!string.IsNullOrEmpty(filter.Sort))
            {
                if (filter.Order == DbOrder.ASC)
                {
                    var query = list.AsQueryable().OrderByName(filter.Sort, false);
                    list = query.ToList();
                }
                else
                {
                    var query = list.AsQueryable().OrderByName(filter.Sort, true);
                    list = query.ToList();
                }
            }
            return list;
        }

    }
}
