using NORNEZA.Infrastructure.Utility;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;

namespace NORNEZA.Infrastructure.Core
{
    /// <summary>
    /// 工作单元，管理数据库
    /// </summary>
    public interface IUnitOfWork : IDependInject
    {
        /// <summary>
        /// 链接字符串
        /// </summary>
        string ConnectionString { get; }

        #region SQL执行
        /// <summary>
        /// Executes the given SQL against the database and returns the number of
        /// rows affected.
        /// </summary>
        //
        // 摘要:
        //     Executes the given SQL against the database and returns the number of
        //     rows affected.
        //
        // 参数:
        //   sql:
        //     The SQL to execute.
        //
        // 返回结果:
        //     Executes the given SQL against the database and returns the number of
        //     rows affected.
        int ExecuteSqlCommand(string sql, params object[] parameters);
        /// <summary>
        /// Executes the given SQL against the database and returns the number of
        /// rows affected.
        /// </summary>
        //
        // 摘要:
        //     Executes the given SQL against the database and returns the number of
        //     rows affected.
        //
        // 参数:
        //   transactionalBehavior:
        //     Controls creation of a transaction for this command.
        //
        //   sql:
        //     The SQL to execute.
        //
        // 返回结果:
        //     Executes the given SQL against the database and returns the number of
        //     rows affected.
        int ExecuteSqlCommand(TransactionalBehavior transactionalBehavior, string sql, params object[] parameters);
        /// <summary>
        /// 执行SQL语句 Reader数据
        /// </summary>
        void ExecuteReader(string sql, ReaderColumn[] readerColumns, Action<System.Data.Common.DbDataReader> readerAction);
        /// <summary>
        /// 执行SQL语句 Reader数据
        /// </summary>
        void ExecuteReader(string sql, ReaderColumn[] readerColumns, DbParameter[] parameters, Action<System.Data.Common.DbDataReader> readerAction);
        /// <summary>
        /// 执行SQL语句 Reader数据
        /// </summary>
        void ExecuteReader(System.Data.CommandType commandType, string sql, ReaderColumn[] readerColumns, DbParameter[] parameters, Action<System.Data.Common.DbDataReader> readerAction);
        /// <summary>
        /// 执行SQL语句 无返回值
        /// </summary>
        int ExecuteNonQuery(System.Data.CommandType commandType, string sql, ReaderColumn[] readerColumns, DbParameter[] parameters);
        //
        // 摘要:
        //     Runs a raw SQL query and returns its rows as elements of the given type.
        //
        // 参数:
        //   elementType:
        //     The .NET type that is mapped to the query columns.
        //
        //   sql:
        //     The SQL to execute.
        //
        // 返回结果:
        //     The elements read by the raw SQL query.
        IEnumerable SqlQuery(Type elementType, string sql, ReaderColumn[] readerColumns, params object[] parameters);
        #endregion

        /// <summary>
        /// 保存数据
        /// </summary>
        int SaveChanges();

        #region 异步事件

        /// <summary>
        /// 异步事件
        /// </summary>
        //
        // 摘要:
        //     Asynchronously executes the given SQL against the database and returns the number
        //     of rows affected.
        //
        // 参数:
        //   transactionalBehavior:
        //     Controls creation of a transaction for this command.
        //
        //   sql:
        //     The SQL to execute.
        //
        //   parameters:
        //     The parameters to apply to the SQL query string.
        //
        // 返回结果:
        //     A task that represents the asynchronous operation. The task result contains
        //     the number of rows affected.
        Task<int> ExecuteSqlCommandAsync(TransactionalBehavior transactionalBehavior, string sql, params object[] parameters);
        /// <summary>
        /// 异步保存方法
        /// </summary>
        /// <param name="cancellationToken">中断跟踪</param>
        /// <returns>修改结果</returns>
        Task<int> SaveChangesAsync(CancellationToken cancellationToken = default);
        #endregion

        #region 事务
        //
        // 摘要:
        //     Begins a new database transaction.
        void BeginTransaction();
        //
        // 摘要:
        //     Completes the current transaction by committing changes to the database.
        void CommitTransaction();
        //
        // 摘要:
        //     Rolls back the state of entities in the context wrapped by the transaction.
        void RollbackTransaction();
        #endregion

        #region 实体基本操作
        /// <summary>
        /// 添加实体
        /// </summary>
        /// <typeparam name="T">数据库操作单元</typeparam>
        /// <param name="entity">正在添加的实体</param>
        /// <returns>返回添加的实体</returns>
        T AddEntity<T>(T entity) where T : class;
        /// <summary>
        /// 添加实体
        /// </summary>
        /// <typeparam name="T">数据库操作单元</typeparam>
        /// <param name="entities">实体列表</param>
        void AddEntities<T>(IEnumerable<T> entities) where T : class;
        /// <summary>
        /// 更新实体
        /// </summary>
        /// <typeparam name="T">实体类型</typeparam>
        /// <param name="entity">正在更新的实体</param>
        void UpdateEntity<T>(T entity) where T : class;
        /// <summary>
        /// 更新实体列表
        /// </summary>
        /// <typeparam name="T">数据库实体</typeparam>
        /// <param name="entities">实体队列</param>
        void UpdateEntities<T>(IEnumerable<T> entities) where T : class;
        /// <summary>
        /// 更新实体列表
        /// </summary>
        /// <typeparam name="T">数据库实体</typeparam>
        /// <param name="updateField">需要过滤的字段列表</param>
        void UpdateEntities<T>(IEnumerable<T> entities, params string[] updateField) where T : class;
        /// <summary>
        /// 删除实体列表
        /// </summary>
        /// <typeparam name="T">数据库实体</typeparam>
        void DeleteEntities<T>(IEnumerable<T> entities) where T : class;
        #endregion

        /// <summary>
        /// 获取数据库类型
        /// </summary>
        DataBaseType GetDataBaseType();
        /// <summary>
        /// 根据条件查询实体
        /// </summary>
        /// <typeparam name="T">数据库操作单元</typeparam>
        /// <param name="expression">查询条件</param>
        /// <param name="selectField">查询的字段</param>
        /// <param name="paths">查询实体之外的导航属性</param>
        /// <returns>满足查询条件的实体</returns>
        T GetEntity<T>(Expression<Func<T, bool>> expression, string[] selectField, params string[] paths) where T : class;
        /// <summary>
        /// 根据条件查询实体
        /// </summary>
        /// <typeparam name="T">数据库操作单元</typeparam>
        /// <param name="expression">查询条件</param>
        /// <param name="selectField">查询的字段</param>
        /// <param name="paths">查询实体之外的导航属性</param>
        /// <returns>满足查询条件的实体</returns>
        T GetEntity<T>(Expression<Func<T, bool>> expression, string[] selectField = null, bool isTracking = true, params string[] paths) where T : class;
        /// <summary>
        /// 根据条件查询实体
        /// </summary>
        /// <typeparam name="T">数据库操作单元</typeparam>
        /// <param name="expression">查询条件</param>
        /// <param name="selectField">查询的字段</param>
        /// <param name="paths">查询实体之外的导航属性</param>
        /// <returns>满足查询条件的实体</returns>
        T GetEntity<T>(Expression<Func<T, bool>> expression, Dictionary<string, DbOrder> orders, string[] selectField, bool isTracking = true, params string[] paths) where T : class;
        /// <summary>
        /// 根据条件查询实体
        /// </summary>
        /// <typeparam name="T">数据库操作单元</typeparam>
        /// <param name="expression">查询条件</param>
        /// <returns>满足查询条件的实体数量</returns>
        int GetCount<T>(Expression<Func<T, bool>> expression) where T : class;
        /// <summary>
        /// 根据条件查询实体
        /// </summary>
        /// <typeparam name="T">数据库操作单元</typeparam>
        /// <param name="expression">查询条件</param>
        /// <param name="paths">查询实体之外的导航属性</param>
        /// <returns>满足查询条件的实体列表</returns>
        IEnumerable<T> GetEntities<T>(Expression<Func<T, bool>> expression, string[] selectField, params string[] paths) where T : class;
        /// <summary>
        /// 根据条件查询实体
        /// </summary>
        /// <typeparam name="T">数据库操作单元</typeparam>
        /// <param name="expression">查询条件</param>
        /// <param name="isTracking">是否需要进行追踪</param>
        /// <param name="paths">查询实体之外的导航属性</param>
        /// <returns>满足查询条件的实体列表</returns>
        IEnumerable<T> GetEntities<T>(Expression<Func<T, bool>> expression, string[] selectField = null, bool isTracking = true, params string[] paths) where T : class;
        /// <summary>
        /// 获取排序实体列表
        /// </summary>
        /// <typeparam name="T">数据库实体</typeparam>
        /// <param name="expression">查询条件</param>
        /// <param name="orders">排序字段</param>
        /// <param name="selectField">查询属性</param>
        /// <param name="paths">查询实体之外的导航属性</param>
        IEnumerable<T> GetOrderEntities<T>(Expression<Func<T, bool>> expression, Dictionary<string, DbOrder> orders, string[] selectField = null, params string[] paths) where T : class;
        /// <summary>
        /// 获取排序实体列表
        /// </summary>
        /// <typeparam name="T">数据库实体</typeparam>
        /// <param name="expression">查询条件</param>
        /// <param name="orders">排序字段</param>
        /// <param name="selectField">查询属性</param>
        /// <param name="isTracking">是否需要进行追踪</param>
        /// <param name="paths">查询实体之外的导航属性</param>
        IEnumerable<T> GetOrderEntities<T>(Expression<Func<T, bool>> expression, Dictionary<string, DbOrder> orders, string[] selectField = null, bool isTracking = true, params string[] paths) where T : class;
        /// <summary>
        /// 获取排序实体列表
        /// </summary>
        IEnumerable<T> GetOrderEntities<T>(Expression<Func<T, bool>> expression, Dictionary<string, DbOrder> orders, Action<IOrderable<T>> orderBy, string[] selectField, bool isTracking = true, params string[] paths) where T : class;
        /// <summary>
        /// 获取排序分页实体列表
        /// </summary>
        /// <typeparam name="T">数据库实体</typeparam>
        /// <param name="expression">查询条件</param>
        /// <param name="orders">排序字段</param>
        /// <param name="selectField">查询属性</param>
        /// <param name="pageSize">每一页的个数</param>
        /// <param name="startIndex">当前起始页</param>
        /// <param name="paths">查询实体之外的导航属性</param>
        PagedResultDto<T> GetOrderPageEntities<T>(Expression<Func<T, bool>> expression, Dictionary<string, DbOrder> orders, string[] selectField, int pageSize, int startIndex, params string[] paths) where T : class;
        /// <summary>
        /// 获取排序分页实体列表
        /// </summary>
        /// <typeparam name="T">数据库实体</typeparam>
        /// <param name="expression">查询条件</param>
        /// <param name="orders">排序字段</param>
        /// <param name="selectField">查询属性</param>
        /// <param name="pageSieze">每一页的个数</param>
        /// <param name="startIndex">当前起始页</param>
        /// <param name="paths">查询实体之外的导航属性</param>
        PagedResultDto<T> GetOrderPageEntities<T>(Expression<Func<T, bool>> expression, Dictionary<string, DbOrder> orders, string[] selectField, int pageSieze, int startIndex, bool isTracking = true, params string[] paths) where T : class;
        /// <summary>
        /// 获取排序分页实体列表
        /// </summary>
        /// <typeparam name="T">数据库实体</typeparam>
        /// <param name="expression">查询条件</param>
        /// <param name="orders">排序字段</param>
        /// <param name="pageSieze">每一页的个数</param>
        /// <param name="startIndex">当前起始页</param>
        /// <param name="paths">查询实体之外的导航属性</param>
        PagedResultDto<T> GetOrderPageEntities<T>(Expression<Func<T, bool>> expression, Dictionary<string, DbOrder> orders, int pageSieze, int startIndex, Action<IOrderable<T>> orderBy, bool isTracking = true, params string[] paths) where T : class;
        /// <summary>
        /// 获取排序分页实体列表
        /// </summary>
        /// <typeparam name="T">数据库实体</typeparam>
        /// <param name="expression">查询条件</param>
        /// <param name="orders">排序字段</param>
        /// <param name="selectField">查询属性</param>
        /// <param name="pageSize">每一页的个数</param>
        /// <param name="startIndex">当前起始页</param>
        /// <param name="paths">查询实体之外的导航属性</param>
        PagedResultDto<T> GetOrderPageEntities<T>(Expression<Func<T, bool>> expression, Dictionary<string, DbOrder> orders, string[] selectField, int pageSize, int startIndex, Action<IOrderable<T>> orderBy, bool isTracking = true, params string[] paths) where T : class;
        /// <summary>
        /// 获取排序分页实体列表
        /// </summary>
        /// <typeparam name="T">数据库实体</typeparam>
        /// <param name="expression">查询条件</param>
        /// <param name="orders">排序字段</param>
        /// <param name="pageSize">每一页的个数</param>
        /// <param name="startIndex">当前起始页</param>
        /// <param name="paths">查询实体之外的导航属性</param>
        Task<PagedResultDto<T>> GetOrderPageEntitiesSync<T>(Expression<Func<T, bool>> expression, Dictionary<string, DbOrder> orders, int pageSize, int startIndex, params string[] paths) where T : class;
        /// <summary>
        /// 获取排序分页实体列表
        /// </summary>
        /// <typeparam name="T">数据库实体</typeparam>
        /// <param name="expression">查询条件</param>
        /// <param name="orders">排序字段</param>
        /// <param name="pageSieze">每一页的个数</param>
        /// <param name="startIndex">当前起始页</param>
        /// <param name="paths">查询实体之外的导航属性</param>
        Task<PagedResultDto<T>> GetOrderPageEntitiesSync<T>(Expression<Func<T, bool>> expression, Dictionary<string, DbOrder> orders, int pageSieze, int startIndex, bool isTracking = true, params string[] paths) where T : class;
        /// <summary>
        /// 获取排序分页实体列表
        /// </summary>
        /// <typeparam name="T">数据库实体</typeparam>
        /// <param name="expression">查询条件</param>
        /// <param name="orders">排序字段</param>
        /// <param name="pageSieze">每一页的个数</param>
        /// <param name="startIndex">当前起始页</param>
        /// <param name="paths">查询实体之外的导航属性</param>
        Task<PagedResultDto<T>> GetOrderPageEntitiesSync<T>(Expression<Func<T, bool>> expression, Dictionary<string, DbOrder> orders, int pageSieze, int startIndex, Action<IOrderable<T>> orderBy, bool isTracking = true, params string[] paths) where T : class;
        /// <summary>
        /// 获取分页实体列表
        /// </summary>
        /// <typeparam name="T">数据库实体</typeparam>
        /// <param name="expression">查询条件</param>
        /// <param name="orders">排序字段</param>
        /// <param name="selectField">查询属性</param>
        /// <param name="pageSieze">每一页的个数</param>
        /// <param name="startIndex">当前起始页</param>
        /// <param name="paths">查询实体之外的导航属性</param>
        PagedResultDto<T> GetPageEntities<T>(Expression<Func<T, bool>> expression, Dictionary<string, DbOrder> orders, string[] selectField, int pageSieze, int startIndex, Action<IOrderable<T>> orderBy, bool isTracking = true, params string[] paths) where T : class;


        /// <summary>
        /// 获取模型数据
        /// </summary>
        EFModelTable GetModelTable(string tableName);
        /// <summary>
        /// 获取模型数据
        /// </summary>
        EFModelField GetModelField(string tableName, string fieldName);
        /// <summary>
        /// 获取模型数据
        /// </summary>
        EFModelForeignKey GetModelForeignKey(string tableName, string navName);
        /// <summary>
        /// 获取模型数据
        /// </summary>
        List<EFModelForeignKey> GetModelForeignKey(string tableName);
        /// <summary>
        /// 获取模型数据
        /// </summary>
        EFModelForeignKey GetModelForeignKeyById(string tableName, string idFieldName);


        /// <summary>
        /// 获取树形数据
        /// </summary>
        IEnumerable<TreeNode<T>> GetTreeOrderEntities<T>(Expression<Func<T, bool>> expression, BaseFilter filter, Expression<Func<T, bool>> orgExpression, out List<T> resultList, bool isTracking = true, params string[] paths) where T : TreeEntityBase<T>, new();
    }
    /// <summary>
    /// 插入、修改、删除类型
    /// </summary>
    public enum UpdateType
    {
        /// <summary>
        /// 插入类型
        /// </summary>
        Insert = 10,

        /// <summary>
        /// 更新类型
        /// </summary>
        Update = 20,

        /// <summary>
        /// 删除类型
        /// </summary>
        Delete = 30,

        /// <summary>
        /// 批量插入类型
        /// </summary>
        BantchAdd = 40,

        /// <summary>
        /// 批量更新类型
        /// </summary>
        BantchUpdate = 50,
    }
}
