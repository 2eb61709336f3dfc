/*
 * Loads single entities, lists and parent-child trees for the repository. Each list or
 * single-entity query first copies the session data rule into the filter when the filter has none.
 * It then builds one predicate with DoGetEntityExp and widens any select-field list with foreign
 * keys and ID. Next it picks a source: each connection from GetAllDbConns, one specified
 * connection, or the shared UnitOfWork. Rows read through a per-connection EfDbContext in the
 * multi-database branches carry the encrypted connection string in DbConn. FillGetEntitySysParam
 * runs on loaded rows, and when fields were selected, NavigationDeal loads the navigations those
 * fields name; GetTree walks PARENT_ID links downward one level per query.
 */
using NORNEZA.Infrastructure.Api;
using NORNEZA.Infrastructure.Core;
using NORNEZA.Infrastructure.Utility;
using Castle.Core;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Diagnostics.CodeAnalysis;
using AppContext = NORNEZA.Infrastructure.Api.AppContext;

namespace NORNEZA.Infrastructure.EF
{
    public partial class Repository : IRepository, IDependInject
    {
        /// <summary>
        /// Passes a null filter, so no data rule is copied, tracking stays on and the query always
        /// goes through UnitOfWork.
        /// </summary>
        public T GetEntity<T>(Guid id, params string[] paths) where T : MesEntityBase, new()
        {
            return this.GetEntity<T>(t => t.ID == id, null, paths);
        }

        public T GetEntity<T>(Expression<Func<T, bool>> expression, BaseFilter filter,
                            params string[] paths) where T : MesEntityBase, new()
        {
            // Tracking is turned off only when the filter exists and IsNoTranking is true; a null
            // filter means a tracked query.
            return GetEntity(expression, filter, filter?.IsNoTranking == true ? false : true, paths);
        }
        public T GetEntity<T>(Expression<Func<T, bool>> expression, BaseFilter filter, bool isTracking = true,
                            params string[] paths) where T : MesEntityBase, new()
        {

            // The session rule is copied only when the filter is present, does not ignore data
            // rules and has an empty DataRule list, so a rule already on the filter is kept. It
            // must happen before DoGetEntityExp, which receives this filter.
            if (filter != null && AppContext.CurrentSession?.DataRule != null && !filter.IgnoreDataRule && !filter.DataRule.Any())
            {
                filter.DataRule = AppContext.CurrentSession.DataRule;
            }

            string[] realPaths = null;
            Dictionary<string, DbOrder> orderFields = null;
            // DoGetEntityExp merges the caller's predicate, the filter and the paths into one
            // expression and returns the resolved include paths and ordering; its first out value
            // is discarded.
            var exp = DoGetEntityExp(expression, filter, paths, null, out _, out realPaths, out orderFields, false);

            var selectFields = new List<string>();
            T entity = null;
            // Projection applies only when the filter names fields; AppendSelectedField then adds
            // the foreign-key columns and ID that later navigation loading needs.
            if (filter != null && filter.SelectField != null && filter.SelectField.Any())
            {
                selectFields = filter.SelectField.ToList();
                AppendSelectedField<T>(selectFields);
            }

            if (filter != null)
            {
                if (filter.IsMultipleDb)
                {
                    // Connections are tried in order and the loop stops at the first one that
                    // returns a row, so later databases are not queried. The winning connection
                    // string is stored on the entity in encrypted form.
                    var dbConns = GetAllDbConns();
                    foreach (var dbConn in dbConns)
                    {
                        using (var efDbContext = new EfDbContext(dbConn))
                        {
                            entity = efDbContext.GetEntity(exp, orderFields, selectFields.ToArray(), isTracking, realPaths);
                            if (entity != null)
                            {
                                string dbEncryptConn = TenantInfoMiddleware.EnDbConn(dbConn);
                                entity.DbConn = dbEncryptConn;
                                break;
                            }
                        }
                    }
                }
                else if (filter.IsSpecifyDb)
                {
                    var dbConn = GetSpecifyDb(filter);
                    using (var efDbContext = new EfDbContext(dbConn))
                    {
                        entity = efDbContext.GetEntity(exp, orderFields, selectFields.ToArray(), isTracking, realPaths);
                        if (entity != null)
                        {
                            // Here DbConn is set to the filter's SpecifyDbConn value as given,
                            // without passing through EnDbConn.
                            entity.DbConn = filter.SpecifyDbConn;
                        }
                    }
                }
                else
                {
                    // 生成 EF查询条件
                    entity = UnitOfWork.GetEntity(exp, orderFields, selectFields.ToArray(), isTracking, realPaths);
                }
            }
            else
            {
                // 生成 EF查询条件
                entity = UnitOfWork.GetEntity(exp, orderFields, selectFields.ToArray(), isTracking, realPaths);
            }

            if (entity != null)
            {
                // Wrapping the single result in a list lets it share the list-based helpers used
                // by GetEntities.
                var lstEntity = new List<T>();
                lstEntity.Add(entity);
                FillGetEntitySysParam(lstEntity, filter, paths);
                // selectFields is only filled when filter is non-null, so reaching this block
                // means filter can be dereferenced.
                if (selectFields != null && selectFields.Any())
                {
                    // Adds the parent path of each dotted select field so NavigationDeal loads
                    // those navigations too.
                    realPaths = SelectFieldInclude(realPaths, selectFields);
                    NavigationDeal(realPaths, lstEntity, selectFields.ToArray(), filter.DataRule.ToArray(),
                        filter.OrgRule, filter.OrgId, filter.IgnoreOrgRule, filter.IgnoreDataRule, isTracking, filter.IsMultipleDb, filter.IsSpecifyDb, filter.SpecifyDbConn);
                }
            }

            return entity;
        }




        public IEnumerable<T> GetEntities<T>(Expression<Func<T, bool>> expression, BaseFilter filter,
                            params string[] paths) where T : MesEntityBase, new()

        {
            // Same tracking rule as the single-entity overload: off only when IsNoTranking is
            // true.
            return GetEntities(expression, filter, filter?.IsNoTranking == true ? false : true, paths);
        }

        public IEnumerable<T> GetEntities<T>(Expression<Func<T, bool>> expression, bool isTracking = true,
                            params string[] paths) where T : MesEntityBase, new()
        {
            // The explicit null filter means no data rule, no projection and a query through
            // UnitOfWork.
            return GetEntities(expression, (BaseFilter)null, isTracking, paths);
        }

        private IEnumerable<T> GetEntities<T>(BaseFilter filter) where T : MesEntityBase, new()
        {
            // Loads with only the filter's conditions; the null expression is passed to
            // DoGetEntityExp like any caller predicate.
            return GetEntities((Expression<Func<T, bool>>)null, filter);
        }

        public IEnumerable<T> GetEntities<T>(Expression<Func<T, bool>> expression, BaseFilter filter, bool isTracking = true,
                            params string[] paths) where T : MesEntityBase, new()
        {
            // As in GetEntity, the session rule is copied before the expression is built.
            if (filter != null && AppContext.CurrentSession?.DataRule != null && !filter.IgnoreDataRule && !filter.DataRule.Any())
            {
                filter.DataRule = AppContext.CurrentSession.DataRule;
            }
            string[] realPaths = null;
            Dictionary<string, DbOrder> orderFields = null;
            var exp = DoGetEntityExp(expression, filter, paths, null, out _, out realPaths, out orderFields, false);

            var selectFields = new List<string>();
            if (filter != null && filter.SelectField != null && filter.SelectField.Any())
            {
                selectFields = filter.SelectField.ToList();

                AppendSelectedField<T>(selectFields);
            }


            List<T> lstEntity = new List<T>();

            if (filter != null)
            {
                if (filter.IsMultipleDb)
                {
                    // Unlike GetEntity, every connection is queried and all matches are
                    // concatenated, each batch tagged with its own encrypted connection string.
                    var dbConns = GetAllDbConns();
                    foreach (var dbConn in dbConns)
                    {
                        using (var efDbContext = new EfDbContext(dbConn))
                        {
                            var entity = efDbContext.GetEntities(exp, selectFields.ToArray(), isTracking, realPaths);
                            if (entity.Any())
                            {
                                string dbEncryptConn = TenantInfoMiddleware.EnDbConn(dbConn);
                                entity.ForEach(i => i.DbConn = dbEncryptConn);
                                lstEntity.AddRange(entity);
                            }
                        }
                    }
                }
                else if (filter.IsSpecifyDb)
                {
                    var dbConn = GetSpecifyDb(filter);
                    using (var efDbContext = new EfDbContext(dbConn))
                    {
                        lstEntity = efDbContext.GetEntities(exp, selectFields.ToArray(), isTracking, realPaths).ToList();
                    }
                }
                else
                {
                    // 生成 EF查询条件
                    lstEntity = UnitOfWork.GetEntities(exp, selectFields.ToArray(), isTracking, realPaths).ToList();
                }
            }
            else
            {
                // 生成 EF查询条件
                lstEntity = UnitOfWork.GetEntities(exp, selectFields.ToArray(), isTracking, realPaths).ToList();
            }

            // FillGetEntitySysParam is skipped for an empty result.
            if (lstEntity != null && lstEntity.Any())
                FillGetEntitySysParam(lstEntity, filter, paths);

            // As in GetEntity, a non-empty selectFields implies a non-null filter. This block runs
            // even when no rows were found.
            if (selectFields != null && selectFields.Any())
            {
                realPaths = SelectFieldInclude(realPaths, selectFields);
                NavigationDeal(realPaths, lstEntity, selectFields.ToArray(), filter.DataRule.ToArray(),
                    filter.OrgRule, filter.OrgId, filter.IgnoreOrgRule, filter.IgnoreDataRule, isTracking, filter.IsMultipleDb, filter.IsSpecifyDb, filter.SpecifyDbConn);
            }


            return lstEntity;
        }

        /// <summary>
        /// Returns the existing paths plus the prefix before the last dot of each dotted field,
        /// without duplicates; a null realPaths is treated as empty. Example: realPaths ["Lines"]
        /// with fields "Name" and "Order.Customer.Code" gives ["Lines", "Order.Customer"]. A field
        /// starting with a dot is skipped because IndexOf must be above zero.
        /// </summary>
        private static string[] SelectFieldInclude(string[] realPaths, List<string> selectFields)
        {
            var tmpPaths = new List<string>();
            if (realPaths != null)
            {
                tmpPaths = new List<string>(realPaths);
            }
            foreach (var f in selectFields)
            {
                if (f.IndexOf(".") > 0)
                {
                    var idx = f.LastIndexOf(".");
                    var path = f.Substring(0, idx);
                    if (!tmpPaths.Contains(path))
                    {
                        tmpPaths.Add(path);
                    }
                }
            }
            realPaths = tmpPaths.ToArray();
            return realPaths;
        }

        public IEnumerable<T> GetOrderEntities<T>(Expression<Func<T, bool>> expression, BaseFilter filter,
                            params string[] paths) where T : MesEntityBase, new()
        {
            // Forwards to the GetOrderEntities overload with no extra ordering dictionary and the
            // same tracking rule as GetEntities.
            return GetOrderEntities(expression, filter, (Dictionary<string, string>)null, filter?.IsNoTranking == true ? false : true, paths);
        }

        #region GetTree

        //按照PARENT_ID关系获取树结构
        public IEnumerable<T> GetTree<T>(string id, bool containCurrent = true, BaseFilter filter = null,
                                                           params string[] paths) where T : TreeEntityBase<T>, new()
        {
            // The Guid constructor throws for a null or malformed id before any query runs.
            var gid = new Guid(id);
            var guidList = new List<Guid>();
            var allList = new List<T>();
            guidList.Add(gid);
            // With containCurrent false the root row is not added, but its ID stays in guidList,
            // so its descendants are still returned.
            if (containCurrent)
            {
                if (filter != null)
                {
                    if (filter.IsMultipleDb)
                    {
                        var dbConns = GetAllDbConns();
                        foreach (var dbConn in dbConns)
                        {
                            using (var efDbContext = new EfDbContext(dbConn))
                            {
                                // This EfDbContext overload takes select fields and paths only, so
                                // the filter's data rule and tracking flag are not applied to the
                                // root lookup.
                                var entity = efDbContext.GetEntity((Expression<Func<T, bool>>)(i => i.ID == gid), filter.SelectField?.ToArray(), paths);
                                if (entity != null)
                                {
                                    allList.Add(entity);
                                    string dbEncryptConn = TenantInfoMiddleware.EnDbConn(dbConn);
                                    entity.DbConn = dbEncryptConn;
                                    break;
                                }
                            }
                        }
                    }
                    else if (filter.IsSpecifyDb)
                    {
                        var dbConn = GetSpecifyDb(filter);
                        using (var efDbContext = new EfDbContext(dbConn))
                        {
                            var entity = efDbContext.GetEntity((Expression<Func<T, bool>>)(i => i.ID == gid), filter.SelectField?.ToArray(), paths);
                            if (entity != null)
                            {
                                allList.Add(entity);
                            }
                        }
                    }
                    else
                    {
                        // Falls back to GetEntity by ID, which does not receive the filter passed
                        // to GetTree.
                        var entity = GetEntity<T>(gid, paths);
                        if (entity != null) allList.Add(entity);

                    }
                }
                else
                {
                    var entity = GetEntity<T>(gid, paths);
                    if (entity != null) allList.Add(entity);
                }
            }

            // Children are appended after the root, level by level, so allList is ordered root
            // first, then each depth in turn.
            GetChildEntity(paths, filter, guidList, allList);
            return allList;
        }

        /// <summary>
        /// Each foreign key of T whose navigation name occurs as a substring in any selected field
        /// gets its key column added, unless the navigation is a collection. ID is then added if
        /// missing. Example: fields ["Customer.Name"] with a non-collection navigation Customer
        /// keyed by CustomerId become ["Customer.Name", "CustomerId", "ID"]. An empty list is left
        /// unchanged.
        /// </summary>
        private void AppendSelectedField<T>(List<string> selectFields)
        {
            if (selectFields != null && selectFields.Any())
            {
                Type t = typeof(T);
                // Foreign keys are looked up by the CLR type's short name.
                var fkeys = UnitOfWork.GetModelForeignKey(t.Name);
                foreach (var fkey in fkeys)
                {
                    if (fkey.ForeignNavName != null && !selectFields.Contains(fkey.ForeignFieldName) && selectFields.Any(i => i.Contains(fkey.ForeignNavName)))
                    {
                        //检查如果非IEnumerableBase则必须加上
                        PropertyInfo p = t.GetProperty(fkey.ForeignNavName);
                        if (p != null && !typeof(System.Collections.IEnumerable).IsAssignableFrom(p.PropertyType))
                        {
                            selectFields.Add(fkey.ForeignFieldName);
                        }
                    }
                }
                if (!selectFields.Contains("ID"))
                {
                    selectFields.Add("ID");
                }
            }
        }

        /// <summary>
        /// Loads one tree level per call: rows whose PARENT_ID is in guidList are added to allList,
        /// and their IDs become the parent list for the next recursive call. Recursion ends when a
        /// level returns no rows.
        /// </summary>
        private void GetChildEntity<T>(string[] paths, BaseFilter filter, List<Guid> guidList, List<T> allList) where T : TreeEntityBase<T>, new()
        {
            var nextLevels = new List<T>();

            if (filter != null)
            {
                if (filter.IsMultipleDb)
                {
                    var dbConns = GetAllDbConns();
                    foreach (var dbConn in dbConns)
                    {
                        using (var efDbContext = new EfDbContext(dbConn))
                        {
                            // A null PARENT_ID is compared as Guid.Empty, so parentless rows match
                            // only if Guid.Empty is in guidList.
                            var lstEntity = efDbContext.GetEntities((Expression<Func<T, bool>>)(i => guidList.Contains(i.PARENT_ID ?? Guid.Empty)),
                                                                                               filter.SelectField?.ToArray(), paths).ToList();
                            if (lstEntity != null && lstEntity.Any())
                            {
                                string dbEncryptConn = TenantInfoMiddleware.EnDbConn(dbConn);
                                lstEntity.ForEach(i => i.DbConn = dbEncryptConn);
                                nextLevels.AddRange(lstEntity);
                            }
                        }
                    }
                }
                else if (filter.IsSpecifyDb)
                {
                    var dbConn = GetSpecifyDb(filter);
                    using (var efDbContext = new EfDbContext(dbConn))
                    {
                        var lstEntity = efDbContext.GetEntities((Expression<Func<T, bool>>)(i => guidList.Contains(i.PARENT_ID ?? Guid.Empty)),
                                                                                           filter.SelectField?.ToArray(), paths).ToList();
                        if (lstEntity != null && lstEntity.Any())
                        {
                            nextLevels.AddRange(lstEntity);
                        }
                    }
                }
                else
                {
                    // A fresh BaseFilter replaces the caller's filter here, so its select fields
                    // and flags are not used. That new filter still passes through the session
                    // data-rule copy in GetEntities.
                    nextLevels = GetEntities((Expression<Func<T, bool>>)(i => guidList.Contains(i.PARENT_ID ?? Guid.Empty)),
                                                        new BaseFilter(), paths).ToList();
                }
            }
            else
            {
                nextLevels = GetEntities((Expression<Func<T, bool>>)(i => guidList.Contains(i.PARENT_ID ?? Guid.Empty)),
                                                   new BaseFilter(), paths).ToList();
            }

            // An empty level stops the recursion; otherwise the children's IDs drive the next
            // query.
            if (nextLevels.Any())
            {
                allList.AddRange(nextLevels);
                var childGuidList = nextLevels.Select(i => i.ID).ToList();
                GetChildEntity(paths, filter, childGuidList, allList);
            }
        }

        #endregion
    }
}
