/*
 * Declares the main data-access contract: add, update, delete and save methods with an isSave flag
 * that defaults to true, reads by id, predicate, BaseFilter, sort map or page, methods named for
 * Redis, tree reads, a _noneBase group, and NoCommit, ByConn and ByTenant variants that take no
 * isSave. Most methods require T to derive from MesEntityBase and have a parameterless
 * constructor; tree reads need TreeEntityBase<T>, the _noneBase group needs only a class, and
 * FillGetEntitySysParam has no constraint. Many signatures end in an optional bool followed by a
 * params string array, so which overload runs depends on how the trailing arguments are written.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Threading.Tasks;
using NORNEZA.Infrastructure.Core.Extensions;

namespace NORNEZA.Infrastructure.Core
{
    public interface IRepository : IDependInject
    {
        IUnitOfWork UnitOfWork { get; }

        /// <summary>
        /// T is inferred from the entity argument, so AddEntity(item) needs no type argument,
        /// unlike the Guid and lambda forms below.
        /// </summary>
        void AddEntity<T>(T entity, bool isSave = true) where T : MesEntityBase, new();

        T AddAndGetEntity<T>(T entity, bool isSave = true) where T : MesEntityBase, new();

        void AddEntities<T>(IEnumerable<T> entities, bool isSave = true) where T : MesEntityBase, new();

        void DeleteEntity<T>(T entity, bool isSave = true) where T : MesEntityBase, new();

        /// <summary>
        /// T cannot be inferred from a Guid, so the caller must name it, as in
        /// DeleteEntity&lt;MyEntity&gt;(id).
        /// </summary>
        void DeleteEntity<T>(Guid key, bool isSave = true) where T : MesEntityBase, new();

        /// <summary>
        /// A lambda argument also needs T named, e.g. DeleteEntity&lt;MyEntity&gt;(x =&gt; x.Qty ==
        /// 0), because C# cannot infer T from an untyped lambda parameter; the lambda is then
        /// received as an expression tree.
        /// </summary>
        void DeleteEntity<T>(Expression<Func<T, bool>> predicate, bool isSave = true) where T : MesEntityBase, new();

        void DeleteEntities<T>(IEnumerable<T> entities, bool isSave = true) where T : MesEntityBase, new();

        bool UpdateEntity<T>(T entity, bool isSave = true, params string[] updateField) where T : MesEntityBase, new();

        /// <summary>
        /// UpdateEntity(e) and UpdateEntity(e, "Name") both bind here. A string cannot convert to
        /// bool, and with no fields C# prefers this overload because it needs no default filled in
        /// for isSave. The flagged overload above is reached only by passing a bool, e.g.
        /// UpdateEntity(e, false, "Name").
        /// </summary>
        bool UpdateEntity<T>(T entity, params string[] updateField) where T : MesEntityBase, new();

        /// <summary>
        /// There is no flagless twin here: in UpdateEntities(list, "Name") the string lands on
        /// isSave and the call fails to compile, so field names must follow an explicit bool, as in
        /// UpdateEntities(list, true, "Name").
        /// </summary>
        void UpdateEntities<T>(IEnumerable<T> entities, bool isSave = true, params string[] updateField)
          where T : MesEntityBase, new();

        void SaveEntities<T>(IEnumerable<T> entities, bool isSave = true) where T : MesEntityBase, new();

        /// <summary>
        /// T must be named explicitly, as with the Guid delete; any strings after the id fill
        /// paths.
        /// </summary>
        T GetEntity<T>(Guid id, params string[] paths)
                    where T : MesEntityBase, new();

        T GetEntity<T>(Expression<Func<T, bool>> expression, BaseFilter filter,
            params string[] paths)
                    where T : MesEntityBase, new();

        /// <summary>
        /// GetEntity(expr, filter) and GetEntity(expr, filter, "Lines") bind to the overload above;
        /// this one is reached only when a bool follows filter, e.g. GetEntity(expr, filter, false,
        /// "Lines").
        /// </summary>
        T GetEntity<T>(Expression<Func<T, bool>> expression, BaseFilter filter, bool isTracking = true,
            params string[] paths)
                    where T : MesEntityBase, new();


        /// <summary>
        /// A string key binds here and a Guid key binds to the Guid overload further down; neither
        /// argument carries T, so it must be named.
        /// </summary>
        T GetEntityByRedis<T>(string key, Guid orgid)
            where T : MesEntityBase, new();

        /// <summary>
        /// This name is shared with a synchronous List&lt;T&gt; overload taking a predicate and an
        /// async overload adding groupValue, so the argument list alone decides whether the result
        /// must be awaited.
        /// </summary>
        Task<List<T>> GetEntitiesByRedis<T>(BaseFilter filter) where T : MesEntityBase, new();

        //获取同组织下的数据 方便作为父级的初始数据
        List<T> GetEntitiesByRedis<T>(Expression<Func<T, bool>> expression, BaseFilter filter)
                    where T : MesEntityBase, new();
        //获取包含下级组织数据的数据 方便作为父级的初始数据
        Task<List<T>> GetEntitiesTableByRedis<T>(Expression<Func<T, bool>> expression, BaseFilter filter, params string[] paths)
                    where T : MesEntityBase, new();

        /// <summary>
        /// groupValue is a single string placed before paths, so in GetEntitiesByRedis(expr,
        /// filter, "A", "B"), "A" is groupValue and only "B" is a path.
        /// </summary>
        Task<List<T>> GetEntitiesByRedis<T>(Expression<Func<T, bool>> expression, BaseFilter filter, string groupValue, params string[] paths) where T : MesEntityBase, new();

        PagedResultDto<T> GetOrderPageByRedis<T>(Expression<Func<T, bool>> expression, BasePageFilter pageFilter, params string[] paths)
            where T : MesEntityBase, new();

        T GetEntityByRedis<T>(Guid key, Guid orgid)
            where T : MesEntityBase, new();
        Task<List<T>> GetEntitiesByGroupRedis<T>(BaseFilter filter, string groupValue) where T : MesEntityBase, new();

        /// <summary>
        /// Paths can follow the predicate here only after an explicit isTracking, e.g.
        /// GetEntities(expr, true, "Lines").
        /// </summary>
        IEnumerable<T> GetEntities<T>(Expression<Func<T, bool>> expression, bool isTracking = true,
            params string[] paths) where T : MesEntityBase, new();

        IEnumerable<T> GetEntities<T>(Expression<Func<T, bool>> expression, BaseFilter filter,
            params string[] paths) where T : MesEntityBase, new();

        /// <summary>
        /// As with GetEntity, GetEntities(expr, filter) and GetEntities(expr, filter, "A") bind to
        /// the overload above; this overload needs a bool right after filter. The same holds for
        /// the two GetOrderEntities overloads that follow.
        /// </summary>
        IEnumerable<T> GetEntities<T>(Expression<Func<T, bool>> expression, BaseFilter filter,
            bool isTracking = true,
            params string[] paths) where T : MesEntityBase, new();

        IEnumerable<T> GetOrderEntities<T>(Expression<Func<T, bool>> expression, BaseFilter filter,
     params string[] paths) where T : MesEntityBase, new();

        IEnumerable<T> GetOrderEntities<T>(Expression<Func<T, bool>> expression, BaseFilter filter, bool isTracking = true,
                    params string[] paths) where T : MesEntityBase, new();

        IEnumerable<T> GetOrderEntities<T>(Expression<Func<T, bool>> expression, BaseFilter filter,
            Dictionary<string, string> orders, bool isTracking = true,
            params string[] paths) where T : MesEntityBase, new();

        /// <summary>
        /// orderBy is nullable and required. GetOrderEntities(expr, filter, orders, null) binds
        /// here, because null cannot become the bool of the orders-only overload.
        /// </summary>
        IEnumerable<T> GetOrderEntities<T>(Expression<Func<T, bool>> expression, BaseFilter filter,
            Dictionary<string, string> orders,
            Action<IOrderable<T>>? orderBy,
            bool isTracking = true, params string[] paths) where T : MesEntityBase, new();

        /// <summary>
        /// A bare null as the third argument fits Dictionary, Action and the paths array alike, so
        /// the call is ambiguous. Cast the null, e.g. (Action&lt;IOrderable&lt;T&gt;&gt;)null, to
        /// pick an overload.
        /// </summary>
        IEnumerable<T> GetOrderEntities<T>(Expression<Func<T, bool>> expression, BaseFilter filter,
            Action<IOrderable<T>> orderBy, bool isTracking = true, params string[] paths) where T : MesEntityBase, new();

        PagedResultDto<T> GetPageEntities<T>(Expression<Func<T, bool>> expression, BasePageFilter pageFilter,
            params string[] paths) where T : MesEntityBase, new();

        PagedResultDto<T> GetOrderPageEntities<T>(Expression<Func<T, bool>> expression,
            BasePageFilter pageFilter,
            params string[] paths) where T : MesEntityBase, new();

        /// <summary>
        /// GetOrderPageEntities(expr, pf, 20, 0) binds here, since the overload below needs a
        /// default for isTracking; that one is reached only with a bool after startIndex.
        /// </summary>
        PagedResultDto<T> GetOrderPageEntities<T>(Expression<Func<T, bool>> expression,
                                                  BasePageFilter pageFilter, int pageSize, int startIndex,
                                                  params string[] paths) where T : MesEntityBase, new();
        PagedResultDto<T> GetOrderPageEntities<T>(Expression<Func<T, bool>> expression,
                                                  BasePageFilter pageFilter, int pageSize, int startIndex, bool isTracking = true,
                                                  params string[] paths) where T : MesEntityBase, new();

        PagedResultDto<T> GetOrderPageEntities<T>(Expression<Func<T, bool>> expression,
                                                BasePageFilter pageFilter, Dictionary<string, string> orders, int pageSize, int startIndex, bool isTracking = true,
                                                params string[] paths) where T : MesEntityBase, new();

        /// <summary>
        /// The self-referencing constraint means an entity must name itself in its base, e.g. class
        /// Dept : TreeEntityBase&lt;Dept&gt;. Results come wrapped as TreeNode&lt;T&gt;.
        /// </summary>
        IEnumerable<TreeNode<T>> GetTreeOrderEntities<T>(Expression<Func<T, bool>> expression, BaseFilter filter, bool isTracking = true,
                    params string[] paths) where T : TreeEntityBase<T>, new();

        /// <summary>
        /// 获取树状节点
        /// </summary>
        /// <param name="id">根节点id</param>
        /// <param name="containCurrent">是否包含当前节点</param>
        /// <param name="filter">条件过滤器</param>
        /// <param name="paths">附加路径</param>
        IEnumerable<T> GetTree<T>(string id, bool containCurrent = true, BaseFilter? filter = null, params string[] paths) where T : TreeEntityBase<T>, new();

        /// <summary>
        /// With orders, pageSize and startIndex given, a sixth argument that is null or an action
        /// selects this overload, and a bool there selects the orders overload above. Omitting it
        /// also selects that one, because orderBy has no default.
        /// </summary>
        PagedResultDto<T> GetOrderPageEntities<T>(Expression<Func<T, bool>> expression,
                                                  BasePageFilter pageFilter, Dictionary<string, string> orders, int pageSize, int startIndex, Action<IOrderable<T>>? orderBy, bool isTracking = true,
                                                params string[] paths) where T : MesEntityBase, new();

        /// <summary>
        /// GetOrderPageEntities(expr, pf, new[] { "Id" }) alone binds to the paths overload,
        /// because that one applies in normal form. To reach selectField, add at least one path or
        /// write the argument name selectField: explicitly.
        /// </summary>
        PagedResultDto<T> GetOrderPageEntities<T>(Expression<Func<T, bool>> expression,
                                                BasePageFilter pageFilter, string[] selectField,
                                                params string[] paths) where T : MesEntityBase, new();

        /// <summary>
        /// Returns Task&lt;PagedResultDto&lt;T&gt;&gt;, so callers await it. This family adds an
        /// orderBy-only overload and has no selectField form.
        /// </summary>
        Task<PagedResultDto<T>> GetOrderPageEntitiesSync<T>(Expression<Func<T, bool>> expression,
                                                            BasePageFilter pageFilter,
                                                            params string[] paths) where T : MesEntityBase, new();

        Task<PagedResultDto<T>> GetOrderPageEntitiesSync<T>(Expression<Func<T, bool>> expression,
                                                            BasePageFilter pageFilter, int pageSize, int startIndex,
                                                            params string[] paths) where T : MesEntityBase, new();
        Task<PagedResultDto<T>> GetOrderPageEntitiesSync<T>(Expression<Func<T, bool>> expression,
                                                            BasePageFilter pageFilter, int pageSize, int startIndex, bool isTracking = true,
                                                            params string[] paths) where T : MesEntityBase, new();

        Task<PagedResultDto<T>> GetOrderPageEntitiesSync<T>(Expression<Func<T, bool>> expression,
                                                              BasePageFilter pageFilter, Dictionary<string, string> orders, int pageSize, int startIndex, bool isTracking = true,
                                                              params string[] paths) where T : MesEntityBase, new();

        Task<PagedResultDto<T>> GetOrderPageEntitiesSync<T>(Expression<Func<T, bool>> expression,
                                                              BasePageFilter pageFilter, Dictionary<string, string> orders, int pageSize, int startIndex,
                                                              Action<IOrderable<T>>? orderBy, bool isTracking = true, params string[] paths) where T : MesEntityBase, new();

        /// <summary>
        /// A bare null third argument matches both Action and the paths array and is ambiguous;
        /// cast it to choose.
        /// </summary>
        Task<PagedResultDto<T>> GetOrderPageEntitiesSync<T>(Expression<Func<T, bool>> expression,
                                                              BasePageFilter pageFilter, Action<IOrderable<T>> orderBy, bool isTracking = true,
                                                              params string[] paths) where T : MesEntityBase, new();

        int GetCount<T>(Expression<Func<T, bool>> expression, BaseFilter filter) where T : MesEntityBase, new();

        bool IsAny<T>(Expression<Func<T, bool>> expression, BaseFilter filter) where T : MesEntityBase, new();

        /// <summary>
        /// Unlike its neighbours, T is unconstrained and includes is a plain array, so callers pass
        /// an array, which may be empty, instead of loose strings.
        /// </summary>
        void FillGetEntitySysParam<T>(IEnumerable<T> entities, BaseFilter filter, string[] includes);

        #region nonebase

        /// <summary>
        /// The _noneBase methods need only a class and take no isSave, filter or paths;
        /// GetEntities_noneBase returns List&lt;T&gt; rather than IEnumerable&lt;T&gt;.
        /// </summary>
        T AddAndGetEntity_noneBase<T>(T entity) where T : class;

        void AddEntities_noneBase<T>(IEnumerable<T> entities) where T : class;

        T GetEntity_noneBase<T>(Expression<Func<T, bool>> expressions) where T : class;

        List<T> GetEntities_noneBase<T>(Expression<Func<T, bool>> expressions) where T : class;

        void UpdateEntities_noneBase<T>(IEnumerable<T> entities) where T : class;

        void DeleteEntity_noneBase<T>(Expression<Func<T, bool>> expression) where T : class;

        #endregion

        #region Commit

        /// <summary>
        /// 新增对象NoCommit
        /// </summary>
        void AddEntityNoCommit<T>(T entity) where T : MesEntityBase, new();

        /// <summary>
        /// 批量新增对象NoCommit
        /// </summary>
        void AddEntitiesNoCommit<T>(IEnumerable<T> entities) where T : MesEntityBase, new();

        /// <summary>
        /// 修改对象NoCommit
        /// </summary>
        void UpdateEntitiesNoCommit<T>(IEnumerable<T> entities) where T : MesEntityBase, new();


        /// <summary>
        /// 修改对象NoCommit
        /// </summary>
        bool UpdateEntityNoCommit<T>(T entity, params string[] updateField) where T : MesEntityBase, new();

        /// <summary>
        /// 修改对象NoCommit
        /// </summary>
        void UpdateEntitiesNoCommit<T>(IEnumerable<T> entities, params string[] updateField) where T : MesEntityBase, new();

        /// <summary>
        /// 按谓词删除NoCommit
        /// </summary>
        void DeleteEntityNoCommit<T>(Expression<Func<T, bool>> expression) where T : MesEntityBase, new();

        /// <summary>
        /// 按实体删除NoCommit
        /// </summary>
        void DeleteEntityNoCommit<T>(T entity) where T : MesEntityBase, new();


        /// <summary>
        /// 按主键删除实体
        /// </summary>
        void DeleteEntityNoCommit<T>(Guid id) where T : MesEntityBase, new();

        /// <summary>
        /// 批量删除对象NoCommit
        /// </summary>
        void DeleteEntitiesNoCommit<T>(IEnumerable<T> entities) where T : MesEntityBase, new();

        /// <summary>
        /// 保存对象NoCommit
        /// </summary>
        void SaveEntitiesNoCommit<T>(IEnumerable<T> entities) where T : MesEntityBase, new();

        #endregion

        #region 远程库操作
        /// <summary>
        /// It is declared among the connection-string methods but takes no conn; like
        /// AddAndGetEntity, it returns a T.
        /// </summary>
        T AddAndGetEntityNoCommit<T>(T entity) where T : MesEntityBase, new();

        /// <summary>
        /// 向远程库插入一个实体
        /// </summary>
        void AddEntityByConn<T>(T entity, string conn) where T : MesEntityBase, new();

        /// <summary>
        /// 远程库批量修改
        /// </summary>
        void UpdateEntitiesByConn<T>(IEnumerable<T> entities, string conn) where T : MesEntityBase, new();
        /// <summary>
        /// 远程库修改
        /// </summary>
        void UpdateEntityByConn<T>(T entity, string conn, params string[] updateField) where T : MesEntityBase, new();

        /// <summary>
        /// 远程库按谓词删除
        /// </summary>
        void DeleteEntityByConn<T>(Expression<Func<T, bool>> expression, String conn) where T : MesEntityBase, new();

        /// <summary>
        /// 远程库按实体删除
        /// </summary>
        void DeleteEntityByConn<T>(T entity, String conn) where T : MesEntityBase, new();
        /// <summary>
        /// 远程库按主键删除
        /// </summary>
        void DeleteEntityByConn<T>(Guid id, String conn) where T : MesEntityBase, new();

        /// <summary>
        /// 远程库批量删除
        /// </summary>
        void DeleteEntitiesByConn<T>(IEnumerable<T> entities, String conn) where T : MesEntityBase, new();

        /// <summary>
        /// Conn批量新增
        /// </summary>
        void AddEntitiesByConn<T>(IEnumerable<T> entities, String conn) where T : MesEntityBase, new();

        /// <summary>
        /// 远程库批量修改
        /// </summary>
        void UpdateEntitiesByConn<T>(IEnumerable<T> entities, string conn, params string[] updateField)
          where T : MesEntityBase, new();

        #endregion

        #region 根据租户 参数租户号
        /// <summary>
        /// 根据租户 新增
        /// </summary>
        void AddEntityByTenant<T>(T entity, string Tenant) where T : MesEntityBase, new();
        /// <summary>
        /// 多租户修改
        /// </summary>
        void UpdateEntitiesByTenant<T>(IEnumerable<T> entities, String Tenant) where T : MesEntityBase, new();
        /// <summary>
        /// 多租户修改
        /// </summary>
        void UpdateEntityByTenant<T>(T entity, String Tenant, params string[] updateField) where T : MesEntityBase, new();

        /// <summary>
        /// 按谓词删除
        /// </summary>
        void DeleteEntityByTenant<T>(Expression<Func<T, bool>> expression, String Tenant) where T : MesEntityBase, new();

        /// <summary>
        /// 按实体删除
        /// </summary>
        void DeleteEntityByTenant<T>(T entity, String Tenant) where T : MesEntityBase, new();
        /// <summary>
        /// 按主键删除
        /// </summary>
        void DeleteEntityByTenant<T>(Guid id, String Tenant) where T : MesEntityBase, new();

        /// <summary>
        /// 批量删除 
        /// </summary>
        void DeleteEntitiesByTenant<T>(IEnumerable<T> entities, String Tenant) where T : MesEntityBase, new();

        /// <summary>
        /// 批量新增
        /// </summary>
        void AddEntitiesByTenant<T>(IEnumerable<T> entities, String Tenant) where T : MesEntityBase, new();

        /// <summary>
        /// 多租户修改
        /// </summary>
        void UpdateEntitiesByTenant<T>(IEnumerable<T> entities, String Tenant, params string[] updateField)
          where T : MesEntityBase, new();

        #endregion
    }
}
