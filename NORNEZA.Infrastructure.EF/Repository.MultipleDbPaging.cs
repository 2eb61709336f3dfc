/*
 * Pages entities from every tenant database, from one chosen database, or from the repository's
 * own unit of work, depending on the page filter. In the multi-database case, each tenant
 * connection is opened in turn and the totals are summed. Rows are tagged with their encoded
 * connection and merged in memory by the first ordering key through ReOrderBy. For a nonzero
 * offset over several databases, a two-pass scheme bounds each database's query by the ordering
 * key. The public overload stores the selected fields on the filter and then hands off to another
 * GetOrderPageEntities overload.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using NORNEZA.Infrastructure.Api;
using NORNEZA.Infrastructure.Core;
using NORNEZA.Infrastructure.Utility;

namespace NORNEZA.Infrastructure.EF
{
    public partial class Repository : IRepository, IDependInject
    {
        /// <summary>
        /// Only tempStartIndex and tempPageSize drive the paging below, and a null pageFilter falls
        /// back to the repository's own unit of work.
        /// </summary>
        private PagedResultDto<T> MultiDbOrderPaged<T>(BasePageFilter pageFilter,
            int pageSize, int startIndex,
            Action<IOrderable<T>> orderBy,
            bool isTracking,
            string[] realPaths,
            Dictionary<string, DbOrder> realOrders,
            Expression<Func<T, bool>> exp,
            int tempPageSize,
            int tempStartIndex,
            List<string> selectFields) where T : MesEntityBase, new()
        {
            PagedResultDto<T> result = new PagedResultDto<T>();
            var entities = new List<T>();
            int totalCount = 0;
            if (pageFilter != null)
            {
                if (pageFilter.IsMultipleDb)
                {
                    var connStrs = GetAllDbConns();
                    int connCount = connStrs.Count;
                    // With no tenant connections, the empty result is returned with TotalCount 0
                    // and no items.
                    if (connCount == 0) return result;
                    // Merging needs an ordering key because ReOrderBy and the range filters read
                    // the first entry, so CREATE_TIME descending is used when none is given.
                    if (realOrders == null || realOrders.Any() == false)
                    {
                        realOrders = new Dictionary<string, DbOrder>();
                        realOrders.Add("CREATE_TIME", DbOrder.DESC);
                    }

                    // At offset zero, the first tempPageSize rows of each database contain the
                    // global first page, so one pass is enough; with a single database, its own
                    // paging is already exact.
                    if (connCount == 1 || tempStartIndex == 0)
                    {
                        foreach (var conn in connStrs)
                        {
                            using (EfDbContext uow = new EfDbContext(conn))
                            {
                                var temResult = uow.GetOrderPageEntities(exp, realOrders,
                                    selectFields?.ToArray(), tempPageSize,
                                    tempStartIndex, null, isTracking, realPaths);
                                // TotalCount is summed over all databases, so it counts every
                                // matching row regardless of paging.
                                totalCount += temResult.TotalCount;
                                if (temResult.Items.Any())
                                {
                                    //将租户库链接转成GUID明文存储
                                    string dbConn = TenantInfoMiddleware.EnDbConn(conn);
                                    // Each returned row records, in encoded form, the tenant
                                    // database it came from.
                                    temResult.Items.ForEach(i => i.DbConn = dbConn);
                                    entities.AddRange(temResult.Items);
                                }
                            }
                        }

                        // Example: three databases each returning 10 rows give 30 rows, and after
                        // re-sorting, Take keeps the global top 10.
                        if (connCount > 1)
                        {
                            //按条件重排序
                            entities = ReOrderBy(realOrders, entities);
                            entities = entities.Skip(tempStartIndex).Take(tempPageSize).ToList();
                        }
                    }
                    else
                    {
                        // This is the two-pass scheme for several databases and a positive offset,
                        // where each database is first paged at offset / connCount; for example,
                        // offset 30 over 3 databases starts each one at 10.
                        int downCount = tempStartIndex / connCount;
                        // Both dictionaries are keyed by position j in connStrs, so the second
                        // loop must visit connStrs in the same order.
                        Dictionary<int, List<T>> dTemRes = new Dictionary<int, List<T>>();
                        Dictionary<int, int> dTemResCount = new Dictionary<int, int>();
                        int j = 0;
                        //获取排序字段
                        var tp = typeof(T);
                        // Only the first ordering key drives the range filters, and it must name a
                        // property of T.
                        var order = realOrders.FirstOrDefault();
                        var orderPro = tp.GetProperty(order.Key);
                        var pt = orderPro.PropertyType;
                        // A nullable property type is reduced to its underlying type, so a
                        // DateTime? key is formatted like a DateTime below.
                        if (pt.FullName.Contains(typeof(Nullable).ToString()))
                        {
                            pt = Nullable.GetUnderlyingType(pt);
                        }

                        List<T> tempOrderList = new List<T>();
                        foreach (var conn in connStrs)
                        {
                            using (EfDbContext uow = new EfDbContext(conn))
                            {
                                var temResult = uow.GetOrderPageEntities(exp, realOrders,
                                    selectFields?.ToArray(),
                                    tempPageSize,
                                    downCount, null,
                                    isTracking, realPaths);
                                totalCount += temResult.TotalCount;
                                if (temResult.Items.Any())
                                {
                                    dTemRes.Add(j, temResult.Items.ToList());
                                    dTemResCount.Add(j, temResult.Items.Count());
                                    tempOrderList.AddRange(temResult.Items);
                                }
                                else
                                {
                                    dTemRes.Add(j, new List<T>());
                                    dTemResCount.Add(j, 0);
                                }
                            }

                            j++;
                        }

                        // After sorting, the first merged row holds the most extreme key of all
                        // first-pass pages (the largest for DESC, the smallest otherwise), and
                        // every database is then limited to rows not beyond it.
                        if (tempOrderList.Count > 0)
                        {
                            //对所有数据作一次排序
                            tempOrderList = ReOrderBy(realOrders, tempOrderList);
                            if (exp == null) exp = t => true;
                            var fRules = new FilterRule();
                            fRules.Field = order.Key;
                            // DateTime keys are written with microsecond digits so that the bound
                            // keeps sub-second precision.
                            if (pt.Name == "DateTime")
                            {
                                fRules.Value = ((DateTime)orderPro.GetValue(tempOrderList.FirstOrDefault()))
                                    .ToString("yyyy-MM-dd HH:mm:ss.ffffff");
                            }
                            else
                            {
                                fRules.Value = orderPro.GetValue(tempOrderList.FirstOrDefault()).ToString();
                            }

                            // For DESC the global bound is an upper limit (<=), and for any other
                            // order it is a lower limit (>=).
                            if (order.Value.ToString() == "DESC")
                            {
                                fRules.Operate = FilterOperate.LessThanOrEqual;
                            }
                            else
                            {
                                fRules.Operate = FilterOperate.GreaterThanOrEqual;
                            }

                            var tempCon = fRules.BuildExpression<T>();
                            exp = exp.And(tempCon);
                        }
                        
                        j = 0;
                        tempOrderList.Clear();
                        int whereCount = downCount * connCount;
                        foreach (var conn in connStrs)
                        {
                            // newExp restarts from the shared global bound for every database, so
                            // one database's own bound never carries into the next.
                            var newExp = exp;
                            using (EfDbContext uow = new EfDbContext(conn))
                            {
                                // A database with first-pass rows is also bounded by the key of
                                // its last first-pass row, in the direction opposite to the global
                                // bound, so the second query spans from the global first value to
                                // that row.
                                if (dTemRes[j].Count > 0)
                                {
                                    var fRules = new FilterRule();
                                    fRules.Field = order.Key;
                                    if (pt.Name == "DateTime")
                                    {
                                        fRules.Value = ((DateTime)orderPro.GetValue(dTemRes[j].LastOrDefault()))
                                            .ToString("yyyy-MM-dd HH:mm:ss.ffffff");
                                    }
                                    else
                                    {
                                        fRules.Value = orderPro.GetValue(dTemRes[j].LastOrDefault()).ToString();
                                    }

                                    if (order.Value.ToString() == "DESC")
                                    {
                                        fRules.Operate = FilterOperate.GreaterThanOrEqual;
                                    }
                                    else
                                    {
                                        fRules.Operate = FilterOperate.LessThanOrEqual;
                                    }

                                    var tempCon = fRules.BuildExpression<T>();
                                    newExp = newExp.And(tempCon);
                                }

                                // GetEntities is unpaged, so it returns every row of this database
                                // inside the bounds.
                                var temResult =
                                    uow.GetEntities(newExp, selectFields?.ToArray(), isTracking, realPaths);
                                if (temResult.Any())
                                {
                                    // Rows carry their source database, as in the one-pass branch.
                                    string dbConn = TenantInfoMiddleware.EnDbConn(conn);
                                    temResult.ForEach(i => i.DbConn = dbConn);
                                    tempOrderList.AddRange(temResult);
                                }

                                // whereCount starts as the offset covered by pass one and loses
                                // every extra row a database returned beyond its first-pass count,
                                // so it ends as the global position of the first merged row. For
                                // example, offset 30 over 3 databases returning 13, 10 and 12 rows
                                // against 10 each gives 30, 27, 27, 25.
                                whereCount -= temResult.Count() - dTemResCount[j];
                            }

                            j++;
                        }

                        //再次重排序
                        tempOrderList = ReOrderBy(realOrders, tempOrderList);
                        // Continuing the example, Skip(30 - 25) drops 5 merged rows and Take
                        // returns the page that starts at global offset 30.
                        entities = tempOrderList.Skip(tempStartIndex - whereCount).Take(tempPageSize).ToList();
                    }
                }
                else if (pageFilter.IsSpecifyDb)
                {
                    // Paging runs entirely inside the specified database; unlike the
                    // multi-database branches, orderBy is passed through and rows are not tagged
                    // with DbConn.
                    var connStr = GetSpecifyDb(pageFilter);
                    using (EfDbContext uow = new EfDbContext(connStr))
                    {
                        var temResult = uow.GetOrderPageEntities(exp, realOrders,
                            selectFields?.ToArray(), tempPageSize, tempStartIndex, orderBy, isTracking, realPaths);
                        totalCount = temResult.TotalCount;
                        if (temResult.Items.Any()) entities.AddRange(temResult.Items);
                    }
                }
                else
                {
                    // A filter that selects neither several databases nor a specified one uses the
                    // repository's own unit of work.
                    totalCount = UnitWorkOrderPaged(orderBy, isTracking, realPaths, realOrders, exp, tempPageSize,
                        tempStartIndex, selectFields, entities);
                }
            }
            else
            {
                totalCount = UnitWorkOrderPaged(orderBy, isTracking, realPaths, realOrders, exp, tempPageSize,
                    tempStartIndex, selectFields, entities);
            }

            result.Items = entities;
            result.TotalCount = totalCount;
            return result;
        }

        /// <summary>
        /// The caller's entities list is filled in place and the total count is returned, so the
        /// caller can set both parts of the result.
        /// </summary>
        private int UnitWorkOrderPaged<T>(Action<IOrderable<T>> orderBy, bool isTracking, string[] realPaths, Dictionary<string, DbOrder> realOrders, Expression<Func<T, bool>> exp,
            int tempPageSize,
            int tempStartIndex, List<string> selectFields, List<T> entities) where T : MesEntityBase, new()
        {
            var result =
                UnitOfWork.GetOrderPageEntities(exp, realOrders, selectFields?.ToArray(), tempPageSize, tempStartIndex,
                    orderBy, isTracking, realPaths);
            var totalCount = result.TotalCount;
            if (result.Items.Any())
            {
                entities.AddRange(result.Items);
            }

            return totalCount;
        }

        /// <summary>
        ///根据条件重排所有结果
        /// </summary>
        private static List<T> ReOrderBy<T>(Dictionary<string, DbOrder> realOrders, List<T> entities)
            where T : MesEntityBase, new()
        {
            // The rows are re-sorted in memory by the first ordering key only, and any further
            // keys are ignored.
            var result = entities.AsQueryable();
            //按第一条排序条件重排所有返回结果
            result = result.SetQueryableOrder(realOrders.FirstOrDefault().Key,
                realOrders.FirstOrDefault().Value.ToString(), false);
            Orderable<T> newOrderTemp = new Orderable<T>(result);
            result = newOrderTemp.Queryable;
            // The sorted rows are materialised into a new list, and the input list is not
            // reordered in place.
            entities = result.ToList();
            return entities;
        }
        
        public PagedResultDto<T> GetOrderPageEntities<T>(Expression<Func<T, bool>> expression,
            BasePageFilter pageFilter, string[] selectField, params string[] paths)
            where T : MesEntityBase, new()
        {
            // A null filter is replaced by a default one, while a supplied filter has its
            // SelectField overwritten in place before delegating.
            if (pageFilter == null) pageFilter = new BasePageFilter();
            pageFilter.SelectField = selectField;
            return this.GetOrderPageEntities(expression, pageFilter, paths);
        }
    }
}
