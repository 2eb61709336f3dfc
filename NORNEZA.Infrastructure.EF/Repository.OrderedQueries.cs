/*
 * Reads entities as ordered lists, pages or trees, and sends each query to every tenant database,
 * to one chosen database or to the shared unit of work, depending on the filter. The main entry
 * points copy the current session's data rule into a filter that has none. DoGetEntityExp turns
 * the caller's predicate, filter, paths and orders into the expression to run, the full include
 * paths and the parsed sort orders. Rows read from several databases are tagged with their encoded
 * connection. After fetching, NavigationDeal loads navigation for any selected fields, and ordered
 * or paged results get extra properties from FillGetEntitySysParam.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using NORNEZA.Infrastructure.Api;
using NORNEZA.Infrastructure.Core;
using NORNEZA.Infrastructure.Utility;
using Microsoft.EntityFrameworkCore;
using QueryableExtensions = Microsoft.EntityFrameworkCore.EntityFrameworkQueryableExtensions;
using AppContext = NORNEZA.Infrastructure.Api.AppContext;
using CSRedis;
using System.Linq.Dynamic.Core;
using Microsoft.Data.SqlClient;


namespace NORNEZA.Infrastructure.EF
{
    public partial class Repository : IRepository, IDependInject
    {
        #region 树形排

        /// <summary>
        /// 排序（树型排序，必须要有LEVEL序号）
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="expression"></param>
        /// <param name="filter">过滤条件</param>
        /// <param name="isTracking"></param>
        /// <param name="paths"></param>
        /// <returns></returns>
        public IEnumerable<TreeNode<T>> GetTreeOrderEntities<T>(Expression<Func<T, bool>> expression, BaseFilter filter, bool isTracking = true,
          params string[] paths)
          where T : TreeEntityBase<T>, new()
        {
            #region 处理排序
            // The session rule is used only when the filter exists, does not ignore data rules and
            // has no rule of its own. This happens before DoGetEntityExp runs, so that call
            // receives the filter with the rule already set.
            if (filter != null && AppContext.CurrentSession?.DataRule != null && !filter.IgnoreDataRule && !filter.DataRule.Any())
            {
                filter.DataRule = AppContext.CurrentSession.DataRule;
            }
            string[] allpaths = null;
            Dictionary<string, DbOrder> allfilterorders = null;
            Expression<Func<T, bool>> allExpression;
            // Besides the tree expression, the out parameters return a second expression, the
            // include paths extended beyond the caller's paths, and the sort orders parsed from
            // the filter.
            Expression<Func<T, bool>> treeExpression = DoGetEntityExp<T>(expression, filter, paths, null,
                out allExpression, out allpaths, out allfilterorders, false);
            // DataList holds the flat rows that the contexts return next to the nodes, for the
            // navigation load below. It stays null until a query assigns it.
            List<T> DataList = null;
            List<TreeNode<T>> nodes = new List<TreeNode<T>>();
            if (filter != null)
            {
                if (filter.IsMultipleDb)
                {
                    //如果是多租户，则必须多次处理
                    var allconn = GetAllDbConns();
                    // Each connection gets its own context, which is disposed at the end of its
                    // iteration. Nodes from all databases are appended in connection order, with
                    // no sort across databases.
                    foreach (var conn in allconn)
                    {
                        using (var ctx = new EfDbContext(conn))
                        {
                            // Each database's rows are added to DataList, so the navigation
                            // loading below covers every database.
                            var a = ctx.GetTreeOrderEntities<T>(treeExpression, filter, allExpression, out var dbList, isTracking, allpaths);
                            (DataList ??= new List<T>()).AddRange(dbList);
                            if (a.Any())
                            {
                                // The node entities of this database record, in encoded form, the
                                // connection they were read from.
                                string connValue = TenantInfoMiddleware.EnDbConn(conn);
                                a.ForEach(t => {
                                    t.Node.DbConn= connValue;
                                });
                                nodes.AddRange(a);
                            }
                        }
                    }
                }
                else if (filter.IsSpecifyDb)
                {
                    // The connection comes from GetSpecifyDb, which tries the tenant first, then
                    // the encrypted connection string, then the default.
                    string Conn = GetSpecifyDb(filter);
                    using (var ctx = new EfDbContext(Conn))
                    {
                        var a = ctx.GetTreeOrderEntities<T>(treeExpression, filter, allExpression, out DataList, isTracking, allpaths);
                        if (a != null && a.Any())
                        {
                            nodes.AddRange(a);
                        }
                    }
                }
                else
                {
                    // Without a tenant mode, the unit of work runs the query, and its nodes
                    // replace the empty list.
                    nodes = UnitOfWork.GetTreeOrderEntities<T>(treeExpression, filter, allExpression, out DataList, isTracking, allpaths).ToList();
                }
            }
            else
            {
                // A null filter also goes to the unit of work, which is then passed null as the
                // filter.
                nodes = UnitOfWork.GetTreeOrderEntities<T>(treeExpression, filter, allExpression, out DataList, isTracking, allpaths).ToList();
            }
            if (filter != null && filter.SelectField.Any())
            {
                // Include paths are rebuilt from the selected fields before NavigationDeal loads
                // them onto DataList, using the filter's data and organisation rules and its
                // database mode.
                allpaths = SelectFieldInclude(allpaths, filter.SelectField.ToList());
                NavigationDeal(allpaths, DataList, filter.SelectField.ToArray(), filter.DataRule.ToArray(), filter.OrgRule, filter.OrgId,
                           filter.IgnoreOrgRule, filter.IgnoreDataRule, isTracking, filter.IsMultipleDb, filter.IsSpecifyDb, filter.SpecifyDbConn);
            }

            return nodes;
            #endregion
        }

        /// <summary>
        /// 初始化节点数据
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="dataLists"></param>
        /// <param name="parentNode"></param>
        private void InitTreeNode<T>(List<IList<T>> dataLists, TreeNode<T> parentNode) where T : TreeEntityBase<T>, new()
        {
            //不是最后一级
            if (dataLists.Count > parentNode.Level)
            {
                //取得当前级别的数据
                List<T> data = new List<T>();
                // dataLists[k] holds the rows of tree level k, and a node at Level k takes its
                // children from that list. The root has no entity and takes the whole list, while
                // any other node keeps only the rows whose PARENT_ID equals its ID.
                if (parentNode.Node != null)
                {
                    data = dataLists[parentNode.Level].Where(i => i.PARENT_ID == parentNode.Node.ID).ToList();
                }
                else
                {
                    data = dataLists[parentNode.Level].ToList();
                }

                //下级节点数据
                IList<T> childList = new List<T>();
                // The next level's list is looked up only when one exists. For a node on the last
                // level it stays empty, so none of that node's children is ever searched for
                // grandchildren.
                if (parentNode.Level < dataLists.Count - 1)
                {
                    childList = dataLists[parentNode.Level + 1];
                }
                //取得下级数据
                foreach (var item in data)
                {
                    TreeNode<T> childNode = new TreeNode<T>();
                    // The child is added to the parent before it is filled in, so the parent's
                    // Children must already be a list. The caller has to create that list for the
                    // root.
                    parentNode.Children.Add(childNode);
                    childNode.Node = item;
                    childNode.Level = parentNode.Level + 1;
                    // The row's IS_LEAF flag is the default. It is overridden with false as soon
                    // as the next level contains a row pointing at this item.
                    childNode.IsLeaf = item.IS_LEAF;
                    childNode.Children = new List<TreeNode<T>>();
                    if (childList.Any(i => i.PARENT_ID == item.ID))
                    {
                        //不是最后一级
                        childNode.IsLeaf = false;
                        // The recursion goes down one level per call. For example, with three
                        // level lists and a root at Level 0, children get Levels 1, 2 and 3. Nodes
                        // at Level 3 stop because dataLists.Count (3) is not greater than 3.
                        InitTreeNode(dataLists, childNode);
                    }
                }
            }
        }

        /// <summary>
        /// 以上级为条件，取得下级数据
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="expression"></param>
        /// <param name="filter">过滤条件</param>
        /// <param name="paths"></param>
        /// <param name="data"></param>
        /// <param name="dataLists"></param>
        private void InitDownTree<T>(Expression<Func<T, bool>> expression, 
            BaseFilter filter, 
            string[] paths,
            IList<T> data, List<IList<T>> dataLists)
            where T : TreeEntityBase<T>, new()
        {
            //保存数据
            dataLists.Add(data);

            // The filter must be non-null here. Level is the number of level lists to keep, and -1
            // means no limit. With Level 2, the first call (count 1) fetches children, and the
            // second call (count 2) stops.
            if (dataLists.Count < filter.Level || filter.Level == -1)
            {
                //取得下一级数据
                var dataIds = dataLists[dataLists.Count - 1].Select(i => i.ID).ToList();
                // The next level is every row whose PARENT_ID is among the IDs of the last stored
                // level. A null PARENT_ID is compared as Guid.Empty.
                var expression2 = expression.And(i => dataIds.Contains(i.PARENT_ID ?? Guid.Empty));
                // Each level is read through the ordered query with no extra orders. It is tracked
                // unless the filter sets IsNoTranking.
                var data2 = GetOrderEntities<T>(expression2, filter, (Dictionary<string, string>)null, filter?.IsNoTranking != true, paths).ToList();
                if (data2.Any())
                {
                    // The caller's original expression, not expression2, is passed down, so the
                    // parent-ID conditions do not stack across levels. The walk also stops at the
                    // first level that returns no rows.
                    InitDownTree(expression, filter, paths, data2, dataLists);
                }
            }
        }
        #endregion

        #region 排序
        public IEnumerable<T> GetOrderEntities<T>(Expression<Func<T, bool>> expression, BaseFilter filter, bool isTracking = true,
         params string[] paths)
         where T : MesEntityBase, new()
        {
            // The cast selects the dictionary overload. A bare null would match both the
            // dictionary and the Action overloads and would not compile.
            return GetOrderEntities(expression, filter, (Dictionary<string, string>)null, isTracking, paths);
        }
        public IEnumerable<T> GetOrderEntities<T>(Expression<Func<T, bool>> expression, BaseFilter filter, Dictionary<string, string> orders,
          bool isTracking = true, params string[] paths)
          where T : MesEntityBase, new()
        {
            return GetOrderEntities<T>(expression, filter, orders, null, isTracking, paths);
        }

        public IEnumerable<T> GetOrderEntities<T>(Expression<Func<T, bool>> expression, BaseFilter filter, Action<IOrderable<T>> orderBy,
            bool isTracking = true, params string[] paths)
            where T : MesEntityBase, new()
        {
            return GetOrderEntities<T>(expression, filter, null, orderBy, isTracking, paths);
        }

        /// <summary>
        /// The full ordered read. Dictionary orders are parsed through DoGetEntityExp, while
        /// orderBy goes straight to the context query.
        /// </summary>
        public IEnumerable<T> GetOrderEntities<T>(Expression<Func<T, bool>> expression, BaseFilter filter, Dictionary<string, string> orders, Action<IOrderable<T>> orderBy,
            bool isTracking = true, params string[] paths)
            where T : MesEntityBase, new()
        {
            #region 处理排序
            string[] allpaths = null;
            Dictionary<string, DbOrder> allfilterorders = null;
            Expression<Func<T, bool>> allExpression;
            // The resulting expression, include paths and parsed orders are what every database
            // branch below runs.
            Expression<Func<T, bool>> pageexpression = DoGetEntityExp<T>(expression, filter, paths, orders,
                out allExpression, out allpaths, out allfilterorders, false);
            List<string> SelectField = new List<string>();
            //判断有没指定DataRule
            if (filter != null && AppContext.CurrentSession?.DataRule != null && !filter.IgnoreDataRule && !filter.DataRule.Any())
            {
                filter.DataRule = AppContext.CurrentSession.DataRule;
            }
            // The selected fields are copied before AppendSelectedField gets them, so anything it
            // adds stays out of filter.SelectField. The contexts project from the copy, while
            // navigation below uses the filter's own list.
            if (filter != null && filter.SelectField != null && filter.SelectField.Any())
            {
                SelectField = filter.SelectField.ToList();
                AppendSelectedField<T>(SelectField);
            }
            #endregion


            #region 处理取值
            List<T> DataList = new List<T>();
            if (filter != null)
            {
                if (filter.IsMultipleDb)
                {
                    //如果是多租户，则必须多次处理
                    var allconn = GetAllDbConns();
                    // Results are concatenated per connection, so the list is ordered within each
                    // database's block but not across databases.
                    foreach (var conn in allconn)
                    {
                        using (var ctx = new EfDbContext(conn))
                        {
                            var datasource = ctx.GetOrderEntities<T>(pageexpression, allfilterorders, orderBy, filter == null ? null : SelectField.ToArray(), isTracking: isTracking, paths: allpaths);
              
                            if (datasource.Any())
                            {
                                string connValue = TenantInfoMiddleware.EnDbConn(conn);
                                // Each entity records, in encoded form, the connection it was read
                                // from.
                                datasource.ForEach(i => i.DbConn = connValue); 
                                DataList.AddRange(datasource);
                            }
                        }
                    }
                }
                else if (filter.IsSpecifyDb)
                {
                    string Conn = GetSpecifyDb(filter);
                    using (var ctx = new EfDbContext(Conn))
                    {
                        DataList = ctx.GetOrderEntities<T>(pageexpression, allfilterorders, orderBy, filter == null ? null : SelectField.ToArray(), isTracking: isTracking, paths: allpaths).ToList();
                    }
                }
                else
                {
                    //如果是单租户，则传什么都可以
                    DataList = UnitOfWork.GetOrderEntities<T>(pageexpression, allfilterorders, orderBy, filter == null ? null : SelectField.ToArray(), isTracking: isTracking, paths: allpaths).ToList();
                }
            }
            else
            {
                //如果是单租户，则传什么都可以
                DataList = UnitOfWork.GetOrderEntities<T>(pageexpression, allfilterorders, orderBy, filter == null ? null : SelectField.ToArray(), isTracking: isTracking, paths: allpaths).ToList();
            }
            #endregion

            //需要导航处理
            if (filter != null && filter.SelectField.ToArray().Any())
            {
                allpaths = SelectFieldInclude(allpaths, filter.SelectField.ToList());
                // DataList.ToList() gives NavigationDeal a new list holding the same entities, so
                // the returned list's membership cannot be changed by it. Extra properties are
                // filled afterwards with the caller's paths, not allpaths.
                NavigationDeal<T>(allpaths, DataList.ToList(), filter.SelectField.ToArray(), filter.DataRule.ToArray(), filter.OrgRule, filter.OrgId,
           filter.IgnoreOrgRule, filter.IgnoreDataRule, isTracking, filter.IsMultipleDb, filter.IsSpecifyDb, filter.SpecifyDbConn);
            }

            //赋值额外属性
            if (DataList != null && DataList.Any())
                FillGetEntitySysParam<T>(DataList, filter, paths);
            // Every branch assigns a list from ToList or keeps the initial one, so an empty result
            // comes back as an empty list.
            return DataList;
        }

        /// <summary>
        /// 取得指定库连接字符串
        /// </summary>
        /// <param name="filter"></param>
        /// <returns></returns>
        private string GetSpecifyDb(BaseFilter filter)
        {
            var dbConn = "";
            // Precedence is SpecifyTenant, then SpecifyDbConn, then the connection string
            // configured as "default".
            if (!string.IsNullOrEmpty(filter.SpecifyTenant))
            {
                dbConn = TenantInfoMiddleware.GetDbConn(filter.SpecifyTenant);
            }
            else if (!string.IsNullOrEmpty(filter.SpecifyDbConn))
            {
                // SpecifyDbConn holds an AES-encrypted connection string, which is decrypted with
                // DesKey.
                dbConn = EncryptHelper.AesDecrypt(filter.SpecifyDbConn, DesKey);
            }
            else
            {
                dbConn = ConfigurationManager.ConnectionStrings["default"];
            }
            return dbConn;
        }

        #endregion

        #region 分页
        public PagedResultDto<T> GetPageEntities<T>(Expression<Func<T, bool>> expression, BasePageFilter pageFilter,
        params string[] paths)
        where T : MesEntityBase, new()
        {
            return GetOrderPageEntities<T>(expression, pageFilter, paths);
        }
        public PagedResultDto<T> GetOrderPageEntities<T>(Expression<Func<T, bool>> expression, BasePageFilter pageFilter,
            params string[] paths)
            where T : MesEntityBase, new()
        {
            // A page size of 0 makes the full overload take Start and Limit from pageFilter.
            return GetOrderPageEntities<T>(expression, pageFilter, 0, 0, paths);
        }
        public PagedResultDto<T> GetOrderPageEntities<T>(Expression<Func<T, bool>> expression, BasePageFilter pageFilter,
               int pageSize, int startIndex, params string[] paths)
            where T : MesEntityBase, new()
        {
            // Tracking stays on unless the filter sets IsNoTranking, including when pageFilter is
            // null.
            return GetOrderPageEntities<T>(expression, pageFilter, pageSize, startIndex, pageFilter?.IsNoTranking != true, paths);
        }

        /// <summary>
        /// 使用多租户条件去多数据库取数据
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="expression"></param>
        /// <param name="pageFilter"></param>
        /// <param name="paths"></param>
        /// <returns></returns>
        public PagedResultDto<T> GetMultipleDbPageEntities<T>(Expression<Func<T, bool>> expression, BasePageFilter pageFilter,
            params string[] paths)
            where T : MesEntityBase, new()
        {
            // This entry point needs a filter because it sets the multi-database flag on it.
            if (pageFilter == null) throw new Exception("Filter参数不能为空");
            // A missing expression becomes one that matches every row.
            if (expression == null) expression = t => true;
            // The flag is set on the caller's own filter object and stays set after this call
            // returns.
            pageFilter.IsMultipleDb = true;
            // Limit and Start are passed as the explicit page values. A Limit of 0 still falls
            // back to pageFilter, which holds the same numbers.
            return GetOrderPageEntities<T>(expression, pageFilter, null, pageFilter.Limit, pageFilter.Start, null, pageFilter?.IsNoTranking != true, paths);
        }

        /// <summary>
        /// 取得分页信息
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="expression">条件表达式</param>
        /// <param name="pageFilter">分页对象</param>
        /// <param name="pageSize">每页大小(优先级高于pageFilter)</param>
        /// <param name="startIndex">起始位置(优先级高于pageFilter)</param>
        /// <param name="isTracking">是否追踪</param>
        /// <param name="paths">导航属性</param>
        /// <returns></returns>
        public PagedResultDto<T> GetOrderPageEntities<T>(Expression<Func<T, bool>> expression, BasePageFilter pageFilter,
            int pageSize, int startIndex,
            bool isTracking = true, params string[] paths)
            where T : MesEntityBase, new()
        {
            return GetOrderPageEntities<T>(expression, pageFilter, null, pageSize, startIndex, isTracking, paths);
        }

        /// <summary>
        /// 取得分页信息
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="expression">条件表达式</param>
        /// <param name="pageFilter">分页对象</param>
        /// <param name="orders">排序参数(优先级低于lambda表达式)</param>
        /// <param name="pageSize">每页大小(优先级高于pageFilter)</param>
        /// <param name="startIndex">起始位置(优先级高于pageFilter)</param>
        /// <param name="isTracking">是否追踪</param>
        /// <param name="paths">导航属性</param>
        /// <returns></returns>
        public PagedResultDto<T> GetOrderPageEntities<T>(Expression<Func<T, bool>> expression, BasePageFilter pageFilter, Dictionary<string, string> orders,
            int pageSize, int startIndex,
            bool isTracking = true, params string[] paths)
            where T : MesEntityBase, new()
        {
            // Forwards with no orderBy action, so only the dictionary orders sort the page.
            return GetOrderPageEntities(expression, pageFilter, orders, pageSize, startIndex, null, isTracking, paths);
        }

        /// <summary>
        /// 取得分页信息
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="expression">条件表达式</param>
        /// <param name="pageFilter">分页对象</param>
        /// <param name="orders">排序参数(优先级低于lambda表达式)</param>
        /// <param name="pageSize">每页大小(优先级高于pageFilter)</param>
        /// <param name="startIndex">起始位置(优先级高于pageFilter)</param>
        /// <param name="orderBy">排序表达式</param>
        /// <param name="isTracking">是否追踪</param>
        /// <param name="paths">导航属性</param>
        /// <returns></returns>
        public PagedResultDto<T> GetOrderPageEntities<T>(Expression<Func<T, bool>> expression, BasePageFilter pageFilter,
            Dictionary<string, string> orders, int pageSize, int startIndex, Action<IOrderable<T>> orderBy,
            bool isTracking = true, params string[] paths)
            where T : MesEntityBase, new()
        {
            var result = new PagedResultDto<T>();
            // IsAllLoad skips paging: the whole ordered list is read, and TotalCount is its
            // length.
            if (pageFilter != null && pageFilter.IsAllLoad)
            {
                var list = GetOrderEntities(expression, pageFilter, orders, isTracking, paths).ToList();
                result.Items = list;
                result.TotalCount = list.Count;
            }
            else
            {

                #region 处理排序，得到真正排序后的查询表达式
                // The session rule is copied in before DoGetEntityExp, as in the tree read.
                if (pageFilter != null && AppContext.CurrentSession?.DataRule != null && !pageFilter.IgnoreDataRule && !pageFilter.DataRule.Any())
                {
                    pageFilter.DataRule = AppContext.CurrentSession.DataRule;
                }
                string[] allpaths = null;
                Dictionary<string, DbOrder> allfilterorders = null;
                Expression<Func<T, bool>> allExpression;
                Expression<Func<T, bool>> pageexpression = DoGetEntityExp<T>(expression, pageFilter, paths, orders,
                    out allExpression, out allpaths, out allfilterorders, false);
                int realpageSize = 0;
                int realstartIndex = 0;
                List<string> SelectField = new List<string>();
                // An explicit page size wins, and startIndex is used only together with it. For
                // example, pageSize 20 with startIndex 40 gives 20 and 40. pageSize 0 with Start
                // 10 and Limit 25 gives start 10 and size 25. With no filter, both stay 0.
                if (pageSize != 0)
                {
                    realpageSize = pageSize;
                    realstartIndex = startIndex;
                }
                else if (pageFilter != null)
                {
                    realstartIndex = pageFilter.Start;
                    realpageSize = pageFilter.Limit;
                }
                if (pageFilter != null && pageFilter.SelectField != null && pageFilter.SelectField.Any())
                {
                    SelectField = pageFilter.SelectField.ToList();
                    AppendSelectedField<T>(SelectField);
                }
                #endregion

                #region 取得数据

                // MultiDbOrderPaged receives the raw pageSize and startIndex as well as the
                // resolved values and the copied select fields. Its result replaces the empty
                // PagedResultDto.
                result = MultiDbOrderPaged<T>(pageFilter, pageSize, startIndex, orderBy, isTracking, allpaths, allfilterorders, pageexpression, realpageSize, realstartIndex, SelectField);

                #endregion


                //需要导航处理
                if (SelectField.Any())
                {
                    // The guard is the local copy, which is empty when pageFilter is null, so
                    // pageFilter is non-null here. The include paths are still rebuilt from the
                    // filter's own select list.
                    allpaths = SelectFieldInclude(allpaths, pageFilter.SelectField.ToList());
                    NavigationDeal<T>(allpaths, result.Items, pageFilter.SelectField.ToArray(), pageFilter.DataRule.ToArray(), pageFilter.OrgRule, pageFilter.OrgId,
              pageFilter.IgnoreOrgRule, pageFilter.IgnoreDataRule, isTracking, pageFilter.IsMultipleDb, pageFilter.IsSpecifyDb, pageFilter.SpecifyDbConn);
                }

                //赋值额外属性
                if (result != null && result.Items.Any())
                    FillGetEntitySysParam<T>(result.Items, pageFilter, paths);
            }
            // Extra properties were filled with the caller's original paths, and only when the
            // page has items.
            return result;
        }
        #endregion
    }
}
