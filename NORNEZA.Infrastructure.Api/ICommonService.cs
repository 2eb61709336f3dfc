using NORNEZA.Infrastructure.Api;
using NORNEZA.Infrastructure.Core;
using System;
using System.Linq.Expressions;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace NORNEZA.Infrastructure.Api
{
    /// <summary>
    /// Contract for data access over entities derived from MesEntityBase. Most reads and writes are
    /// generic over T, and T must have a public parameterless constructor. Tree members further
    /// require T to derive from TreeEntityBase&lt;T&gt;. The NoCommit members near the end carry
    /// default bodies, so implementers inherit them unless they override them.
    /// </summary>
    public interface ICommonService : IDomainService, IDependInject
    {

        /// <summary>
        /// Exposes the unit of work behind this service. Callers that reach it directly share
        /// change tracking with the NoCommit members, so anything staged through either path is
        /// committed together.
        /// </summary>
        IUnitOfWork UnitWork();
        /// <summary>
        /// 获取单个实体
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="id"></param>
        /// <param name="paths"></param>
        /// <returns></returns>
        T GetEntity<T>(string id, params string[] paths) where T : MesEntityBase, new();

        /// <summary>
        /// 获取单个实体
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="id"></param>
        /// <param name="paths"></param>
        /// <returns></returns>
        T GetEntity<T>(Guid id, params string[] paths) where T : MesEntityBase, new();
        /// <summary>
        /// 获取单个实体
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="predicate"></param>
        /// <param name="paths"></param>
        /// <returns></returns>
        T GetEntity<T>(Expression<System.Func<T, bool>> expression, params string[] paths) where T : MesEntityBase, new();

        /// <summary>
        /// 获取单个实体
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="predicate"></param>
        /// <param name="paths"></param>
        /// <returns></returns>
        T GetEntity<T>(Expression<Func<T, bool>> expression, BaseFilter fiter, params string[] paths)
            where T : MesEntityBase, new();

        /// <summary>
        /// 获取单个实体
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="predicate"></param>
        /// <param name="paths"></param>
        /// <returns></returns>
        T GetEntity<T>(Expression<Func<T, bool>> expression, BaseFilter fiter, bool isTracking = false, params string[] paths)
            where T : MesEntityBase, new();
        /// <summary>
        /// 根据查询条件过滤实体
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="key"></param>
        /// <param name="orgid"></param>
        /// <returns></returns>
        T GetEntityByRedis<T>(string key, Guid orgid) where T : MesEntityBase, new();
        /// <summary>
        ///根据查询条件过滤实体
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="key"></param>
        /// <param name="orgid"></param>
        /// <returns></returns>
        T GetEntityByRedis<T>(Guid key, Guid orgid) where T : MesEntityBase, new();
        #region redis 相关
        /// <summary>
        /// Cache-backed list read driven only by the filter, with no predicate or include paths.
        /// Whether the cache is consulted at all depends on how the implementation reads
        /// AppContext.IsRedis.
        /// </summary>
        List<T> GetEntitiesByRedis<T>(BaseFilter filter) where T : MesEntityBase, new();
        /// <summary>
        /// 列表
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="filter"></param>
        /// <param name="groupValue"></param>
        /// <returns></returns>
        List<T> GetEntitiesByGroupRedis<T>(BaseFilter filter, string groupValue) where T : MesEntityBase, new();
        /// <summary>
        /// 根据查询条件获取实体列表(用于查询)更新到表
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="predicate"></param>
        /// <param name="paths"></param>
        /// <returns></returns>
        List<T> GetEntitiesByRedis<T>(Expression<Func<T, bool>> expression, BaseFilter filter) where T : MesEntityBase, new();

        /// <summary>
        /// 根据查询条件获取实体列表(用于查询)更新到表
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="predicate"></param>
        /// <param name="paths"></param>
        /// <returns></returns>
        List<T> GetEntitiesTableByRedis<T>(Expression<Func<T, bool>> expression, BaseFilter filter, params string[] paths) where T : MesEntityBase, new();
        /// <summary>
        /// 根据查询条件获取实体列表(用于查询)更新到表
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="predicate"></param>
        /// <param name="paths"></param>
        /// <returns></returns>
        List<T> GetEntitiesByRedis<T>(Expression<Func<T, bool>> expression, BaseFilter filter, string groupValue, params string[] paths) where T : MesEntityBase, new();
        /// <summary>
        /// Paged read through the cache. Its name matches GetOrderPageEntities, but it has no
        /// pageSize or startIndex overloads, so paging comes only from pageFilter.
        /// </summary>
        PagedResultDto<T> GetOrderPageByRedis<T>(Expression<Func<T, bool>> expression, BasePageFilter pageFilter,params string[] paths) where T : MesEntityBase, new();
        #endregion
        /// <summary>
        /// 根据查询条件获取实体列表(用于查询)
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="predicate"></param>
        /// <param name="paths"></param>
        /// <returns></returns>
        IEnumerable<T> GetEntities<T>(Expression<Func<T, bool>> expression, params string[] paths) where T : MesEntityBase, new();

        /// <summary>
        /// Passing a bool as the second argument selects this overload. Passing only strings binds
        /// them to paths and selects the overload above instead, because a string never converts to
        /// bool.
        /// </summary>
        IEnumerable<T> GetEntities<T>(Expression<Func<T, bool>> expression, bool isTracking = false, params string[] paths) where T : MesEntityBase, new();
        /// <summary>
        /// 根据查询条件获取实体列表(用于查询)
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="predicate"></param>
        /// <param name="paths"></param>
        /// <returns></returns>
        IEnumerable<T> GetEntities<T>(Expression<Func<T, bool>> expression, BaseFilter filter, bool isTracking = false, params string[] paths) where T : MesEntityBase, new();

        /// <summary>
        /// 根据查询条件获取实体列表(用于查询)
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="predicate"></param>
        /// <param name="paths"></param>
        /// <returns></returns>
        IEnumerable<T> GetEntities<T>(Expression<Func<T, bool>> expression, BaseFilter filter, params string[] paths) where T : MesEntityBase, new();


        /// <summary>
        /// 根据查询条件获取实体列表(用于查询)
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="expression"></param>
        /// <param name="filter"></param>
        /// <param name="orderBy"></param>
        /// <param name="paths"></param>
        /// <returns></returns>
        IEnumerable<T> GetOrderEntities<T>(Expression<Func<T, bool>> expression, BaseFilter filter, Action<IOrderable<T>> orderBy, params string[] paths)
            where T : MesEntityBase, new();
        /// <summary>
        /// 根据查询条件获取实体列表(用于查询)
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="expression"></param>
        /// <param name="filter"></param>
        /// <param name="paths"></param>
        /// <returns></returns>
        IEnumerable<T> GetOrderEntities<T>(Expression<Func<T, bool>> expression, BaseFilter filter, params string[] paths)
            where T : MesEntityBase, new();
        /// <summary>
        /// 根据查询条件获取实体列表(用于查询)
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="expression"></param>
        /// <param name="filter"></param>
        /// <param name="orderBy"></param>
        /// <param name="paths"></param>
        /// <returns></returns>
        IEnumerable<T> GetOrderEntities<T>(Expression<Func<T, bool>> expression, BaseFilter filter, string sort, string order, params string[] paths)
            where T : MesEntityBase, new();

        /// <summary>
        /// 根据查询条件获取实体列表(用于查询)
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="expression"></param>
        /// <param name="filter"></param>
        /// <param name="sort">排序字段</param>
        /// <param name="order">排序方式</param>
        /// <param name="paths"></param>
        /// <returns></returns>
        IEnumerable<T> GetOrderEntities<T>(Expression<Func<T, bool>> expression, BaseFilter filter, Dictionary<string, string> orders, params string[] paths)
            where T : MesEntityBase, new();
        /// <summary>
        /// 根据查询条件获取实体列表(用于查询)
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="expression"></param>
        /// <param name="filter"></param>
        /// <param name="orderBy"></param>
        /// <param name="paths"></param>
        /// <returns></returns>
        IEnumerable<T> GetOrderEntities<T>(Expression<Func<T, bool>> expression, BaseFilter filter, bool isTracking = false, params string[] paths)
            where T : MesEntityBase, new();


        /// <summary>
        /// 根据查询条件获取实体列表(用于查询)
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="expression"></param>
        /// <param name="filter"></param>
        /// <param name="orderBy"></param>
        /// <param name="paths"></param>
        /// <returns></returns>
        IEnumerable<T> GetOrderEntities<T>(Expression<Func<T, bool>> expression, BaseFilter filter, Action<IOrderable<T>> orderBy, bool isTracking = false, params string[] paths)
            where T : MesEntityBase, new();

        /// <summary>
        /// 根据查询条件获取实体列表(用于查询)
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="expression"></param>
        /// <param name="filter"></param>
        /// <param name="orderBy"></param>
        /// <param name="paths"></param>
        /// <returns></returns>
        IEnumerable<T> GetOrderEntities<T>(Expression<Func<T, bool>> expression, BaseFilter filter, Dictionary<string, string> orders, Action<IOrderable<T>> orderBy, bool isTracking = false, params string[] paths)
            where T : MesEntityBase, new();

        /// <summary>
        /// 获取分页
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="expression"></param>
        /// <param name="pageFilter"></param>
        /// <param name="paths"></param>
        /// <returns></returns>
        PagedResultDto<T> GetPageEntities<T>(Expression<Func<T, bool>> expression, BasePageFilter pageFilter, params string[] paths)
           where T : MesEntityBase, new();
        /// <summary>
        /// 获取树列表
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="expression"></param>
        /// <param name="filter"></param>
        /// <param name="isTracking"></param>
        /// <param name="paths"></param>
        /// <returns></returns>
        IEnumerable<TreeNode<T>> GetTreeOrderEntities<T>(Expression<Func<T, bool>> expression, BaseFilter filter, bool isTracking, params string[] paths)
            where T : TreeEntityBase<T>, new();

        /// <summary>
        /// 获取分页
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="expression"></param>
        /// <param name="pageFilter"></param>
        /// <param name="paths"></param>
        /// <returns></returns>
        PagedResultDto<T> GetOrderPageEntities<T>(Expression<Func<T, bool>> expression, BasePageFilter pageFilter, params string[] paths)
            where T : MesEntityBase, new();

        /// <summary>
        /// 获取分页
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="expression"></param>
        /// <param name="pageFilter"></param>
        /// <param name="paths"></param>
        /// <returns></returns>
        PagedResultDto<T> GetOrderPageEntities<T>(Expression<Func<T, bool>> expression, BasePageFilter pageFilter, int pageSize, int startIndex, params string[] paths)
            where T : MesEntityBase, new();


        /// <summary>
        /// 获取分页
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="expression"></param>
        /// <param name="pageFilter"></param>
        /// <param name="paths"></param>
        /// <returns></returns>
        PagedResultDto<T> GetOrderPageEntities<T>(Expression<Func<T, bool>> expression, BasePageFilter pageFilter, int pageSize, int startIndex, bool isTracking = false, params string[] paths)
            where T : MesEntityBase, new();


        /// <summary>
        /// 获取分页
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="expression"></param>
        /// <param name="pageFilter"></param>
        /// <param name="paths"></param>
        /// <returns></returns>
        PagedResultDto<T> GetOrderPageEntities<T>(Expression<Func<T, bool>> expression, BasePageFilter pageFilter, Dictionary<string, string> orders, int pageSize, int startIndex, bool isTracking = false, params string[] paths)
            where T : MesEntityBase, new();

        /// <summary>
        /// 获取树状结构
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="id">获取以此id为跟节点的树</param>
        /// <param name="containCurrent">是否包含当前节点（id节点）</param>
        /// <param name="filter"></param>
        /// <param name="paths"></param>
        /// <returns></returns>
        IEnumerable<T> GetTree<T>(string id, bool containCurrent = true, BaseFilter filter = null, params string[] paths) where T : TreeEntityBase<T>, new();


        /// <summary>
        /// This overload accepts both an orders dictionary and an orderBy delegate. Changes here
        /// must keep it consistent with the shorter GetOrderPageEntities overloads and their Sync
        /// counterparts, which take only one of the two or neither.
        /// </summary>
        PagedResultDto<T> GetOrderPageEntities<T>(Expression<Func<T, bool>> expression, BasePageFilter pageFilter, Dictionary<string, string> orders, int pageSize, int startIndex, Action<IOrderable<T>> orderBy, bool isTracking = false, params string[] paths)
          where T : MesEntityBase, new();


        /// <summary>
        /// 获取一行数据 用于配置化
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="expression"></param>
        /// <param name="selectField">查询的属性</param>
        /// <returns></returns>
        PagedResultDto<T> GetOrderPageEntities<T>(Expression<Func<T, bool>> expression, BasePageFilter pageFilter, string[] selectField, params string[] paths)
            where T : MesEntityBase, new();
        /// <summary>
        /// 获取分页排序异步
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="expression"></param>
        /// <param name="pageFilter"></param>
        /// <param name="paths"></param>
        /// <returns></returns>
        Task<PagedResultDto<T>> GetOrderPageEntitiesSync<T>(Expression<Func<T, bool>> expression, BasePageFilter pageFilter, params string[] paths)
           where T : MesEntityBase, new();
        /// <summary>
        /// 开启异步获取分页排序
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="expression"></param>
        /// <param name="pageFilter"></param>
        /// <param name="paths"></param>
        /// <returns></returns>
        Task<PagedResultDto<T>> GetOrderPageEntitiesSync<T>(Expression<Func<T, bool>> expression, BasePageFilter pageFilter, int pageSize, int startIndex, params string[] paths)
            where T : MesEntityBase, new();


        /// <summary>
        /// 开启异步获取分页排序
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="expression"></param>
        /// <param name="pageFilter"></param>
        /// <param name="paths"></param>
        /// <returns></returns>
        Task<PagedResultDto<T>> GetOrderPageEntitiesSync<T>(Expression<Func<T, bool>> expression, BasePageFilter pageFilter, int pageSize, int startIndex, bool isTracking = false, params string[] paths)
           where T : MesEntityBase, new();


        /// <summary>
        /// 开启异步获取分页排序
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="expression"></param>
        /// <param name="pageFilter"></param>
        /// <param name="paths"></param>
        /// <returns></returns>
        Task<PagedResultDto<T>> GetOrderPageEntitiesSync<T>(Expression<Func<T, bool>> expression, BasePageFilter pageFilter, Dictionary<string, string> orders, int pageSize, int startIndex, bool isTracking = false, params string[] paths)
            where T : MesEntityBase, new();

        /// <summary>
        /// 开启异步获取分页排序
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="expression"></param>
        /// <param name="pageFilter"></param>
        /// <param name="paths"></param>
        /// <returns></returns>
        Task<PagedResultDto<T>> GetOrderPageEntitiesSync<T>(Expression<Func<T, bool>> expression, BasePageFilter pageFilter, Dictionary<string, string> orders, int pageSize, int startIndex, Action<IOrderable<T>> orderBy, bool isTracking = false, params string[] paths)
            where T : MesEntityBase, new();


        /// <summary>
        /// 获取实体数量
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="expression"></param>
        /// <returns></returns>
        int Count<T>(Expression<Func<T, bool>> expression, BaseFilter filter) where T : MesEntityBase, new();
        /// <summary>
        /// 是否存在
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="expression"></param>
        /// <returns></returns>
        bool IsAny<T>(Expression<Func<T, bool>> expression, BaseFilter filter) where T : MesEntityBase, new();
        /// <summary>
        /// 获取实体数量
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="expression"></param>
        /// <returns></returns>
        int Count<T>(Expression<Func<T, bool>> expression) where T : MesEntityBase, new();

        /// <summary>
        /// 添加新实体对象
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="entity"></param>
        /// <returns></returns>
        bool AddEntity<T>(T entity) where T : MesEntityBase, new();

        /// <summary>
        /// 添加新实体对象
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="entity"></param>
        /// <returns></returns>
        T AddAndGetEntity<T>(T entity) where T : MesEntityBase, new();


        /// <summary>
        /// 删除实体对象
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="entity"></param>
        /// <returns></returns>
        bool DeleteEntity<T>(Guid id) where T : MesEntityBase, new();

        /// <summary>
        /// 删除实体对象
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="entity"></param>
        /// <returns></returns>
        bool DeleteEntity<T>(Expression<Func<T, bool>> expression) where T : MesEntityBase, new();

        /// <summary>
        /// 删除实体集合对象
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="entity"></param>
        /// <returns></returns>
        bool DeleteEntity<T>(IEnumerable<T> entity) where T : MesEntityBase, new();


        /// <summary>
        /// 删除实体对象
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="entity"></param>
        /// <returns></returns>
        bool DeleteEntity<T>(T entity) where T : MesEntityBase, new();


        /// <summary>
        /// 批量删除实体对象
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="entity"></param>
        /// <returns></returns>
        bool BantchDeleteEntity<T>(List<Guid> ids) where T : MesEntityBase, new();

        /// <summary>
        /// 修改实体对象
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="entity"></param>
        /// <returns></returns>
        bool UpdateEntity<T>(T entity) where T : MesEntityBase, new();

        /// <summary>
        /// 修改实体部分字段
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="entity"></param>
        /// <returns></returns>
        bool UpdateEntity<T>(T entity, params string[] updateField) where T : MesEntityBase, new();
        /// <summary>
        /// 批量保存实体部分字段
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="entity"></param>
        /// <returns></returns>
        bool BantchUpdateEntity<T>(IEnumerable<T> entities, params string[] updateField) where T : MesEntityBase, new();


        /// <summary>
        /// 批量保存实体对象
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="entities"></param>
        /// <returns></returns>
        bool BantchAddEntity<T>(IEnumerable<T> entities) where T : MesEntityBase, new();

        /// <summary>
        /// 批量保存实体对象
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="entities"></param>
        /// <returns></returns>
        bool BantchUpdateEntity<T>(IEnumerable<T> entities) where T : MesEntityBase, new();

        /// <summary>
        /// 批量保存实体
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="entities"></param>
        /// <returns></returns>
        bool BantchSaveEntity<T>(IEnumerable<T> entities) where T : MesEntityBase, new();


        /// <summary>
        /// 添加新实体树形对象
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="entity"></param>
        /// <returns></returns>
        bool TreeAddEntity<T>(T entity) where T : TreeEntityBase<T>, new();

        /// <summary>
        /// 添加新实体对象
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="entity"></param>
        /// <returns></returns>
        T TreeAddAndGetEntity<T>(T entity) where T : MesEntityBase, new();


        /// <summary>
        /// 删除树形实体对象
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="entity"></param>
        /// <returns></returns>
        bool TreeDeleteEntity<T>(Guid id) where T : TreeEntityBase<T>, new();

        /// <summary>
        /// 删除树形实体对象
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="entity"></param>
        /// <returns></returns>
        bool TreeDeleteEntity<T>(Expression<Func<T, bool>> expression) where T : TreeEntityBase<T>, new();

        /// <summary>
        /// 删除树形实体集合对象
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="entity"></param>
        /// <returns></returns>
        bool TreeDeleteEntity<T>(IEnumerable<T> entity) where T : TreeEntityBase<T>, new();


        /// <summary>
        /// 删除树形实体对象
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="entity"></param>
        /// <returns></returns>
        bool TreeDeleteEntity<T>(T entity) where T : TreeEntityBase<T>, new();


        /// <summary>
        /// 批量删除树形实体对象
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="entity"></param>
        /// <returns></returns>
        bool TreeBantchDeleteEntity<T>(List<Guid> ids) where T : TreeEntityBase<T>, new();

        /// <summary>
        /// 修改树形实体对象
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="entity"></param>
        /// <returns></returns>
        bool TreeUpdateEntity<T>(T entity) where T : TreeEntityBase<T>, new();


        /// <summary>
        /// 批量保存树形实体对象
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="entities"></param>
        /// <returns></returns>
        bool TreeBantchAddEntity<T>(IEnumerable<T> entities) where T : TreeEntityBase<T>, new();

        /// <summary>
        /// 批量保存树形实体对象
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="entities"></param>
        /// <returns></returns>
        bool TreeBantchUpdateEntity<T>(IEnumerable<T> entities) where T : TreeEntityBase<T>, new();

        /// <summary>
        /// 批量保存树形实体
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="entities"></param>
        /// <returns></returns>
        bool TreeBantchSaveEntity<T>(IEnumerable<T> entities) where T : TreeEntityBase<T>, new();

        /// <summary>
        /// 添加新实体对象 不提交数据库
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="entity"></param>
        /// <returns></returns>
        T AddAndGetEntityNoCommit<T>(T entity) where T : MesEntityBase, new();


        /// <summary>
        /// 删除树形实体对象 不提交数据库
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="entity"></param>
        /// <returns></returns>
        bool TreeDeleteEntityNoCommit<T>(Guid id) where T : TreeEntityBase<T>, new();

        /// <summary>
        /// 删除树形实体对象 不提交数据库
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="entity"></param>
        /// <returns></returns>
        bool TreeDeleteEntityNoCommit<T>(Expression<Func<T, bool>> expression) where T : TreeEntityBase<T>, new();

        /// <summary>
        /// 删除树形实体集合对象 不提交数据库
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="entity"></param>
        /// <returns></returns>
        bool TreeDeleteEntityNoCommit<T>(IEnumerable<T> entity) where T : TreeEntityBase<T>, new();


        /// <summary>
        /// 删除树形实体对象 不提交数据库
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="entity"></param>
        /// <returns></returns>
        bool TreeDeleteEntityNoCommit<T>(T entity) where T : TreeEntityBase<T>, new();


        /// <summary>
        /// 批量删除树形实体对象 不提交数据库
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="entity"></param>
        /// <returns></returns>
        bool TreeBantchDeleteEntityNoCommit<T>(List<Guid> ids) where T : TreeEntityBase<T>, new();

        /// <summary>
        /// 修改树形实体对象 不提交数据库
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="entity"></param>
        /// <returns></returns>
        bool TreeUpdateEntityNoCommit<T>(T entity) where T : TreeEntityBase<T>, new();


        /// <summary>
        /// 批量保存树形实体对象 不提交数据库
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="entities"></param>
        /// <returns></returns>
        bool TreeBantchUpdateEntityNoCommit<T>(IEnumerable<T> entities) where T : TreeEntityBase<T>, new();

        /// <summary>
        /// 批量保存树形实体 不提交数据库
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="entities"></param>
        /// <returns></returns>
        bool TreeBantchSaveEntityNoCommit<T>(IEnumerable<T> entities) where T : TreeEntityBase<T>, new();

        #region 不基于baseentity实体的操作
        /// <summary>
        /// The _noneBase members take any reference type. They do not need MesEntityBase or a
        /// parameterless constructor, so nothing that MesEntityBase supplies can be relied on for
        /// these entities.
        /// </summary>
        T AddAndGetEntity_noneBase<T>(T entity) where T : class;
        /// <summary>
        /// Returns nothing. Callers get no success flag here, unlike the MesEntityBase batch adds
        /// that return bool.
        /// </summary>
        void AddEntities_noneBase<T>(IEnumerable<T> entities) where T : class;
        /// <summary>
        /// Also returns nothing. Any failure can only surface as an exception.
        /// </summary>
        void UpdateEntities_noneBase<T>(IEnumerable<T> entities) where T : class;
        /// <summary>
        /// Takes a predicate only, with no include paths, filter or tracking switch, unlike
        /// GetEntity for MesEntityBase types.
        /// </summary>
        T GetEntity_noneBase<T>(Expression<Func<T, bool>> expressions) where T : class;
        /// <summary>
        /// Returns a List rather than IEnumerable, so the result is already materialised when this
        /// returns.
        /// </summary>
        List<T> GetEntities_noneBase<T>(Expression<Func<T, bool>> expressions) where T : class;
        //需要配置主键特性[KET]
        bool DeleteEntity_noneBase<T>(Expression<Func<T, bool>> expression) where T : class;

        #endregion
        /// <summary>
        /// 添加新实体对象 不提交数据库
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="entity"></param>
        /// <returns></returns>
        bool AddEntityNoCommit<T>(T entity) where T : MesEntityBase, new();
        #region 批量添加
        /// <summary>
        /// 批量保存实体对象
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="entities"></param>
        /// <returns></returns>
        bool BantchAddEntityNoCommit<T>(IEnumerable<T> entities) where T : MesEntityBase, new();
        #endregion

        /// <summary>
        /// 删除实体对象
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="entity"></param>
        /// <returns></returns>
        bool DeleteEntityNoCommit<T>(Guid id) where T : MesEntityBase, new();

        /// <summary>
        /// 删除实体对象
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="entity"></param>
        /// <returns></returns>
        bool DeleteEntityNoCommit<T>(Expression<Func<T, bool>> predicate) where T : MesEntityBase, new();

        /// <summary>
        /// 删除实体集合对象
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="entity"></param>
        /// <returns></returns>
        bool DeleteEntityNoCommit<T>(IEnumerable<T> entities) where T : MesEntityBase, new();

        /// <summary>
        /// 批量删除实体对象
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="entity"></param>
        /// <returns></returns>
        bool BantchDeleteEntityNoCommit<T>(List<Guid> ids) where T : MesEntityBase, new();

        /// <summary>
        /// 删除实体对象
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="entity"></param>
        /// <returns></returns>
        bool DeleteEntityNoCommit<T>(T entity) where T : MesEntityBase, new();


        /// <summary>
        /// 修改实体对象
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="entity"></param>
        /// <returns></returns>
        bool UpdateEntityNoCommit<T>(T entity) where T : MesEntityBase, new();
        #region 批量修改
        /// <summary>
        /// 批量保存实体对象
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="entities"></param>
        /// <returns></returns>
        bool BantchUpdateEntityNoCommit<T>(IEnumerable<T> entities) where T : MesEntityBase, new();
        #endregion
        /// <summary>
        /// 修改实体部分字段 不提交数据库
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="entity"></param>
        /// <returns></returns>
        bool UpdateEntityNoCommit<T>(T entity, params string[] updateField) where T : MesEntityBase, new();
        /// <summary>
        /// 批量保存实体部分字段 不提交数据库
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="entity"></param>
        /// <returns></returns>
        bool BantchUpdateEntityNoCommit<T>(IEnumerable<T> entities, params string[] updateField) where T : MesEntityBase, new();

        #region 批量保存

        /// <summary>
        /// 批量保存实体 不提交数据库
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="entities"></param>
        /// <returns></returns>
        bool BantchSaveEntityNoCommit<T>(IEnumerable<T> entities) where T : MesEntityBase, new();

        #endregion
        #region 统一提交方法
        /// <summary>
        /// The NoCommit members are documented as not committing to the database. This is the
        /// single place where a group of such calls, passed in as comitAction, is meant to be
        /// committed together.
        /// </summary>
        void UnifiedCommit(Action comitAction);
        #endregion
        /// <summary>
        /// 添加新实体对象
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="entity"></param>
        /// <returns></returns>
        void AddEntityByConn<T>(T entity, string conn) where T : MesEntityBase, new();

        /// <summary>
        /// 修改实体对象
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="entity"></param>
        /// <returns></returns>
        void UpdateEntitiesByConn<T>(IEnumerable<T> entities, string conn) where T : MesEntityBase, new();
        /// <summary>
        /// 修改实体部分字段
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="entity"></param>
        /// <returns></returns>
        void UpdateEntityByConn<T>(T entity, string conn, params string[] updateField) where T : MesEntityBase, new();
        /// <summary>
        /// 删除实体对象
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="entity"></param>
        /// <returns></returns>
        void DeleteEntityByConn<T>(Expression<Func<T, bool>> expression, string conn) where T : MesEntityBase, new();

        /// <summary>
        /// 删除实体对象
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="entity"></param>
        /// <returns></returns>
        void DeleteEntityByConn<T>(T entity, string conn) where T : MesEntityBase, new();

        /// <summary>
        /// 删除实体对象
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="entity"></param>
        /// <returns></returns>
        void DeleteEntityByConn<T>(Guid id, string conn) where T : MesEntityBase, new();
        /// <summary>
        /// 批量删除实体对象
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="entity"></param>
        /// <returns></returns>
        void DeleteEntitiesByConn<T>(IEnumerable<T> entities, string conn) where T : MesEntityBase, new();

        /// <summary>
        /// 批量保存实体
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="entities"></param>
        /// <returns></returns>
        void AddEntitiesByConn<T>(IEnumerable<T> entities, string conn) where T : MesEntityBase, new();

        /// <summary>
        /// 批量修改
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="entities"></param>
        /// <returns></returns>
        void UpdateEntitiesByConn<T>(IEnumerable<T> entities, string conn, params string[] updateField)
           where T : MesEntityBase, new();

        /// <summary>
        /// 添加新实体对象
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="entity"></param>
        /// <returns></returns>
        void AddEntityByTenant<T>(T entity, string Tenant) where T : MesEntityBase, new();
        /// <summary>
        /// 修改实体对象
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="entity"></param>
        /// <returns></returns>
        void UpdateEntitiesByTenant<T>(IEnumerable<T> entities, string Tenant) where T : MesEntityBase, new();
        /// <summary>
        /// 修改实体部分字段
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="entity"></param>
        /// <returns></returns>
        void UpdateEntityByTenant<T>(T entity, string Tenant, params string[] updateField) where T : MesEntityBase, new();
        /// <summary>
        /// 删除实体对象
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="entity"></param>
        /// <returns></returns>
        void DeleteEntityByTenant<T>(Expression<Func<T, bool>> expression, string Tenant) where T : MesEntityBase, new();

        /// <summary>
        /// 删除实体对象
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="entity"></param>
        /// <returns></returns>
        void DeleteEntityByTenant<T>(T entity, string Tenant) where T : MesEntityBase, new();

        /// <summary>
        /// 删除实体对象
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="entity"></param>
        /// <returns></returns>
        void DeleteEntityByTenant<T>(Guid id, string Tenant) where T : MesEntityBase, new();
        /// <summary>
        /// 批量删除实体对象
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="entity"></param>
        /// <returns></returns>
        void DeleteEntitiesByTenant<T>(IEnumerable<T> entities, string Tenant) where T : MesEntityBase, new();

        /// <summary>
        /// 批量保存实体
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="entities"></param>
        /// <returns></returns>
        void AddEntitiesByTenant<T>(IEnumerable<T> entities, string Tenant) where T : MesEntityBase, new();

        /// <summary>
        /// 批量修改
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="entities"></param>
        /// <returns></returns>
        void UpdateEntitiesByTenant<T>(IEnumerable<T> entities, string Tenant, params string[] updateField)
           where T : MesEntityBase, new();

        /// <summary>
        /// Default body. A tree batch add without commit is handled exactly like a plain batch add
        /// without commit, and no tree-specific step runs here.
        /// </summary>
        public bool TreeBantchAddEntityNoCommit<T>(IEnumerable<T> entities) where T : TreeEntityBase<T>, new()
        {
            // This compiles only because TreeEntityBase<T> satisfies the MesEntityBase and new()
            // constraints of BantchAddEntityNoCommit. Overriding that method in an implementation
            // therefore also changes what this method does.
            return BantchAddEntityNoCommit(entities);
        }

        /// <summary>
        /// Default body that forwards to AddEntityNoCommit. It adds no handling of its own for tree
        /// entities.
        /// </summary>
        public bool TreeAddEntityNoCommit<T>(T entity) where T : TreeEntityBase<T>, new()
        {
            // The entity is staged through the plain path, so the rule of not committing to the
            // database is the same as for AddEntityNoCommit.
            return AddEntityNoCommit(entity);
        }

        /// <summary>
        /// This member is constrained to MesEntityBase, not TreeEntityBase&lt;T&gt;, so it also
        /// accepts entities that are not tree entities.
        /// </summary>
        public T TreeAddAndGetEntityNoCommit<T>(T entity) where T : MesEntityBase, new()
        {
            // Returns whatever AddAndGetEntityNoCommit returns. No tree-specific step runs before
            // or after the add.
            return AddAndGetEntityNoCommit(entity);
        }

    }
}
