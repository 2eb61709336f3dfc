/*
 * Supplies one EF Core context that works as unit of work, query helper and model catalogue. Raw
 * SQL is built by EF's raw command builder and runs inside the concurrency detector's critical
 * section. Typed reads start in DoGetQueryTable (filter, string includes, tracking), then may get
 * dynamic ordering and a DynamicSelect projection. Writes are staged by the Add/Update/Delete
 * helpers; SaveChanges then checks data annotations, saves, and corrects IS_LEAF flags on tree
 * tables. Nested BeginTransaction/CommitTransaction calls share one database transaction through a
 * counter, and OnModelCreating stores a model summary in a static EFModel that the GetModel*
 * lookups read.
 */
using NORNEZA.Infrastructure.Api;
using NORNEZA.Infrastructure.Core;
using NORNEZA.Infrastructure.EF.Infrastructure;
using CSRedis;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Linq.Expressions;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore.Storage;
using System.Text.RegularExpressions;
using System.ComponentModel.DataAnnotations;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace NORNEZA.Infrastructure.EF
{
    /// <summary>
    /// Tenant data given to the options constructor goes to TenantBaseDbContext and is kept for
    /// TenantInfo. The other two constructors leave it null and differ only in namedConnection.
    /// </summary>
    public class EfDbContext : TenantBaseDbContext, IUnitOfWork, IDependInject, IDependency
    {
        /// <summary>
        /// Null unless the string constructor was used. It decides what ConnectionString returns
        /// and whether OnConfiguring chooses a database provider itself.
        /// </summary>
        private readonly string namedConnection;

        public EfDbContext()
        {
        }

        public EfDbContext(string nameOrConnectionString)
        {
            namedConnection = nameOrConnectionString;
        }

        /// <summary>
        /// The entities hold local times (DateTime.Now), so on PostgreSQL a DateTime is stored as
        /// timestamp without time zone, which takes a DateTime of any kind.
        /// </summary>
        static EfDbContext()
        {
            System.AppContext.SetSwitch("Npgsql.EnableLegacyTimestampBehavior", true);
        }

        private const string dbsRedisKey = "DbConn_RedisKey";

        private static IConnectionResolver _connectionResolver;

        /// <summary>
        /// Resolved from ServiceLocator on first read and then cached in a static field for all
        /// instances. If the locator returns null, the lookup is tried again on the next read.
        /// </summary>
        private static IConnectionResolver ConnectionResolver
        {
            get
            {
                if (_connectionResolver == null)
                {
                    var serviceLocator = ServiceLocator.Instance;
                    _connectionResolver = serviceLocator.GetService<IConnectionResolver>();
                }
                return _connectionResolver;
            }
        }

        /// <summary>
        /// 事务执行器
        /// </summary>
        private IDbContextTransaction _dbContextTransaction;

        /// <summary>
        /// Nesting depth of BeginTransaction calls. Only the outermost CommitTransaction, the one
        /// that brings it back to 0, commits. RollbackTransaction resets it to 0.
        /// </summary>
        private int _transactionLocker = 0;

        /// <summary>
        /// 系统数据模型
        /// </summary>
        private static EFModel _efModel;
        /// <summary>
        /// Set only by the options constructor, so contexts made from a name or connection string
        /// expose a null TenantInfo.
        /// </summary>
        private readonly TenantInfo tenantInfo;

        public TenantInfo TenantInfo => tenantInfo;
        public EfDbContext(DbContextOptions<EfDbContext> options, TenantInfo tenant,
            IServiceProvider serviceProvider) : base(options, tenant, serviceProvider)
        {
            tenantInfo = tenant;
        }

        /// <summary>
        /// A name found in the configured connection strings resolves to that entry. Any other
        /// value is used as the connection string itself. A context made from options gives the
        /// connection string of its database.
        /// </summary>
        public string ConnectionString => namedConnection == null ? Database.GetConnectionString() : ConfigurationManager.ConnectionStrings[namedConnection] ?? namedConnection;

        /// <summary>
        /// The default TransactionalBehavior is passed on. Parameters follow EF's ExecuteSqlRaw
        /// rules: {0}-style placeholders or DbParameter objects. The result is the affected-row
        /// count.
        /// </summary>
        public int ExecuteSqlCommand(string sql, params object[] parameters)
        {
            return ExecuteSqlCommand(default(TransactionalBehavior), sql, parameters);
        }

        public int ExecuteSqlCommand(TransactionalBehavior transactionalBehavior, string sql, params object[] parameters)
        {
            return this.Database.ExecuteSqlRaw(sql, parameters);
        }

        public void ExecuteReader(string sql, ReaderColumn[] readerColumns, Action<DbDataReader> readerAction)
        {
            ExecuteReader(sql, readerColumns, null, readerAction);
        }

        public void ExecuteReader(string sql, ReaderColumn[] readerColumns, DbParameter[] parameters, Action<DbDataReader> readerAction)
        {
            ExecuteReader(CommandType.Text, sql, readerColumns, parameters, readerAction);
        }

        public void ExecuteReader(CommandType commandType, string sql, ReaderColumn[] readerColumns, DbParameter[] parameters, Action<DbDataReader> readerAction)
        {
            // EF's concurrency detector throws if another operation is already running on this
            // context. Holding its critical section for the whole read keeps a second command from
            // using the connection while this reader is open.
            var concurrencyDetector = this.Database.GetService<IConcurrencyDetector>();
            using (concurrencyDetector.EnterCriticalSection())
            {
                IReadOnlyDictionary<string, object> paramValues = null;
                // paramValues stays null when no parameters are given; otherwise it holds the
                // values the raw builder took from the parameter list.
                var relationCommand = GetRelationCommand(sql, parameters, out paramValues);

                // Bundles the context's relational connection, the parameter values and the reader
                // column layout. The null argument is the diagnostics logger, so these commands go
                // without EF's command diagnostics.
                var commandParamObj = new RelationalCommandParameterObject(
                       this.Database.GetService<IRelationalConnection>(),
                       paramValues,
                       readerColumns,
                       this,
                       null);
                // The reader is handed to the callback while the critical section is still held,
                // and disposed after it, which frees the connection for the next command.
                using (var reader = relationCommand.ExecuteReader(commandParamObj))
                {
                    // A null callback still runs the command; only the read is skipped.
                    if (reader != null && readerAction != null)
                        readerAction(reader.DbDataReader);
                }
            }
        }

        /// <summary>
        /// Same build-and-run path as ExecuteReader, but it returns the provider's affected-row
        /// count and leaves no reader open.
        /// </summary>
        public int ExecuteNonQuery(CommandType commandType, string sql, ReaderColumn[] readerColumns, DbParameter[] parameters)
        {
            var concurrencyDetector = this.Database.GetService<IConcurrencyDetector>();
            using (concurrencyDetector.EnterCriticalSection())
            {
                IReadOnlyDictionary<string, object> paramValues = null;
                var relationCommand = GetRelationCommand(sql, parameters, out paramValues);

                var commandParamObj = new RelationalCommandParameterObject(
                       this.Database.GetService<IRelationalConnection>(),
                       paramValues,
                       readerColumns,
                       this,
                       null);

                return relationCommand.ExecuteNonQuery(commandParamObj);
            }
        }

        /// <summary>
        /// Shared by ExecuteReader, ExecuteNonQuery and SqlQuery. A null or empty parameter array
        /// uses the parameterless Build overload, so the SQL text is sent unchanged with no
        /// parameter dictionary.
        /// </summary>
        private IRelationalCommand GetRelationCommand(string sql, object[] parameters, out IReadOnlyDictionary<string, object> paramValues)
        {
            paramValues = null;
            IRelationalCommand command = null;
            if (parameters != null && parameters.Any())
            {
                var res = this.Database.GetService<IRawSqlCommandBuilder>().Build(sql, parameters);
                command = res.RelationalCommand;
                paramValues = res.ParameterValues;
            }
            else
            {
                command = this.Database.GetService<IRawSqlCommandBuilder>().Build(sql);
            }
            return command;
        }

        /// <summary>
        /// 执行Sql返回结果：每行一个 elementType 对象。简单类型取第一列，其他类型按列名给同名属性赋值
        /// </summary>
        /// <param name="elementType">返回值类型</param>
        /// <param name="sql">sql</param>
        /// <param name="readerColumns">返回值列集合</param> 
        ///<param name="parameters">参数</param> 
        /// <returns></returns>
        public IEnumerable SqlQuery(Type elementType, string sql, ReaderColumn[] readerColumns, params object[] parameters)
        {
            // The reader stays inside the critical section and is read to the end before it is
            // disposed, so rows are fully buffered into the list before the connection is free
            // again.
            var concurrencyDetector = this.Database.GetService<IConcurrencyDetector>();
            using (concurrencyDetector.EnterCriticalSection())
            {
                IReadOnlyDictionary<string, object> paramValues = null;
                var command = GetRelationCommand(sql, parameters, out paramValues);

                var commandParamObj = new RelationalCommandParameterObject(
                       this.Database.GetService<IRelationalConnection>(),
                       paramValues,
                       readerColumns,
                       this,
                       null);
                using (RelationalDataReader reader = command.ExecuteReader(commandParamObj))
                {
                    // The list is created as List<elementType> by reflection, so callers can cast
                    // the non-generic IEnumerable result to the typed list.
                    var rows = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(elementType));
                    var dbReader = reader.DbDataReader;
                    while (dbReader.Read())
                        rows.Add(ReadRow(elementType, dbReader));
                    return rows;
                }
            }
        }

        /// <summary>
        /// Maps one reader row to elementType. Simple values come from column 0; classes get a new
        /// instance filled by matching column names to public properties.
        /// </summary>
        private static object ReadRow(Type elementType, DbDataReader reader)
        {
            var valueType = elementType.GetUnNullableType();
            // The Nullable wrapper is removed first, so int? is treated as int here. Primitives,
            // string, decimal and DateTime have a TypeCode other than Object and take this path;
            // Guid is added by hand. Example: elementType int? with column 0 holding a long 5
            // gives Convert.ChangeType(5L, int) = 5, and a DBNull in column 0 gives null.
            if (Type.GetTypeCode(valueType) != TypeCode.Object || valueType == typeof(Guid))
                return reader.IsDBNull(0) ? null : Convert.ChangeType(reader.GetValue(0), valueType);
            // Needs a public parameterless constructor on elementType.
            var row = Activator.CreateInstance(elementType);
            for (var i = 0; i < reader.FieldCount; i++)
            {
                // Column names match properties without regard to case, so a column ORG_ID fills a
                // property Org_Id. Columns without a matching property and null values are
                // skipped, and those properties keep their constructor defaults.
                var property = elementType.GetProperty(reader.GetName(i), BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
                if (property == null || reader.IsDBNull(i))
                    continue;
                var value = reader.GetValue(i);
                var propertyType = property.PropertyType.GetUnNullableType();
                // A value whose runtime type already fits is set as it is. Otherwise it is
                // converted; for example a decimal 3m read into an int property becomes 3.
                property.SetValue(row, propertyType.IsInstanceOfType(value) ? value : Convert.ChangeType(value, propertyType));
            }
            return row;
        }

        /// <summary>
        /// Builds a sorted forest of TreeNode&lt;T&gt; from the matching rows and returns the flat
        /// rows through resultList. A negative filter.Level builds the whole tree recursively. Any
        /// other level gives only root nodes with that level and the entity's own IS_LEAF.
        /// </summary>
        public IEnumerable<TreeNode<T>> GetTreeOrderEntities<T>(Expression<Func<T, bool>> expression,
            BaseFilter filter, Expression<Func<T, bool>> orgExpress, out List<T> resultList, bool isTracking = true,
            params string[] paths) where T : TreeEntityBase<T>, new()
        {

            var parentData = new List<T>();

            // A null filter becomes a default BaseFilter, so its Sort, Orders, Level and
            // IsParentData values decide the result.
            if (filter == null)
            {
                filter = new BaseFilter();
            }
            // When the caller limits the columns, the sort field or every Orders field is added.
            // Without them, SortBy could not order the projected nodes by those properties.
            var selectFields = filter.SelectField;
            if (selectFields.Any())
            {
                //对于传入的排序字段没有包含排序
                if (!string.IsNullOrEmpty(filter.Sort))
                {
                    if (!selectFields.Contains(filter.Sort)) selectFields = selectFields.Append(filter.Sort).ToList();
                }
                else if (filter.Orders != null && filter.Orders.Any())
                {
                    foreach (var item in filter.Orders)
                    {
                        if (!selectFields.Contains(item.Field)) selectFields = selectFields.Append(item.Field).ToList();
                    }
                }
                // ORG_ID is always among the selected fields, matching DynamicSelect. Append
                // plus ToList builds a new list, so filter.SelectField itself stays unchanged.
                if (!selectFields.Contains("ORG_ID")) selectFields = selectFields.Append("ORG_ID").ToList();
            }
            // Parent mode loads every row matching orgExpress, filters those in memory with
            // expression, then adds the ancestors that the filter dropped. Example: if expression
            // keeps only C, whose parent B has parent A, resultList ends as C, B, A.
            if (filter.IsParentData)
            {
                if (selectFields.Any() && !selectFields.Contains("ORG_ID")) selectFields = selectFields.Append("ORG_ID").ToList();
                parentData = GetEntities(orgExpress, selectFields.ToArray(), isTracking, paths).ToList();
                resultList = parentData.AsQueryable().Where(expression).ToList();
                var dataIds = resultList.Select(i => i.ID).ToArray();
                AddParentData<T>(parentData, resultList, dataIds);
            }
            else
            {
                resultList = GetEntities(expression, selectFields.ToArray(), isTracking, paths).ToList();
            }
            // A row is a root when it has no parent or its parent is not in the result. Example:
            // rows A (no parent), B (parent A), C (parent X, which was not loaded) give the roots
            // A and C.
            var ids = resultList.Select(i => i.ID).ToArray();
            var firstList = resultList.Where(i => !ids.Contains(i.PARENT_ID ?? Guid.Empty) || i.PARENT_ID == null).ToList();
            var result = new List<TreeNode<T>>();
            foreach (var t in firstList)
            {
                var firstNode = new TreeNode<T>();
                firstNode.Node = t;
                firstNode.Children = new List<TreeNode<T>>();
                // A negative level means "build everything". Roots then start at level 0 and are
                // leaves until children are found below.
                firstNode.Level = filter.Level < 0 ? 0 : filter.Level;
                firstNode.IsLeaf = filter.Level < 0 || t.IS_LEAF; //全部查询，则构建全部

                // Only in full-tree mode are children attached. Otherwise each root is returned
                // alone with Children empty.
                if (filter.Level < 0)
                {
                    var childNodeList = resultList.Where(i => i.PARENT_ID == t.ID).ToList();
                    if (childNodeList.Any())
                    {
                        firstNode.IsLeaf = false;
                        InitFullTree(resultList, childNodeList, firstNode, firstNode.Level + 1);
                    }
                }

                result.Add(firstNode);

            }

            //根据条件进行排序
            ReSort(result, filter);

            return result;
        }


        /// <summary>
        /// 递归构建树
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="data">要推导文档树的数据源</param>
        /// <param name="childNodeList">待推导的节点集</param>
        /// <param name="theNode">待推导的当前节点</param>
        /// <param name="level">当前树的层级</param>
        private static void InitFullTree<T>(List<T> data, List<T> childNodeList, TreeNode<T> theNode, int level)
            where T : TreeEntityBase<T>, new()
        {
            // Each child gets the given level, and its own children are found by scanning all of
            // data for PARENT_ID equal to its ID, one level deeper. A node with no such rows stays
            // a leaf. The full list is scanned for every node, so the work grows with the row
            // count times the node count.
            foreach (T item in childNodeList)
            {
                var childNode = new TreeNode<T>();
                childNode.Node = item;
                childNode.Children = new List<TreeNode<T>>();
                childNode.Level = level;
                childNode.IsLeaf = true;
                var childList = data.Where(i => i.PARENT_ID == item.ID).ToList();
                if (childList.Any())
                {
                    childNode.IsLeaf = false;
                    InitFullTree<T>(data, childList, childNode, level + 1);
                }
                theNode.Children.Add(childNode);
            }
        }

        /// <summary>
        /// 递归添加父级数据
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="allData"></param>
        /// <param name="data"></param>
        /// <param name="dataIds"></param>
        private static void AddParentData<T>(List<T> allData, List<T> data, Guid[] dataIds) where T : TreeEntityBase<T>, new()
        {
            // Collects the parent IDs of rows whose parent is not yet in data, adds the matching
            // rows from allData, recomputes the ID set and calls itself again. It stops when
            // nothing is missing or none of the missing parents exist in allData. Example: for
            // data {C→B} with allData holding B→A and A→null, the first pass adds B, the second
            // adds A, and the third finds nothing missing.
            var noParent = data.Where(i => i.PARENT_ID != null && !dataIds.Contains((Guid)i.PARENT_ID));
            var emptyDataIds = noParent.Select(i => (Guid)i.PARENT_ID).ToArray();
            if (emptyDataIds.Any())
            {
                var parentData = allData.Where(i => emptyDataIds.Contains(i.ID));
                if (parentData.Any())
                {
                    data.AddRange(parentData);
                    dataIds = data.Select(i => i.ID).ToArray();
                    AddParentData(allData, data, dataIds);
                }
                else
                {
                    return;
                }
            }
        }

        /// <summary>
        /// 递归对treeNodes进行排序【不排序，则最终数据中的兄弟的关系会乱】
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="treeNodes"></param>
        /// <param name="filter"></param>
        private static void ReSort<T>(List<TreeNode<T>> treeNodes, BaseFilter filter)
            where T : TreeEntityBase<T>, new()
        {
            // Sorts this list of siblings in place, then does the same for every child list. That
            // way each level keeps the filter's order.
            SortBy(filter, treeNodes);
            foreach (TreeNode<T> treeNode in treeNodes)
            {
                if (treeNode.Children != null && treeNode.Children.Any())
                {
                    ReSort(treeNode.Children, filter);
                }
            }
        }

        /// <summary>
        /// Returns a new ordered list; the list passed in is not reordered. A non-empty Sort takes
        /// precedence over Orders, and with neither the input comes back as it was.
        /// </summary>
        private static IList<T> SortBy<T>(BaseFilter filter, IList<T> parentData) where T : TreeEntityBase<T>, new()
        {
            if (!string.IsNullOrEmpty(filter.Sort))
            {
                if (filter.Order == DbOrder.ASC)
                    parentData =
                        parentData.AsQueryable().OrderBy(filter.Sort + " asc").ToList();
                else
                    parentData =
                        parentData.AsQueryable().OrderBy(filter.Sort + " desc").ToList();
            }
            else
            {
                if (filter.Orders != null && filter.Orders.Any())
                {
                    var orderBy = "";
                    foreach (var item in filter.Orders)
                    {
                        // Builds one Dynamic LINQ ordering string. Example: Orders [CODE asc, NAME
                        // desc] gives "CODE asc,NAME desc," and the TrimEnd below drops the last
                        // comma.
                        orderBy = $"{orderBy}{item.Field}{(item.Order == DbOrder.ASC ? " asc," : " desc,")}";
                    }
                    orderBy = orderBy.TrimEnd(',');
                    parentData =
                    parentData.AsQueryable().OrderBy(orderBy).ToList();
                }
            }

            return parentData;
        }

        /// <summary>
        /// Reorders treeNodes in place through Clear and AddRange rather than by returning a new
        /// list. ReSort ignores the return value and relies on each node's Children list itself
        /// being reordered.
        /// </summary>
        private static IList<TreeNode<T>> SortBy<T>(BaseFilter filter, List<TreeNode<T>> treeNodes)
            where T : TreeEntityBase<T>, new()
        {
            if (!string.IsNullOrEmpty(filter.Sort))
            {
                if (filter.Order == DbOrder.ASC)
                {
                    // The "Node." prefix makes Dynamic LINQ order by the wrapped entity's
                    // property. Example: Sort "CODE" with ascending order gives "Node.CODE asc".
                    var newList = treeNodes.AsQueryable().OrderBy("Node." + filter.Sort + " asc").ToList();
                    treeNodes.Clear();
                    treeNodes.AddRange(newList);
                }
                else
                {
                    var newList = treeNodes.AsQueryable().OrderBy("Node." + filter.Sort + " desc").ToList();
                    treeNodes.Clear();
                    treeNodes.AddRange(newList);
                }
            }
            else
            {
                if (filter.Orders != null && filter.Orders.Any())
                {
                    var orderBy = "";
                    foreach (var item in filter.Orders)
                    {
                        // Example: Orders [CODE asc, NAME desc] gives "Node.CODE asc,Node.NAME
                        // desc" after the trailing comma is trimmed.
                        orderBy = $"{orderBy}{"Node." + item.Field}{(item.Order == DbOrder.ASC ? " asc," : " desc,")}";
                    }
                    orderBy = orderBy.TrimEnd(',');
                    var newList = treeNodes.AsQueryable().OrderBy(orderBy).ToList();
                    treeNodes.Clear();
                    treeNodes.AddRange(newList);
                }
            }

            return treeNodes;
        }

        /// <summary>
        /// Checks added and modified entities, saves, then recalculates IS_LEAF for each tree type
        /// that took part and saves those corrections in a second round trip. It returns the row
        /// count of the first save only.
        /// </summary>
        public override int SaveChanges()
        {
            #region 监听业务模块中实体初始字段
            // 监听新建和修改状态的实体，并返回实体集
            var entities =
                from e in ChangeTracker.Entries()
                where e.State == EntityState.Added
                || e.State == EntityState.Modified
                select e.Entity;

            //监听删除的数据
            var deletedDataSet = ChangeTracker.Entries()
              .Where(e => e.State == EntityState.Deleted)
              .Select(e => e.Entity);

            // Only the first entity of each type name is examined for tree handling. The ORG_ID
            // recorded for a type therefore comes from that first entity.
            var modeList = new List<string>();//收集修改类型
            var typeDict = new Dictionary<Type, Guid>();//收集修改类型
            var isTreeTable = false;//判断是否有修改或新增树结构表
            foreach (var item in entities)
            {
                // Validator.ValidateObject without validateAllProperties checks only [Required]
                // members, throwing at the first failure. The list therefore holds at most one
                // exception, which becomes a DomainException before anything is saved.
                var validationContext = new ValidationContext(item);
                // 手动验证系统维护的实体
                var validationErrors = new List<ValidationException>();
                try
                {
                    Validator.ValidateObject(item, validationContext);
                }
                catch (ValidationException dbEx)
                {
                    validationErrors.Add(dbEx);
                }
                if (validationErrors.Count > 0)
                {
                    //错误信息处理
                    var errorBuilder = new StringBuilder();
                    validationErrors
                        .ForEach(ve => errorBuilder.AppendLine(ve.Message));
                    throw new DomainException(errorBuilder.ToString());
                }

                var type = item.GetType();
                if (!modeList.Contains(type.Name))
                {
                    modeList.Add(type.Name);
                    // Tree types are found by the name of their direct base type, so a type that
                    // derives from a tree base through another class is not detected.
                    if (type.BaseType.Name.StartsWith("TreeEntityBase`1") || type.BaseType.Name.StartsWith("MesTreeEntityBase"))
                    {
                        isTreeTable = true;
                        // A null ORG_ID becomes Guid.Empty. The value goes through ToString and
                        // Guid.Parse, so the property must hold a Guid or a string in Guid format.
                        dynamic orgId = type.GetProperty("ORG_ID").GetValue(item);
                        if (orgId == null) orgId = Guid.Empty;
                        typeDict.TryAdd(type, Guid.Parse(orgId.ToString()));
                    }
                }
            }

            // Type names already handled among added or modified entities are skipped here, since
            // modeList is shared between the two loops.
            foreach (var item in deletedDataSet)
            {
                var type = item.GetType();
                if (!modeList.Contains(type.Name))
                {
                    modeList.Add(type.Name);
                    // Deleted entities count as tree data only when they are MesTreeEntityBase
                    // instances. Their ORG_ID must be non-null, because ToString is called on it
                    // directly.
                    if (item is MesTreeEntityBase)
                    {
                        isTreeTable = true;
                        typeDict.TryAdd(type, Guid.Parse(type.GetProperty("ORG_ID").GetValue(item).ToString()));
                    }
                }
            }
            #endregion

            try
            {
                var count = base.SaveChanges();
                if (isTreeTable)
                {
                    foreach (var item in typeDict)
                    {
                        // base.GetType() returns the runtime type of this context, so the lookup
                        // finds the public generic InitTreeData. MakeGenericMethod then closes it
                        // over each recorded entity type.
                        var initMethod = base.GetType().GetMethod("InitTreeData",
                    BindingFlags.Public
                    | BindingFlags.Instance
                    | BindingFlags.Static);
                        initMethod.MakeGenericMethod(item.Key).Invoke(this, new object[] { item.Value });
                    }
                    // base.SaveChanges is used so that the IS_LEAF corrections are saved without
                    // running validation and tree handling again.
                    var count1 = base.SaveChanges();
                }
                return count;
            }
            catch (DbUpdateException ex)
            {
                // HandleDbUpdateException throws a DomainException on every path, so the error
                // reaches the caller with a formatted message.
                HandleDbUpdateException(ex);
                return 0;
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// Only a failure tied to exactly one entry gets the entity's ID added to the message.
        /// Failures involving several entries, or none, give the inner or outer exception message
        /// on its own.
        /// </summary>
        public void HandleDbUpdateException(DbUpdateException ex)
        {
            var dbType = this.DBType();
            if (ex.Entries.Count == 1)
            {
                var entryEntity = ex.Entries.FirstOrDefault();

                var data = entryEntity.Entity;
                ExceptionThrow(ex, dbType, data);
            }
            else
            {
                throw new DomainException(ex.InnerException != null ? ex.InnerException.Message : ex.Message);
            }
        }

        /// <summary>
        /// The entity must have an ID property; its value is appended to every message as
        /// "[ID]:value". On SQL Server the SqlException number chooses the text. For other
        /// databases, or when the base exception is not a SqlException, the inner or outer message
        /// is used.
        /// </summary>
        private void ExceptionThrow(DbUpdateException ex, DataBaseType dbType, object data)
        {
            var dataTypeName = data.GetType().Name;
            var id = data.GetType().GetProperty("ID").GetValue(data); // main data's ID
            if (dbType == DataBaseType.SQL)
            {
                var dbEx = ex.GetBaseException() as SqlException;
                if (dbEx != null)
                {
                    var errorMsg = "";

                    switch (dbEx.Number)
                    {
                        case 547:// Foreign Key violation
                            errorMsg = dbEx.Message;
                            break;
                        case 2627:// Unique constraint error
                        case 2601:// Duplicated key row error
                            errorMsg = dbEx.Message;
                            break;
                        case 50000://存储过程自定义异常给前端
                            // The text before the first colon of the first SQL error is kept, with
                            // a prefix. For example "Stock too low: item 5" keeps "Stock too low".
                            errorMsg = CustomErrorFormatter(dbEx);
                            break;
                        default:
                            errorMsg = dbEx.Message;
                            break;
                    }
                    errorMsg = $@"{errorMsg}[{"ID"}]:{id}";
                    throw new DomainException(errorMsg);
                }
            }

            string ForeignKeyConstraintMessage = ex.InnerException != null ? ex.InnerException.Message : ex.Message;

            ForeignKeyConstraintMessage = $@"{ForeignKeyConstraintMessage}[{"ID"}]:{id}";
            throw new DomainException(ForeignKeyConstraintMessage);
        }

        /// <summary>
        /// Appends one "[label]:value," fragment. The label is the property's DescriptionAttribute
        /// text or else the property's type name, and a null value prints as nothing. Example:
        /// Description "Code" with value A1 appends "[Code]:A1,".
        /// </summary>
        private static string GetProMsgVal(object data, string columnsMsg, PropertyInfo p)
        {
            var desc = p.GetAttribute<System.ComponentModel.DescriptionAttribute>(false);
            if (desc != null)
            {
                columnsMsg = $"{columnsMsg}[{desc.Description}]:{p.GetValue(data)?.ToString()},";
            }
            else
            {
                columnsMsg = $"{columnsMsg}[{p.PropertyType.Name}]:{p.GetValue(data)?.ToString()},";
            }

            return columnsMsg;
        }

        /// <summary>
        /// Reads a SQL Server duplicate-key message. The table comes from 'dbo.&lt;name&gt;', the
        /// column from an 'IX_&lt;table&gt;_&lt;column&gt;' or 'AK_&lt;table&gt;_&lt;column&gt;'
        /// index name, and the value from the parentheses. Null is returned when the table or the
        /// index name is not found.
        /// </summary>
        public string UniqueErrorFormatter(SqlException ex)
        {
            var errorMessage = ex.Errors[0]?.Message;

            var matchTable = UniqueConstraintRegex_Table.Match(errorMessage);
            if (!matchTable.Success)
            {
                return null;
            }

            string tableName = matchTable?.Groups[1]?.Value; // Table name which caused the index violation.

            var constrainRegex = new Regex("'IX_" + tableName + "_(\\w*)'", RegexOptions.Compiled);
            var matchColumn = constrainRegex.Match(errorMessage);
            if (!matchColumn.Success)
            {
                constrainRegex = new Regex("'AK_" + tableName + "_(\\w*)'", RegexOptions.Compiled);
                matchColumn = constrainRegex.Match(errorMessage);
                if (!matchColumn.Success)
                {
                    return null;
                }
            }
            string constraintColumn = matchColumn?.Groups[1]?.Value; // Column name in the unique constraint index.


            string constraintColumnValue = "";
            // The value is the text after the first "(" minus the last two characters. Example: a
            // message ending "(A01)." gives A01.
            var p = errorMessage.IndexOf("(", StringComparison.Ordinal);
            if (p > 0)
            {
                constraintColumnValue = errorMessage.Substring(p + 1, errorMessage.Length - p - 3);
            }


            return $"存在重复的键，字段：{constraintColumn},值：{constraintColumnValue}";
        }

        /// <summary>
        /// The statement kind is read from characters 4 to 9 of the first error message. Example:
        /// "The DELETE statement conflicted…" gives DELETE, and "The MERGE statement…" gives "MERGE
        /// " before Trim. Inserts, merges and updates report the matched table text; other
        /// statements try to name the referencing table and column.
        /// </summary>
        public string ForeignKeyErrorFormatter(SqlException ex)
        {
            var errorMessage = ex.Errors[0]?.Message;
            var sqlType = errorMessage?.Substring(4, 6)?.Trim();
            var matchTable = ForeignKeyRegex_Table.Match(errorMessage);
            if (!matchTable.Success)
            {
                return null;
            }

            string tableName = matchTable?.Groups[1]?.Value; // Table name which caused the index violation.

            if (sqlType == Operation_Merge || sqlType == Operation_Insert)
            {
                // Interpolating the Match object prints the matched text, for example table
                // "dbo.Orders".
                return $@"新增数据时,外键约束报错:{matchTable}";
            }
            else if (sqlType == Operation_Update)
            {
                return $@"更新数据时,外键约束报错:{matchTable}";
            }
            else
            {
                var matchColumn = ForeignKeyRegex_Column.Match(errorMessage);
                if (!matchColumn.Success)
                {
                    return null;
                }

                string columnName = matchColumn?.Groups[1]?.Value; // Column name in the foreign key constraint.

                // The referencing table is taken from a quoted constraint name shaped
                // FK_<table>_<other>_<column>. Example: table Orders, column CustomerId and
                // "FK_Orders_Lines_CustomerId" give Lines.
                var foreignKeyRegex = new Regex("\"FK_" + tableName + "_(\\w*)_" + columnName + "\"", RegexOptions.Compiled);
                var foreignMatchTable = foreignKeyRegex.Match(errorMessage);
                if (!foreignMatchTable.Success)
                {
                    return null;
                }
                string foreignTableName = foreignMatchTable?.Groups[1]?.Value; // Table name in the foreign key constraint.
                return $@"删除数据时,外键约束报错:表[{foreignTableName}],字段：[{columnName}]";
            }
        }

        public string CustomErrorFormatter(SqlException ex)
        {
            var errorMessage = ex.Errors[0]?.Message;
            string customInformation = errorMessage?.Split(":")?.First();

            return $@"自定义错误：{customInformation}";
        }
        /// <summary>
        /// Captures the word after 'dbo. in single quotes, which UniqueErrorFormatter uses as the
        /// table name.
        /// </summary>
        private readonly Regex UniqueConstraintRegex_Table =
    new Regex("'dbo.(\\w*)'", RegexOptions.Compiled);

        /// <summary>
        /// Captures the table name from the table "dbo.X" part of a foreign-key conflict message.
        /// </summary>
        private readonly Regex ForeignKeyRegex_Table =
            new Regex("table \"dbo.(\\w*)\"", RegexOptions.Compiled);

        /// <summary>
        /// Captures the column name from the column 'X' part of a foreign-key conflict message.
        /// </summary>
        private readonly Regex ForeignKeyRegex_Column =
            new Regex("column '(\\w*)'", RegexOptions.Compiled);

        private readonly string Operation_Insert = "INSERT";
        private readonly string Operation_Merge = "MERGE";
        private readonly string Operation_Update = "UPDATE";
        private readonly string Operation_Delete = "DELETE";

        /// <summary>
        /// Makes IS_LEAF agree with the presence of children for type T. Rows flagged as leaves
        /// that have children are cleared, and non-leaf rows without children are flagged. Both
        /// queries cover all rows of T. The changes are only staged with UpdateEntities, so the
        /// caller must save afterwards, as SaveChanges does.
        /// </summary>
        public void InitTreeData<T>(Guid orgId) where T : TreeEntityBase<T>, new()
        {
            var changeDatas = new List<T>();
            // Tracked queries (isTracking true) so the changed flags belong to entities this
            // context already tracks.
            var idleData = this.GetEntities<T>(i => i.IS_LEAF && i.Nav_Children.Any(), null, true).ToList();
            if (idleData.Any())
            {
                idleData.ForEach(i => i.IS_LEAF = false);
                changeDatas.AddRange(idleData);
            }
            var childrenData = this.GetEntities<T>(i => !i.IS_LEAF && !i.Nav_Children.Any(), null, true).ToList();
            if (childrenData.Any())
            {
                childrenData.ForEach(i => i.IS_LEAF = true);
                changeDatas.AddRange(childrenData);
            }
            if(changeDatas.Any())
                this.UpdateEntities<T>(changeDatas);
        }

        /// <summary>
        /// The behavior argument is not passed on; the SQL runs through ExecuteSqlRawAsync and
        /// returns the affected-row count.
        /// </summary>
        public async Task<int> ExecuteSqlCommandAsync(TransactionalBehavior transactionalBehavior, string sql, params object[] parameters)
        {
            return await this.Database.ExecuteSqlRawAsync(sql, parameters);
        }

        /// <summary>
        /// Performs the same [Required] validation as SaveChanges and throws DomainException before
        /// saving. The IS_LEAF correction and the DbUpdateException formatting of the synchronous
        /// path are not done here.
        /// </summary>
        public override async Task<int> SaveChangesAsync(CancellationToken cancellationToken = default(CancellationToken))
        {
            #region BaseSaveChanges

            var entities =
                from e in ChangeTracker.Entries()
                where e.State == EntityState.Added
                    || e.State == EntityState.Modified
                select e.Entity;

            foreach (var entity in entities)
            {
                var validationContext = new ValidationContext(entity);

                // 手动验证系统维护的实体
                var dbExceptions = new List<ValidationException>();
                try
                {
                    Validator.ValidateObject(entity, validationContext);
                }
                catch (ValidationException dbEx)
                {
                    dbExceptions.Add(dbEx);
                }
                if (dbExceptions.Count > 0)
                {

                    var errorBuilder = new StringBuilder();
                    dbExceptions
                        .ForEach(ve => errorBuilder.AppendLine(ve.Message));

                    //这里对错误进行处理
                    throw new DomainException(errorBuilder.ToString());
                }


            }

            #endregion

            return await base.SaveChangesAsync(cancellationToken);
        }

        /// <summary>
        /// Only the outermost call opens a database transaction; nested calls just increase the
        /// depth. Example: Begin, Begin, Commit leaves depth 1 and the transaction open, and a
        /// second Commit brings it to 0 and commits.
        /// </summary>
        public void BeginTransaction()
        {
            _transactionLocker++;
            if (_dbContextTransaction != null)
                return;
            _dbContextTransaction = Database.BeginTransaction();
        }

        public void CommitTransaction()
        {
            // With no open transaction, the call does nothing and the depth stays unchanged.
            if (_dbContextTransaction == null)
                return;

            this._transactionLocker--;
            if (_transactionLocker == 0)
            {
                _dbContextTransaction.Commit();
                _dbContextTransaction.Dispose();
                _dbContextTransaction = null;
            }
        }

        /// <summary>
        /// Rolls back the whole shared transaction at any nesting depth. Outer CommitTransaction
        /// calls then find no transaction and return without effect.
        /// </summary>
        public void RollbackTransaction()
        {
            if (_dbContextTransaction == null)
                return;
            this._transactionLocker = 0;
            _dbContextTransaction.Rollback();
            _dbContextTransaction.Dispose();
            _dbContextTransaction = null;
        }
        #region 增加数据

        /// <summary>
        /// 增加实体
        /// </summary>
        public T AddEntity<T>(T entity) where T : class
        {
            // A null entity is ignored and returns null. Otherwise the entity is tracked as Added
            // and the tracked instance is returned.
            if (entity == null)
                return null;

            //添加数据
            return Add(entity).Entity;
        }

        /// <summary>
        /// 批量增加
        /// </summary>
        /// <param name="entities">实体集</param>
        public void AddEntities<T>(IEnumerable<T> entities) where T : class
        {
            if (entities == null || !entities.Any())
                return;
            // The finally block sets automatic change detection back to true even when AddRange
            // throws. The flag ends true whatever it was before.
            ChangeTracker.AutoDetectChangesEnabled = false;//性能优化，批量增加时关闭动态检测，批量增加完毕设置为true
            try
            {
                AddRange(entities);
            }
            finally
            {
                ChangeTracker.AutoDetectChangesEnabled = true;
            }
        }

        #endregion

        #region 更新数据
        /// <summary>
        /// 更新数据
        /// </summary>
        /// <param name="entity"></param>
        public void UpdateEntity<T>(T entity) where T : class
        {
            // Update marks the whole entity Modified, so every property is written on the next
            // save.
            ChangeTracker.AutoDetectChangesEnabled = false;//性能优化，批量增加时关闭动态检测，批量增加完毕设置为true
            try
            {
                Update(entity);
            }
            finally
            {
                ChangeTracker.AutoDetectChangesEnabled = true;
            }
        }

        public void UpdateEntities<T>(IEnumerable<T> entities) where T : class
        {
            if (entities == null || !entities.Any())
                return;
            ChangeTracker.AutoDetectChangesEnabled = false;//性能优化，批量增加时关闭动态检测，批量增加完毕设置为true
            try
            {
                UpdateRange(entities);
            }
            finally
            {
                ChangeTracker.AutoDetectChangesEnabled = true;
            }
        }

        /// <summary>
        /// Without field names every property of each entity is marked Modified. With field names
        /// only those properties are flagged, and "ID" is skipped because a key property cannot be
        /// marked modified.
        /// </summary>
        public void UpdateEntities<T>(IEnumerable<T> entities, params string[] updateField) where T : class
        {
            if (entities == null || !entities.Any())
                return;

            if (updateField == null || !updateField.Any())
            {
                ChangeTracker.AutoDetectChangesEnabled = false;//性能优化，批量增加时关闭动态检测，批量增加完毕设置为true
                try
                {
                    UpdateRange(entities);
                }
                finally
                {
                    ChangeTracker.AutoDetectChangesEnabled = true;
                }
            }
            else
            {
                // Entry attaches nothing here; it only reaches the entity's property entries, so
                // the entities should already be tracked by this context for the flags to matter.
                foreach (var entity in entities)
                {
                    var o = this.Entry(entity);
                    foreach (var u in updateField)
                    {
                        if (u != "ID")
                            o.Property(u).IsModified = true;
                    }
                }
            }
        }


        #endregion

        #region 删除数据

        /// <summary>
        /// Entities are marked Deleted and are removed on the next save; SaveChanges then checks
        /// whether they are tree types.
        /// </summary>
        public void DeleteEntities<T>(IEnumerable<T> entities) where T : class
        {
            if (entities == null || !entities.Any())
                return;


            ChangeTracker.AutoDetectChangesEnabled = false;//性能优化，批量增加时关闭动态检测，批量增加完毕设置为true
            try
            {
                RemoveRange(entities);
            }
            finally
            {
                ChangeTracker.AutoDetectChangesEnabled = true;
            }
        }
        #endregion


        public DataBaseType GetDataBaseType()
        {
            return this.DBType();
        }

        /// <summary>
        /// 根据表达式获取单个实体
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="expression">表达式</param>
        /// <param name="selectField">选择字段</param>
        /// <returns></returns>
        public T GetEntity<T>(Expression<Func<T, bool>> expression, string[] selectField, params string[] paths) where T : class
        {
            // This overload reads without tracking, unlike the bool overload below, whose default
            // is true.
            return GetEntity(expression, selectField, false, paths);
        }

        /// <summary>
        /// 根据表达式获取单个实体
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="expression">表达式</param>
        /// <param name="selectField">选择字段</param>
        /// <returns></returns>
        public T GetEntity<T>(Expression<Func<T, bool>> expression, string[] selectField, bool isTracking = true, params string[] paths) where T : class
        {
            // Ordering by ID ascending makes FirstOrDefault pick the same row each time for the
            // same data.
            var orders = new Dictionary<string, DbOrder> { { "ID", DbOrder.ASC } };
            return GetEntity(expression, orders, selectField, isTracking, paths);
        }

        #region IQueryable
        /// <summary>
        /// 根据表达式获取单个实体
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="expression">表达式</param>
        /// <param name="orders">DbOrder排序</param>
        /// <param name="selectField">选择字段</param>
        /// <returns></returns>
        public T GetEntity<T>(Expression<Func<T, bool>> expression, Dictionary<string, DbOrder> orders, string[] selectField, bool isTracking = true, params string[] paths) where T : class
        {
            // The Orderable wrapper takes no custom ordering in this overload, so only the orders
            // dictionary is applied.
            var queryTable = DoGetQueryTable(expression, isTracking, paths);
            //Dynamic LINQ Order By (结果分组)
            var orderOb = new Orderable<T>(queryTable);
            queryTable = orderOb.Queryable;
            var haveOrderBy = false;

            if (orders == null)
                orders = new Dictionary<string, DbOrder>();

            // When the caller passes an empty dictionary, the ID entry is added to that same
            // dictionary object.
            if (!orders.Any())//防止有分页，但是没有排序字段的情况
                orders.TryAdd("ID", DbOrder.ASC);

            if (orders != null && orders.Any())
            {
                foreach (var order in orders)
                {
                    // haveOrderBy is false for the first key and true afterwards, telling
                    // SetQueryableOrder whether an ordering has already been applied.
                    queryTable = queryTable.SetQueryableOrder(order.Key, order.Value.GetDescription(), haveOrderBy);
                    haveOrderBy = true;
                }
            }

            // Projection comes after ordering, so the sort can use columns that the projection
            // does not keep.
            if (selectField != null && selectField.Any())
                queryTable = DynamicSelect(selectField, queryTable);

            return queryTable.FirstOrDefault();
        }

        /// <summary>
        /// 根据表达式获取实体数量
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="expression">表达式</param>
        /// <returns></returns>
        public int GetCount<T>(Expression<Func<T, bool>> expression) where T : class
        {
            // Runs a tracked query through DoGetQueryTable and counts it in the database with no
            // includes.
            var queryTable = DoGetQueryTable<T>(expression);
            return queryTable.Count();
        }

        /// <summary>
        /// 根据表达式获取所有数据（跟踪）
        /// </summary>
        public IEnumerable<T> GetEntities<T>(Expression<Func<T, bool>> expression) where T : class
        {
            // Tracked read of all rows matching expression, with no projection or includes.
            return GetEntities(expression, null, true);
        }

        /// <summary>
        /// 根据表达式获取所有数据
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="expression">表达式</param>
        /// <param name="selectField">选择字段</param>
        /// <returns></returns>
        public IEnumerable<T> GetEntities<T>(Expression<Func<T, bool>> expression, string[] selectField, params string[] paths) where T : class
        {
            return GetEntities(expression, selectField, true, paths);
        }

        /// <summary>
        /// 根据表达式获取所有数据
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="expression">表达式</param>
        /// <param name="selectField">选择字段</param>
        /// <returns></returns>
        public IEnumerable<T> GetEntities<T>(Expression<Func<T, bool>> expression, string[] selectField, bool isTracking = true, params string[] paths) where T : class
        {
            // The list is built at once, so the query runs in this call and not when the result is
            // enumerated.
            var queryTable = DoGetQueryTable<T>(expression, isTracking, paths);

            if (selectField != null && selectField.Any())
            {
                queryTable = DynamicSelect(selectField, queryTable);
            }

            return queryTable.ToList();
        }
        #endregion


        /// <summary>
        /// Tracked variant with no custom ordering action.
        /// </summary>
        public IEnumerable<T> GetOrderEntities<T>(Expression<Func<T, bool>> expression, Dictionary<string, DbOrder> orders, string[] selectField, params string[] paths) where T : class
        {
            return GetOrderEntities(expression, orders, null, selectField, true, paths);
        }

        public IEnumerable<T> GetOrderEntities<T>(Expression<Func<T, bool>> expression, Dictionary<string, DbOrder> orders, string[] selectField, bool isTracking = true, params string[] paths) where T : class
        {
            return GetOrderEntities(expression, orders, null, selectField, isTracking, paths);
        }
        /// <summary>
        /// 根据表达式获取所有数据,同时可以Orderby多个字段
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="expression"></param>
        /// <param name="orders"></param>
        /// <param name="orderBy"></param>
        /// <param name="selectField"></param>
        /// <param name="paths"></param>
        /// <returns></returns>
        public IEnumerable<T> GetOrderEntities<T>(Expression<Func<T, bool>> expression, Dictionary<string, DbOrder> orders,
            Action<IOrderable<T>> orderBy, string[] selectField, bool isTracking = true, params string[] paths) where T : class
        {
            // The custom ordering action is applied first, then each orders entry in dictionary
            // order.
            var queryTable = DoGetQueryTable(expression, isTracking, paths);

            //Dynamic LINQ Order By (结果分组)
            var orderOb = new Orderable<T>(queryTable);
            var haveOrderBy = false;
            if (orderBy != null)
            {
                orderBy(orderOb);
            }
            queryTable = orderOb.Queryable;
            if (orders != null && orders.Any())
            {
                foreach (var order in orders)
                {
                    queryTable = queryTable.SetQueryableOrder(order.Key, order.Value.GetDescription(), haveOrderBy);
                    haveOrderBy = true;
                }
            }

            if (selectField != null && selectField.Any())
            {
                queryTable = DynamicSelect(selectField, queryTable);
            }

            return queryTable.ToList();
        }
        public PagedResultDto<T> GetOrderPageEntities<T>(Expression<Func<T, bool>> expression, Dictionary<string, DbOrder> orders, string[] selectField, int pageSize, int startIndex, params string[] paths) where T : class
        {
            return GetOrderPageEntities(expression, orders, selectField, pageSize, startIndex, true, paths);
        }

        public PagedResultDto<T> GetOrderPageEntities<T>(Expression<Func<T, bool>> expression, Dictionary<string, DbOrder> orders,
            string[] selectField, int pageSize, int startIndex, bool isTracking = true, params string[] paths) where T : class
        {
            return GetOrderPageEntities(expression, orders, selectField, pageSize, startIndex, null, isTracking, paths);
        }
        #region GetPageEntities
        /// <summary>
        /// Ordered paging with no projection. The total is counted on the filtered and ordered
        /// query before Skip and Take, so it covers all matching rows, not just one page.
        /// </summary>
        public PagedResultDto<T> GetOrderPageEntities<T>(Expression<Func<T, bool>> expression, Dictionary<string, DbOrder> orders, int pageSize, int startIndex, Action<IOrderable<T>> orderBy, bool isTracking = true, params string[] paths) where T : class
        {
            // A pageSize of 0 throws. A negative pageSize is passed to Take unchanged.
            if (pageSize == 0)
            {
                throw new Exception("请设置PageSize");
            }
            var queryTable = DoGetQueryTable(expression, isTracking, paths);

            //Dynamic LINQ Order By (结果分组)
            var orderOb = new Orderable<T>(queryTable);
            var haveOrderBy = false;
            if (orderBy != null)
            {
                orderBy(orderOb);
            }
            queryTable = orderOb.Queryable;

            if (orders != null && orders.Any())
            {
                foreach (var order in orders)
                {
                    queryTable = queryTable.SetQueryableOrder(order.Key, order.Value.GetDescription(), haveOrderBy);
                    haveOrderBy = true;
                }
            }

            var resultDto = new PagedResultDto<T>();

            // Two database queries are run: one for the total count and one for the page. Example:
            // 45 matching rows with startIndex 40 and pageSize 20 give TotalCount 45 and 5 items.
            resultDto.TotalCount = queryTable.Count();
            resultDto.Items = queryTable.Skip(startIndex).Take(pageSize).ToArray();

            return resultDto;
        }
        /// <summary>
        /// Same as the overload above, plus a DynamicSelect projection applied before counting and
        /// paging.
        /// </summary>
        public PagedResultDto<T> GetOrderPageEntities<T>(Expression<Func<T, bool>> expression, Dictionary<string, DbOrder> orders,
            string[] selectField, int pageSize, int startIndex, Action<IOrderable<T>> orderBy, bool isTracking = true, params string[] paths) where T : class
        {
            if (pageSize == 0)
            {
                throw new Exception("请设置PageSize");
            }
            var queryTable = DoGetQueryTable<T>(expression, isTracking, paths);

            //Dynamic LINQ Order By (结果分组)
            var orderOb = new Orderable<T>(queryTable);
            var haveOrderBy = false;
            if (orderBy != null)
            {
                orderBy(orderOb);
            }
            queryTable = orderOb.Queryable;
            if (orders != null && orders.Any())
            {
                foreach (var order in orders)
                {
                    queryTable = queryTable.SetQueryableOrder(order.Key, order.Value.GetDescription(), haveOrderBy);
                    haveOrderBy = true;
                }
            }

            if (selectField != null && selectField.Any())
            {
                queryTable = DynamicSelect(selectField, queryTable);
            }
            var resultDto = new PagedResultDto<T>();

            resultDto.TotalCount = queryTable.Count();
            resultDto.Items = queryTable.Skip(startIndex).Take(pageSize).ToArray();

            return resultDto;
        }

        #region  async
        /// <summary>
        /// Async variants: CountAsync and ToArrayAsync run the same two queries as the synchronous
        /// paging methods without blocking the thread.
        /// </summary>
        public async Task<PagedResultDto<T>> GetOrderPageEntitiesSync<T>(Expression<Func<T, bool>> expression, Dictionary<string, DbOrder> orders, int pageSize, int startIndex, params string[] paths) where T : class
        {
            return await GetOrderPageEntitiesSync<T>(expression, orders, pageSize, startIndex, true, paths);
        }

        public async Task<PagedResultDto<T>> GetOrderPageEntitiesSync<T>(Expression<Func<T, bool>> expression, Dictionary<string, DbOrder> orders, int pageSize, int startIndex, bool isTracking = true, params string[] paths) where T : class
        {
            return await GetOrderPageEntitiesSync<T>(expression, orders, pageSize, startIndex, null, isTracking, paths);
        }
        public async Task<PagedResultDto<T>> GetOrderPageEntitiesSync<T>(Expression<Func<T, bool>> expression, Dictionary<string, DbOrder> orders, int pageSize, int startIndex, Action<IOrderable<T>> orderBy, bool isTracking = true, params string[] paths) where T : class
        {
            // Like the synchronous paging overload, a pageSize of 0 throws before any query is
            // built.
            if (pageSize == 0)
            {
                throw new Exception("请设置PageSize");
            }
            var queryTable = DoGetQueryTable(expression, isTracking, paths);

            //Dynamic LINQ Order By (结果分组)
            var orderOb = new Orderable<T>(queryTable);
            var haveOrderBy = false;
            if (orderBy != null)
            {
                orderBy(orderOb);
            }
            queryTable = orderOb.Queryable;
            if (orders != null && orders.Any())
            {
                foreach (var order in orders)
                {
                    queryTable = queryTable.SetQueryableOrder(order.Key, order.Value.GetDescription(), haveOrderBy);
                    haveOrderBy = true;
                }
            }

            var resultDto = new PagedResultDto<T>();

            resultDto.TotalCount = await queryTable.CountAsync();
            resultDto.Items = await queryTable.Skip(startIndex).Take(pageSize).ToArrayAsync();

            return resultDto;
        }
        #endregion

        /// <summary>
        /// 分页获取实体数据
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="expression"></param>
        /// <param name="orders"></param>
        /// <param name="selectField"></param>
        /// <param name="pageSize"></param>
        /// <param name="startIndex"></param>
        /// <param name="paths"></param>
        /// <returns></returns>
        public PagedResultDto<T> GetPageEntities<T>(Expression<Func<T, bool>> expression, Dictionary<string, DbOrder> orders,
            string[] selectField, int pageSize, int startIndex, Action<IOrderable<T>> orderBy, bool isTracking = true, params string[] paths) where T : class
        {
            // Same steps as the projected GetOrderPageEntities overload: filter, custom ordering,
            // orders dictionary, projection, count, then page.
            if (pageSize == 0)
                throw new Exception("请设置PageSize");
            var queryTable = DoGetQueryTable(expression, isTracking, paths);

            //Dynamic LINQ Order By (结果分组)
            var orderOb = new Orderable<T>(queryTable);
            var haveOrderBy = false;
            if (orderBy != null)
                orderBy(orderOb);
            queryTable = orderOb.Queryable;
            if (orders != null && orders.Any())
            {
                foreach (var order in orders)
                {
                    queryTable = queryTable.SetQueryableOrder(order.Key, order.Value.GetDescription(), haveOrderBy);
                    haveOrderBy = true;
                }
            }
            if (selectField != null && selectField.Any())
            {
                queryTable = DynamicSelect(selectField, queryTable);
            }

            var resultDto = new PagedResultDto<T>();
            resultDto.TotalCount = queryTable.Count();
            resultDto.Items = queryTable.Skip(startIndex).Take(pageSize).ToArray();
            return resultDto;
        }
        #endregion
        #region private  

        /// <summary>
        /// 执行动态字段查询【EF生成SQL语句的时候设置字段】
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="selectField">返回字段集合</param>
        /// <param name="queryTable"></param>
        /// <returns></returns>
        private IQueryable<T> DynamicSelect<T>(string[] selectField, IQueryable<T> queryTable)
        {
            //无论怎么设置至少返回ORG_ID
            if (!selectField.Contains("ORG_ID"))
                selectField = selectField.Append("ORG_ID").ToArray();
            // Builds a Dynamic LINQ "New(...)" projection of T. Only names without a dot that
            // match a public property of T are kept, and ORG_ID is added first. Example: ["CODE",
            // "Nav_X.NAME", "NOPE"] on a type with CODE and ORG_ID gives "New(CODE,ORG_ID)".
            string selStr = "New(";
            if (selectField != null && selectField.Any())
            {
                var columnArr = selectField;
                Type type = typeof(T);
                foreach (var field in columnArr)
                {
                    if (!field.Contains(".") && type.GetProperty(field) != null)
                    {
                        selStr = $"{selStr}{field},";
                    }
                }
                selStr = selStr.Trim(',');
                selStr = selStr + ")";
                // Select<T> from System.Linq.Dynamic.Core projects back into T, so the SQL selects
                // only the listed columns. The other properties are left at their defaults.
                queryTable = queryTable.Select<T>(selStr);
            }

            return queryTable;
        }


        /// <summary>
        /// 执行查询，返回IQuerytable
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="expression">表达式</param>
        /// <returns></returns>
        private IQueryable<T> DoGetQueryTable<T>(Expression<Func<T, bool>> expression, bool isTracking = true, params string[] paths) where T : class
        {
            // Base query for every typed read: the entity set, an optional filter, string Include
            // paths, then AsNoTracking when isTracking is false.
            IQueryable<T> queryTable = Set<T>().AsQueryable();
            if (expression != null)
                queryTable = queryTable.Where(expression);

            if (paths != null && paths.Any())
            {
                foreach (var path in paths)
                {
                    // Each entry is an EF string include path, for example a navigation name or a
                    // dotted chain of navigations.
                    queryTable = queryTable.Include(path);
                }
            }

            if (!isTracking)
                queryTable = queryTable.AsNoTracking();
            return queryTable;
        }

        private string GetRedisPropertyValue<T>(T entity, string name)
        {
            try
            {
                // Returns the named property's value as a string. An unknown name gives an empty
                // string, and so does a null value, because the NullReferenceException from
                // ToString is caught.
                PropertyInfo[] properties = entity.GetType().GetProperties();
                PropertyInfo property = properties.FirstOrDefault(o => o.Name == name);

                if (property != null)
                {
                    return property.GetValue(entity, null).ToString();
                }
                return string.Empty;
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        #endregion

        /// <summary>
        /// Every entity's table name is set to its display name. Cascade deletes are turned into
        /// Restrict, and decimal columns get decimal(18, 6). Configurations from matching
        /// assemblies in the application folder run after these settings. The finished model is
        /// summarized into the static EFModel.
        /// </summary>
        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            #region 补充外键

            foreach (var entityType in modelBuilder.Model.GetEntityTypes())
            {
                entityType.SetTableName(entityType.DisplayName());

                // With Restrict, deleting a principal that still has dependents fails in the
                // database, and the failure goes through HandleDbUpdateException.
                entityType.GetForeignKeys()
                    .Where(fk => fk.DeleteBehavior == DeleteBehavior.Cascade)
                    .ToList()
                    .ForEach(fk => fk.DeleteBehavior = DeleteBehavior.Restrict);
            }

            #endregion

            #region 设置decimal类型的精度
            foreach (var property in modelBuilder.Model.GetEntityTypes().SelectMany(t => t.GetProperties()).Where(p => p.ClrType == typeof(decimal)))
            {
                property.SetColumnType("decimal(18, 6)");
            }
            #endregion
            #region 配置文件装载
            // Loads every *.Data.dll and this infrastructure assembly from the base directory and
            // applies each IEntityTypeConfiguration found in them.
            var allAssemblyFiles = Directory.GetFiles(System.AppContext.BaseDirectory, "*.Data.dll").ToList();
            var apiAssemblyFiles = Directory.GetFiles(System.AppContext.BaseDirectory, "*NORNEZA.Infrastructure.EF.dll").ToList();
            allAssemblyFiles.AddRange(apiAssemblyFiles);
            if (allAssemblyFiles.Count > 0)
            {
                foreach (string file in allAssemblyFiles)
                {
                    var typeAssembly = Assembly.LoadFrom(file);
                    if (typeAssembly != null)
                    {
                        modelBuilder.ApplyConfigurationsFromAssembly(typeAssembly);
                    }
                }
            }
            #endregion
            base.OnModelCreating(modelBuilder);
            // Rebuilds the shared EFModel each time a model is created, so all contexts read the
            // summary of the latest model.
            GetEfModelByModel((IModel)modelBuilder.Model);
        }

        /// <summary>
        /// Builds one EFModelTable per entity type, named by its CLR type name. Each table lists
        /// the properties with nullable wrappers removed and the foreign keys declared on the
        /// entity. AllForeignKeys also holds the foreign keys behind every navigation, including
        /// collection navigations owned by the principal.
        /// </summary>
        private void GetEfModelByModel(IModel model)
        {
            // The static field is replaced by a fresh, empty model before the tables are added.
            _efModel = new EFModel();
            foreach (var item in model.GetEntityTypes())
            {
                var table = new EFModelTable();
                table.Name = item.ClrType.Name;
                var fields = item.GetProperties().ToList();
                foreach (var field in fields)
                {
                    var entityField = new EFModelField();
                    entityField.FieldType = field.ClrType.GetUnNullableType();
                    entityField.IsNull = field.IsNullable;
                    entityField.Name = field.Name;
                    entityField.TypeName = entityField.FieldType.Name;
                    entityField.PropertyInfo = field.PropertyInfo;
                    table.Fields.Add(entityField);
                }


                var foreignKeys = item.GetForeignKeys().ToList();
                foreach (var foreignKey in foreignKeys)
                {
                    var fk = CreateEFModelForeignKey(foreignKey);
                    if (fk == null) continue;
                    table.ForeignKeys.Add(fk);
                }
                // Navigations whose foreign key is defined on another entity still reach
                // AllForeignKeys. GetModelForeignKey relies on this to resolve collection
                // navigation names.
                var navigations = item.GetNavigations().ToList();
                foreach (var navigation in navigations)
                {
                    if (navigation.ForeignKey == null)
                        continue;

                    var fk = CreateEFModelForeignKey(navigation.ForeignKey);
                    if (fk == null) continue;
                    table.AllForeignKeys.Add(fk);
                }
                _efModel.Tables.Add(table);
            }
        }

        /// <summary>
        /// Returns null for keys with no properties or no navigation in either direction. Only the
        /// first key property is recorded. Example: a dependent key CustomerId with navigation
        /// Customer and inverse collection Orders gives ForeignFieldName CustomerId, ForeignNavName
        /// Customer, ForeignTableName Customer and MasterNavName Orders.
        /// </summary>
        private EFModelForeignKey CreateEFModelForeignKey(IForeignKey fKey)
        {
            if (!fKey.Properties.Any() || fKey.DependentToPrincipal == null && fKey.PrincipalToDependent == null) return null;
            var fk = new EFModelForeignKey
            {
                ForeignFieldName = fKey.Properties[0].Name,
                IsNull = fKey.Properties[0].IsNullable
            };
            if (fKey.DependentToPrincipal != null)
            {
                fk.ForeignNavName = fKey.DependentToPrincipal.Name;
                fk.ForeignTableName = fKey.DependentToPrincipal.PropertyInfo.PropertyType.Name;
            }
            if (fKey.PrincipalToDependent != null)
                fk.MasterNavName = fKey.PrincipalToDependent.Name;
            fk.ForeignKey = fKey;
            return fk;
        }

        /// <summary>
        /// The logger factory that SQL logging has already added its provider to.
        /// </summary>
        private static ILoggerFactory sqlLogFactory;

        /// <summary>
        /// SQL logging is turned on only when the isSqlLog setting is true and the service locator
        /// provides both a logger factory and a provider. It also enables sensitive data logging,
        /// so parameter values appear in the log.
        /// </summary>
        protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
        {
            var isSqlLog = LibUtils.ToBoolean(ConfigurationManager.AppSettings["isSqlLog"]);

            var serviceLocator = ServiceLocator.Instance;
            var loggerFactory = serviceLocator.GetService<ILoggerFactory>();
            var loggerProvider = serviceLocator.GetService<ILoggerProvider>();
            // Interlocked.Exchange stores the current factory and returns the previous one.
            // Example: the first context with factory F gets null back and adds the provider,
            // later contexts with F get F back and skip it, and a switch to another factory adds
            // the provider there too.
            if (isSqlLog && loggerFactory != null && loggerProvider != null)
            {
                // The provider is added once per factory, not on every context.
                if (Interlocked.Exchange(ref sqlLogFactory, loggerFactory) != loggerFactory)
                    loggerFactory.AddProvider(loggerProvider);
                optionsBuilder.EnableSensitiveDataLogging(true).UseLoggerFactory(loggerFactory);
            }

            // The provider is configured here only for contexts built from a name or connection
            // string, on SQL Server or PostgreSQL. Contexts built from injected options rely on
            // those options.
            if (!string.IsNullOrWhiteSpace(namedConnection))
            {
                // Other database types add no provider here, so such a context must get one
                // elsewhere.
                var dbType = this.DBType();
                if (dbType == DataBaseType.SQL)
                {
                    optionsBuilder.UseLazyLoadingProxies(false).UseSqlServer(ConnectionString);
                }
                else if (dbType == DataBaseType.Postgresql)
                {
                    optionsBuilder.UseLazyLoadingProxies(false).UseNpgsql(ConnectionString);
                }
            }
        }

        /// <summary>
        /// Builds the summary from this context's Model if no model has been built yet. Table names
        /// match CLR type names regardless of case, and a null or empty name returns null.
        /// </summary>
        public EFModelTable GetModelTable(string tableName)
        {
            if (_efModel == null && Model != null) GetEfModelByModel(Model);
            if (_efModel == null || _efModel.Tables == null || string.IsNullOrEmpty(tableName)) return null;
            return _efModel.Tables.FirstOrDefault(t => string.Compare(t.Name, tableName, true) == 0);
        }

        public List<EFModelForeignKey> GetModelForeignKey(string tableName)
        {
            var table = GetModelTable(tableName);
            if (table == null) return null;
            return table.ForeignKeys;
        }

        public EFModelField GetModelField(string tableName, string fieldName)
        {
            var table = GetModelTable(tableName);
            if (table == null) return null;
            return table.Fields.FirstOrDefault(t => string.Compare(t.Name, fieldName, true) == 0);
        }

        /// <summary>
        /// The name is first matched against reference navigations on the table's own foreign keys.
        /// It is then matched against inverse navigation names in AllForeignKeys, which covers
        /// collection navigations.
        /// </summary>
        public EFModelForeignKey GetModelForeignKey(string tableName, string navName)
        {
            var table = GetModelTable(tableName);
            if (table == null) return null;
            var fk = table.ForeignKeys.FirstOrDefault(t => string.Compare(t.ForeignNavName, navName, true) == 0);
            if (fk == null)
            {
                fk = table.AllForeignKeys.FirstOrDefault(t => string.Compare(t.MasterNavName, navName, true) == 0);
            }
            return fk;
        }

        /// <summary>
        /// 通过Id查外键关系
        /// </summary>
        /// <param name="tableName"></param>
        /// <param name="idFieldName"></param>
        /// <returns></returns>
        public EFModelForeignKey GetModelForeignKeyById(string tableName, string idFieldName)
        {
            // Finds the foreign key whose first property has the given name, regardless of case.
            // Example: "customerid" finds the key recorded as CustomerId.
            var table = GetModelTable(tableName);
            if (table == null) return null;
            return table.ForeignKeys.FirstOrDefault(t => string.Compare(t.ForeignFieldName, idFieldName, true) == 0);
        }

        /// <summary>
        /// Runs query on the context's own DbConnection and maps each row with map. OpenConnection
        /// is needed because the command is created from the raw connection, which EF may not have
        /// opened yet.
        /// </summary>
        private List<T> RawSqlQuery<T>(string query, Func<DbDataReader, T> map)
        {
            using (var command = this.Database.GetDbConnection().CreateCommand())
            {
                command.CommandText = query;
                command.CommandType = CommandType.Text;

                this.Database.OpenConnection();

                using (var result = command.ExecuteReader())
                {
                    var entities = new List<T>();

                    while (result.Read())
                    {
                        entities.Add(map(result));
                    }

                    return entities;
                }
            }
        }
    }
}
