/*
 * Provides a generic data-access service in which most methods pass their arguments to the one
 * IRepository given to the constructor, whose UnitOfWork also goes to the base class. Short
 * overloads fill in defaults for filter, ordering, paging and tracking, then call a fuller
 * overload, which calls the repository; to change a default, change the short overloads. Write
 * methods come in immediate, NoCommit, per-connection and per-tenant forms, and the tree methods
 * only narrow the type constraint before delegating. Transactions are handled here only by
 * WitCommitTransaction, which begins, commits or rolls back on the shared UnitOfWork, and by
 * UnifiedCommit, which runs an action and then saves once.
 */
using NORNEZA.Infrastructure.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;

namespace NORNEZA.Infrastructure.Api
{
    /// <summary>
    /// The UnitOfWork member used by the transaction helpers is not declared here, so it comes from
    /// DomainServiceBase, which the constructor feeds with the repository's UnitOfWork.
    /// </summary>
    public class CommonService : DomainServiceBase, ICommonService
    {

        /// <summary>
        /// Assigned only in the constructor and never replaced, so every call in this class goes to
        /// the same repository instance through the read-only Repository property.
        /// </summary>
        IRepository _repository;
       
        /// <summary>
        /// 实体仓储对象
        /// </summary>
        public IRepository Repository
        {
            get
            {
                return _repository;
            }
        }

        /// <summary>
        /// The base initializer reads repository.UnitOfWork before the body runs, so a null
        /// repository fails with NullReferenceException before the field is ever set.
        /// </summary>
        public CommonService(IRepository repository)
              : base(repository.UnitOfWork)
        {
            _repository = repository;

        }

        #region UnitWork

        /// <summary>
        /// Reads Repository.UnitOfWork afresh on each call; this is the same property the
        /// constructor passed to the base class.
        /// </summary>
        public IUnitOfWork UnitWork()
        {
            return Repository.UnitOfWork;
        }

   

        #endregion
        #region Common

        #region Add

        /// <summary>
        /// The bool never reports failure: the method either returns true or lets the repository's
        /// exception escape. The same holds for the other bool write wrappers below, except the
        /// id-list deletes.
        /// </summary>
        public virtual bool AddEntity<T>(T entity) where T : MesEntityBase, new()
        {
            Repository.AddEntity<T>(entity);
            return true;
        }

        /// <summary>
        /// Unlike AddEntity, this returns whatever entity object the repository hands back, so
        /// callers should read values such as keys from the result rather than from the argument.
        /// </summary>
        public virtual T AddAndGetEntity<T>(T entity) where T : MesEntityBase, new()
        {
            return Repository.AddAndGetEntity<T>(entity);
        }

        /// <summary>
        /// Passes the whole sequence to AddEntities in one call. There is no null or empty check
        /// here, unlike BantchDeleteEntity.
        /// </summary>
        public virtual bool BantchAddEntity<T>(IEnumerable<T> entities) where T : MesEntityBase, new()
        {
            Repository.AddEntities<T>(entities);
            return true;
        }

        #endregion Add

        #region 删除

        /// <summary>
        /// Only the key is sent, so T alone tells the repository which entity set to delete from.
        /// </summary>
        public virtual bool DeleteEntity<T>(Guid id) where T : MesEntityBase, new()
        {
            Repository.DeleteEntity<T>(id);
            return true;

        }

        /// <summary>
        /// Returns true whether the predicate matches many rows or none, because the result does
        /// not depend on the repository call.
        /// </summary>
        public virtual bool DeleteEntity<T>(Expression<Func<T, bool>> predicate) where T : MesEntityBase, new()
        {
            Repository.DeleteEntity<T>(predicate);
            return true;
        }

        public virtual bool DeleteEntity<T>(IEnumerable<T> entities) where T : MesEntityBase, new()
        {
            Repository.DeleteEntities<T>(entities);
            return true;
        }

        /// <summary>
        /// 批量根据id删除记录
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="ids"></param>
        /// <returns></returns>
        public bool BantchDeleteEntity<T>(List<Guid> ids) where T : MesEntityBase, new()
        {
            // A null or empty list returns false before the repository is touched, and this is the
            // only way the method reports false. For example, ids = [] gives false, while ids =
            // [a, b] asks for the rows whose ID is a or b and gives true.
            if (ids == null || !ids.Any())
                return false;
            // The lambda captures the list by reference, so its contents at the moment the
            // repository evaluates the predicate are what count. Duplicate ids change nothing for
            // Contains.
            Repository.DeleteEntity<T>(t => ids.Contains(t.ID));
            return true;
        }

        public virtual bool DeleteEntity<T>(T entity) where T : MesEntityBase, new()
        {
            Repository.DeleteEntity<T>(entity);
            return true;
        }

        #endregion 删除

        #region Update

        /// <summary>
        /// A call with just the entity binds here rather than to the params overload below, since
        /// C# prefers a method that applies without expanding an empty params array.
        /// </summary>
        public virtual bool UpdateEntity<T>(T entity) where T : MesEntityBase, new()
        {
            Repository.UpdateEntity<T>(entity);
            return true;
        }

        /// <summary>
        /// updateField passes through untouched as property names. For example, UpdateEntity(order,
        /// "Status", "Remark") hands the repository a two-element array.
        /// </summary>
        public virtual bool UpdateEntity<T>(T entity, params string[] updateField) where T : MesEntityBase, new()
        {
            Repository.UpdateEntity<T>(entity, updateField);
            return true;
        }
        #endregion Update

        #region Update 批量
        /// <summary>
        /// 批量更新(替换掉以后的批量更新XX方法)
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="entities"></param>
        /// <param name="updateField">修改字段名称,new[]{"FieldName"}</param>
        /// <returns></returns>
        public virtual bool BantchUpdateEntity<T>(IEnumerable<T> entities, params string[] updateField) where T : MesEntityBase, new()
        {
            // The named argument selects the repository parameter by name, so its position in the
            // repository signature does not matter here.
            Repository.UpdateEntities<T>(entities, updateField: updateField);
            return true;
        }


        /// <summary>
        /// Reached when no field names are given, because the non-params overload wins over an
        /// empty expanded params array.
        /// </summary>
        public virtual bool BantchUpdateEntity<T>(IEnumerable<T> entities) where T : MesEntityBase, new()
        {
            Repository.UpdateEntities<T>(entities);
            return true;
        }

        /// <summary>
        /// Calls the repository's SaveEntities, an operation distinct from both AddEntities and
        /// UpdateEntities. Nothing in this class chooses between them for the caller.
        /// </summary>
        public virtual bool BantchSaveEntity<T>(IEnumerable<T> entities) where T : MesEntityBase, new()
        {
            Repository.SaveEntities<T>(entities);
            return true;
        }

        #endregion Update 批量


        #region 树形实体

        /// <summary>
        /// The tree wrappers only tighten the constraint to TreeEntityBase&lt;T&gt; and delegate to
        /// the general methods. Because these calls compile, TreeEntityBase&lt;T&gt; must derive
        /// from MesEntityBase, and no parent or child handling happens in this class.
        /// </summary>
        public bool TreeAddEntity<T>(T entity) where T : TreeEntityBase<T>, new()
        {
            return this.AddEntity<T>(entity);
        }

        /// <summary>
        /// The constraint is MesEntityBase rather than TreeEntityBase&lt;T&gt;, so this accepts
        /// every entity type that the general AddAndGetEntity accepts.
        /// </summary>
        public T TreeAddAndGetEntity<T>(T entity) where T : MesEntityBase, new()
        {
            return this.AddAndGetEntity<T>(entity);
        }

      

        public bool TreeDeleteEntity<T>(Guid id) where T : TreeEntityBase<T>, new()
        {
            return this.DeleteEntity<T>(id);
        }

        public bool TreeDeleteEntity<T>(Expression<Func<T, bool>> expression) where T : TreeEntityBase<T>, new()
        {
            return this.DeleteEntity<T>(expression);
        }

        public bool TreeDeleteEntity<T>(IEnumerable<T> entity) where T : TreeEntityBase<T>, new()
        {
            return this.DeleteEntity<T>(entity);
        }
        public bool TreeDeleteEntity<T>(T entity) where T : TreeEntityBase<T>, new()
        {
            return this.DeleteEntity<T>(entity);
        }


        /// <summary>
        /// Inherits the guard of BantchDeleteEntity, so a null or empty id list gives false and
        /// nothing is deleted.
        /// </summary>
        public bool TreeBantchDeleteEntity<T>(List<Guid> ids) where T : TreeEntityBase<T>, new()
        {
            return this.BantchDeleteEntity<T>(ids);
        }

        public bool TreeUpdateEntity<T>(T entity) where T : TreeEntityBase<T>, new()
        {
            return this.UpdateEntity<T>(entity);
        }


        /// <summary>
        /// 批量添加
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="entities"></param>
        /// <returns></returns>
        public bool TreeBantchAddEntity<T>(IEnumerable<T> entities) where T : TreeEntityBase<T>, new()
        {
            return this.BantchAddEntity<T>(entities);
        }

        /// <summary>
        /// 批量更新
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="entities"></param>
        /// <returns></returns>
        public bool TreeBantchUpdateEntity<T>(IEnumerable<T> entities) where T : TreeEntityBase<T>, new()
        {
            return this.BantchUpdateEntity<T>(entities);
        }

        /// <summary>
        /// 批量保存
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="entities"></param>
        /// <returns></returns>
        public bool TreeBantchSaveEntity<T>(IEnumerable<T> entities) where T : TreeEntityBase<T>, new()
        {
            return this.BantchSaveEntity<T>(entities);
        }
        #endregion 树形实体

        #endregion Common

        #region 查询
        /// <summary>
        /// 根据字符串ID查询对象
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="id"></param>
        /// <param name="paths"></param>
        /// <returns></returns>
        public T GetEntity<T>(string id, params string[] paths) where T : MesEntityBase, new()
        {

            // new Guid(string) throws ArgumentNullException for null and FormatException for text
            // that is not a Guid, so a bad id fails here before any predicate is built.
            Guid gId = new Guid(id);
            // Builds the ID-equality predicate and goes through the same filter-and-tracking chain
            // as the expression overload.
            return GetEntity<T>(t => t.ID == gId, paths);
        }

        /// <summary>
        /// 根据ID查询对象
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="id"></param>
        /// <param name="paths"></param>
        /// <returns></returns>
        public T GetEntity<T>(Guid id, params string[] paths) where T : MesEntityBase, new()
        {
            return GetEntity<T>(t => t.ID == id, paths);
        }

        /// <summary>
        /// 根据条件查询
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="expression"></param>
        /// <param name="paths"></param>
        /// <returns></returns>
        public T GetEntity<T>(Expression<Func<T, bool>> expression, params string[] paths) where T : MesEntityBase, new()
        {
            // The null literal converts to BaseFilter, and the call binds to the (expression,
            // filter, params) overload, which then turns tracking on.
            return GetEntity(expression, null, paths);
        }

        public T GetEntity<T>(Expression<Func<T, bool>> expression, BaseFilter filter, params string[] paths) where T : MesEntityBase, new()
        {
            // Tracking is on unless the filter says IsNoTranking is true. A null filter gives
            // true, IsNoTranking false gives true, and IsNoTranking true gives false.
            // Single-entity reads are therefore tracked by default, unlike GetEntities, which
            // defaults to false.
            return GetEntity(expression, filter, filter?.IsNoTranking != true, paths);
        }

        public T GetEntity<T>(Expression<Func<T, bool>> expression, BaseFilter filter, bool isTracking = true, params string[] paths) where T : MesEntityBase, new()
        {
            // Every other GetEntity overload ends here, and this is the only one that calls the
            // repository.
            return Repository.GetEntity(expression, filter, isTracking, paths);
        }

        /// <summary>
        /// Behaves the same as Count(expression, filter) below, since both call Repository.GetCount
        /// with the same two arguments.
        /// </summary>
        public int GetCount<T>(Expression<Func<T, bool>> expression, BaseFilter filter) where T : MesEntityBase, new()
        {
            return Repository.GetCount(expression, filter);
        }

        /// <summary>
        /// The string-key Redis read; it passes orgid along with the key, as the Guid-key overload
        /// further down also does.
        /// </summary>
        public T GetEntityByRedis<T>(string key, Guid orgid) where T : MesEntityBase, new()
        {
            return Repository.GetEntityByRedis<T>(key, orgid);
        }
        public List<T> GetEntitiesByRedis<T>(BaseFilter filter) where T : MesEntityBase, new()
        {
            // Reading .Result blocks the calling thread until the repository's task completes. A
            // fault then arrives wrapped in AggregateException instead of as the original
            // exception type.
            return Repository.GetEntitiesByRedis<T>(filter).Result;
        }

        /// <summary>
        /// 按所有条件模糊查询实体列表
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="filter"></param>
        /// <param name="groupValue"></param>
        /// <returns></returns>
        public List<T> GetEntitiesByGroupRedis<T>(BaseFilter filter, string groupValue) where T : MesEntityBase, new()
        {
            // Blocks on the repository task in the same way as the filter-only Redis overload.
            // groupValue is forwarded unchanged.
            return Repository.GetEntitiesByGroupRedis<T>(filter, groupValue).Result;
        }

        public List<T> GetEntitiesByRedis<T>(Expression<Func<T, bool>> expression, BaseFilter filter) where T : MesEntityBase, new()
        {
            // This repository overload is returned as is, without .Result, so it yields a List
            // directly rather than a task.
            return Repository.GetEntitiesByRedis<T>(expression, filter);
        }

        /// <summary>
        /// 获取实体有关联性的表的Table列表
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="expression"></param>
        /// <param name="filter"></param>
        /// <param name="paths"></param>
        /// <returns></returns>
        public List<T> GetEntitiesTableByRedis<T>(Expression<Func<T, bool>> expression, BaseFilter filter, params string[] paths) where T : MesEntityBase, new()
        {
            // paths are forwarded for the related tables, and the call blocks on the repository
            // task as the other list-returning Redis reads do.
            return Repository.GetEntitiesTableByRedis<T>(expression, filter, paths).Result;
        }

        /// <summary>
        /// 单条件模糊查询到的实体列表
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="expression">按查询条件</param>
        /// <param name="filter"></param>
        /// <param name="groupValue">按单个实体属性模糊查询</param>
        /// <param name="paths"></param>
        /// <returns></returns>
        public List<T> GetEntitiesByRedis<T>(Expression<Func<T, bool>> expression, BaseFilter filter, string groupValue, params string[] paths) where T : MesEntityBase, new()
        {

            // Same blocking behaviour, with both the expression and the single groupValue
            // forwarded together.
            return Repository.GetEntitiesByRedis<T>(expression, filter, groupValue, paths).Result;
        }

        /// <summary>
        /// 获取redis的排序版查询
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="expression"></param>
        /// <param name="pageFilter"></param>
        /// <param name="paths"></param>
        /// <returns></returns>
        public PagedResultDto<T> GetOrderPageByRedis<T>(Expression<Func<T, bool>> expression, BasePageFilter pageFilter, params string[] paths) where T : MesEntityBase, new()
        {
            // Returns the repository's paged result directly. Unlike the list-returning Redis
            // reads, it does not wait on a task here.
            return Repository.GetOrderPageByRedis<T>(expression, pageFilter, paths);
        }

        public T GetEntityByRedis<T>(Guid key, Guid orgid) where T : MesEntityBase, new()
        {
            return Repository.GetEntityByRedis<T>(key, orgid);
        }

        public IEnumerable<T> GetEntities<T>(Expression<Func<T, bool>> expression, params string[] paths) where T : MesEntityBase, new()
        {
            // Fixes isTracking at false, the opposite of the default in GetEntity.
            return GetEntities(expression, false, paths);

        }

        public IEnumerable<T> GetEntities<T>(Expression<Func<T, bool>> expression, bool isTracking = false, params string[] paths) where T : MesEntityBase, new()
        {
            // Named arguments match the repository parameters by name, so the filter it may take
            // is left at the repository's own default.
            return Repository.GetEntities(expression, isTracking: isTracking, paths: paths);

        }

        public IEnumerable<T> GetEntities<T>(Expression<Func<T, bool>> expression, BaseFilter filter, params string[] paths) where T : MesEntityBase, new()
        {
            // isTracking is not passed, so the repository's own default applies. Use the overload
            // that takes isTracking when a definite value matters.
            return Repository.GetEntities<T>(expression, filter, paths: paths);
        }

        public IEnumerable<T> GetEntities<T>(Expression<Func<T, bool>> expression, BaseFilter filter, bool isTracking = false, params string[] paths) where T : MesEntityBase, new()
        {
            return Repository.GetEntities<T>(expression, filter, isTracking, paths);
        }

        /// <summary>
        /// Passes orderBy by name and leaves orders and tracking to the repository's defaults.
        /// </summary>
        public IEnumerable<T> GetOrderEntities<T>(Expression<Func<T, bool>> expression, BaseFilter filter, Action<IOrderable<T>> orderBy, params string[] paths) where T : MesEntityBase, new()
        {
            return Repository.GetOrderEntities<T>(expression, filter, orderBy: orderBy, paths: paths);
        }

        public IEnumerable<T> GetOrderEntities<T>(Expression<Func<T, bool>> expression, BaseFilter filter, params string[] paths) where T : MesEntityBase, new()
        {
            // Supplies an empty orders dictionary, not null, and then goes through the dictionary
            // overload, which sets orderBy to null and isTracking to false.
            return GetOrderEntities<T>(expression, filter, new Dictionary<string, string>(), paths);
        }

        public IEnumerable<T> GetOrderEntities<T>(Expression<Func<T, bool>> expression, BaseFilter filter, Action<IOrderable<T>> orderBy, bool isTracking = false, params string[] paths) where T : MesEntityBase, new()
        {
            return Repository.GetOrderEntities<T>(expression, filter, orderBy: orderBy, isTracking: isTracking, paths: paths);
        }

        public IEnumerable<T> GetOrderEntities<T>(Expression<Func<T, bool>> expression, BaseFilter filter, string sort, string order, params string[] paths) where T : MesEntityBase, new()
        {
            // For example, sort "CreateTime" with order "desc" yields {"CreateTime": "desc"}. A
            // null or empty sort leaves the dictionary empty, and order is stored as given, even
            // when it is null.
            var dict = new Dictionary<string, string>();
            if (!string.IsNullOrEmpty(sort))
                dict[sort] = order;
            return GetOrderEntities<T>(expression, filter, dict, paths);
        }

        public IEnumerable<T> GetOrderEntities<T>(Expression<Func<T, bool>> expression, BaseFilter filter, Dictionary<string, string> orders, params string[] paths) where T : MesEntityBase, new()
        {
            // Binds to the full overload with orderBy null and tracking off.
            return GetOrderEntities(expression, filter, orders, null, false, paths);
        }

        public IEnumerable<T> GetOrderEntities<T>(Expression<Func<T, bool>> expression, BaseFilter filter, bool isTracking = false, params string[] paths) where T : MesEntityBase, new()
        {
            // Passes null for both orders and orderBy, whereas the filter-only overload passes an
            // empty dictionary. The two nulls bind to the Dictionary-and-Action overload, the only
            // one with two reference parameters in those positions.
            return GetOrderEntities(expression, filter, null, null, isTracking, paths);
        }

        public IEnumerable<T> GetOrderEntities<T>(Expression<Func<T, bool>> expression, BaseFilter filter, Dictionary<string, string> orders, Action<IOrderable<T>> orderBy, bool isTracking = false, params string[] paths) where T : MesEntityBase, new()
        {
            // The final step of the synchronous ordered-list chain; orders and orderBy are both
            // passed on, so the repository decides how they combine.
            return Repository.GetOrderEntities(expression, filter, orders: orders, orderBy: orderBy, isTracking: isTracking, paths: paths);
        }

        public PagedResultDto<T> GetOrderPageEntities<T>(Expression<Func<T, bool>> expression, BasePageFilter pageFilter, Action<IOrderable<T>> orderBy, params string[] paths) where T : MesEntityBase, new()
        {
            // The named arguments route this to the overload with orders and orderBy, passing null
            // orders, zero size and start, and leaving tracking at its default of false.
            return GetOrderPageEntities(expression, pageFilter, orders: null, pageSize: 0, startIndex: 0, orderBy: orderBy, paths: paths);
        }

        public PagedResultDto<T> GetPageEntities<T>(Expression<Func<T, bool>> expression, BasePageFilter pageFilter, params string[] paths) where T : MesEntityBase, new()
        {
            // Passes no ordering, size or tracking values, so the repository defaults govern them.
            return Repository.GetPageEntities(expression, pageFilter, paths: paths);
        }

        public PagedResultDto<T> GetOrderPageEntities<T>(Expression<Func<T, bool>> expression, BasePageFilter pageFilter, params string[] paths) where T : MesEntityBase, new()
        {
            // The positional 0 and 0 bind to the (pageSize, startIndex, params) overload, which
            // then derives tracking from the filter.
            return GetOrderPageEntities(expression, pageFilter, 0, 0, paths);
        }

        public PagedResultDto<T> GetOrderPageEntities<T>(Expression<Func<T, bool>> expression, BasePageFilter pageFilter, int pageSize, int startIndex, params string[] paths) where T : MesEntityBase, new()
        {
            // Uses the same rule as GetEntity: a null pageFilter, or one whose IsNoTranking is not
            // true, gives tracking on. The plain paged read is therefore tracked, while the
            // explicit overload below defaults to false.
            return GetOrderPageEntities(expression, pageFilter, pageSize, startIndex, pageFilter?.IsNoTranking != true, paths);
        }

        public PagedResultDto<T> GetOrderPageEntities<T>(Expression<Func<T, bool>> expression, BasePageFilter pageFilter, int pageSize, int startIndex, bool isTracking = false, params string[] paths) where T : MesEntityBase, new()
        {
            return Repository.GetOrderPageEntities(expression, pageFilter, pageSize: pageSize, startIndex: startIndex, isTracking: isTracking, paths: paths);
        }
        /// <summary>
        /// 主键Guid.Empty视为顶级节点查无父节点的树形查询
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="expression"></param>
        /// <param name="paths"></param>
        /// <returns></returns>
        public IEnumerable<TreeNode<T>> GetTreeOrderEntities<T>(Expression<Func<T, bool>> expression, BaseFilter filter, bool isTracking = false, params string[] paths) where T : TreeEntityBase<T>, new()
        {
            // Forwards filter and tracking unchanged; the TreeNode wrapping comes back from the
            // repository, not from this class.
            return Repository.GetTreeOrderEntities<T>(expression, filter, isTracking, paths);
        }

        /// <summary>
        /// 获取树形节点
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="id">子节点ID</param>
        /// <param name="containCurrent">是否包含当前ID的节点,默认包含</param>
        /// <param name="filter">筛选</param>
        /// <returns></returns>
        public IEnumerable<T> GetTree<T>(string id, bool containCurrent = true, BaseFilter filter = null, params string[] paths) where T : TreeEntityBase<T>, new()
        {

            // id stays a string and is not parsed to a Guid here, unlike GetEntity(string), so
            // format checking is left to the repository.
            return Repository.GetTree<T>(id, containCurrent, filter, paths);
        }

        public PagedResultDto<T> GetOrderPageEntities<T>(Expression<Func<T, bool>> expression, BasePageFilter pageFilter, Dictionary<string, string> orders, int pageSize, int startIndex, bool isTracking = false, params string[] paths) where T : MesEntityBase, new()
        {
            return Repository.GetOrderPageEntities(expression, pageFilter, orders, pageSize, startIndex, isTracking, paths);
        }

        public PagedResultDto<T> GetOrderPageEntities<T>(Expression<Func<T, bool>> expression, BasePageFilter pageFilter, Dictionary<string, string> orders, int pageSize, int startIndex, Action<IOrderable<T>> orderBy, bool isTracking = false, params string[] paths) where T : MesEntityBase, new()
        {
            return Repository.GetOrderPageEntities(expression, pageFilter, orders, pageSize, startIndex, orderBy, isTracking: isTracking, paths: paths);
        }

        /// <summary>
        /// A call that passes a single string array as the third argument binds to the paths
        /// overload instead, because C# prefers a method applicable in normal form over one needing
        /// an empty expanded params array. To reach this overload, name the argument selectField:
        /// or add paths after it.
        /// </summary>
        public PagedResultDto<T> GetOrderPageEntities<T>(Expression<Func<T, bool>> expression, BasePageFilter pageFilter, string[] selectField, params string[] paths) where T : MesEntityBase, new()
        {
            return Repository.GetOrderPageEntities<T>(expression, pageFilter, selectField, paths);
        }

        public async Task<PagedResultDto<T>> GetOrderPageEntitiesSync<T>(Expression<Func<T, bool>> expression, BasePageFilter pageFilter, params string[] paths) where T : MesEntityBase, new()
        {
            // Passes zero size and start, and the overload below then fixes tracking at false.
            // Unlike the synchronous GetOrderPageEntities, the async chain never consults
            // IsNoTranking.
            return await GetOrderPageEntitiesSync<T>(expression, pageFilter, 0, 0, paths);
        }

        public async Task<PagedResultDto<T>> GetOrderPageEntitiesSync<T>(Expression<Func<T, bool>> expression, BasePageFilter pageFilter, int pageSize, int startIndex, params string[] paths) where T : MesEntityBase, new()
        {
            // Binds to the overload with an explicit isTracking by passing false positionally
            // before paths.
            return await GetOrderPageEntitiesSync(expression, pageFilter, pageSize, startIndex, false, paths);
        }

        public async Task<PagedResultDto<T>> GetOrderPageEntitiesSync<T>(Expression<Func<T, bool>> expression, BasePageFilter pageFilter, int pageSize, int startIndex, bool isTracking = false, params string[] paths) where T : MesEntityBase, new()
        {
            return await Repository.GetOrderPageEntitiesSync(expression, pageFilter, pageSize, startIndex, isTracking, paths);
        }

        public async Task<PagedResultDto<T>> GetOrderPageEntitiesSync<T>(Expression<Func<T, bool>> expression, BasePageFilter pageFilter, Dictionary<string, string> orders, int pageSize, int startIndex, bool isTracking = false, params string[] paths) where T : MesEntityBase, new()
        {
            return await Repository.GetOrderPageEntitiesSync(expression, pageFilter, orders, pageSize, startIndex, isTracking, paths);
        }

        public async Task<PagedResultDto<T>> GetOrderPageEntitiesSync<T>(Expression<Func<T, bool>> expression, BasePageFilter pageFilter, Dictionary<string, string> orders, int pageSize, int startIndex, Action<IOrderable<T>> orderBy, bool isTracking = false, params string[] paths) where T : MesEntityBase, new()
        {
            return await Repository.GetOrderPageEntitiesSync(expression, pageFilter, orders, pageSize, startIndex, orderBy, isTracking, paths);
        }

        public async Task<PagedResultDto<T>> GetOrderPageEntitiesSync<T>(Expression<Func<T, bool>> expression, BasePageFilter pageFilter, Action<IOrderable<T>> orderBy, params string[] paths) where T : MesEntityBase, new()
        {
            // The named arguments skip orders, size and start, and tracking is fixed at false.
            return await Repository.GetOrderPageEntitiesSync(
                expression, pageFilter, orderBy: orderBy, isTracking: false, paths: paths);
        }

        public int Count<T>(Expression<Func<T, bool>> expression, BaseFilter filter) where T : MesEntityBase, new()
        {
            return Repository.GetCount(expression, filter);
        }

        /// <summary>
        /// A yes-or-no check delegated to the repository with the same expression and filter that
        /// Count accepts.
        /// </summary>
        public bool IsAny<T>(Expression<Func<T, bool>> expression, BaseFilter filter) where T : MesEntityBase, new()
        {
            return Repository.IsAny(expression, filter);
        }

        public int Count<T>(Expression<Func<T, bool>> expression) where T : MesEntityBase, new()
        {
            // Binds to the filter overload with a null filter, so Repository.GetCount receives no
            // BaseFilter.
            return Count(expression, null);
        }

        #endregion 查询

        #region 通用处理

        #region 事务处理
        /// <summary>
        /// A protected helper for subclasses. BeginTransaction, the action and CommitTransaction
        /// share one try, so a failure in any of the three, including a null comitAction, leads to
        /// a rollback attempt.
        /// </summary>
        protected void WitCommitTransaction(Action comitAction)
        {
            try
            {
                UnitOfWork.BeginTransaction();
                comitAction.Invoke();
                UnitOfWork.CommitTransaction();
            }
            catch
            {
                // The nested try logs and swallows a rollback failure, so it cannot replace the
                // exception that started the rollback.
                try
                {
                    UnitOfWork.RollbackTransaction();
                }
                catch (Exception ex)
                {
                    LoggerManager.GetLogger().Info("rollback Error" + ex.ToString());
                }
                // A bare throw rethrows the original exception with its stack trace intact once
                // the rollback attempt is over.
                throw;
            }
        }

        #endregion 事务处理

        #region 实体非基类处理

        /// <summary>
        /// 插入并返回实体，页面提交关闭
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="entity"></param>
        /// <returns></returns>
        public T AddAndGetEntity_noneBase<T>(T entity) where T : class
        {
            // The _noneBase methods take any class T, so no ID or MesEntityBase members are
            // assumed. Each calls the repository method with the same _noneBase name.
            return Repository.AddAndGetEntity_noneBase<T>(entity);
        }

        public void AddEntities_noneBase<T>(IEnumerable<T> entities) where T : class
        {
            Repository.AddEntities_noneBase<T>(entities);
        }

        /// <summary>
        /// 批量更新非基类
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="entities"></param>
        public void UpdateEntities_noneBase<T>(IEnumerable<T> entities) where T : class
        {
            // Null or empty input is skipped silently, unlike the other _noneBase methods, and
            // because the method returns void the caller cannot tell. Any() starts enumerating the
            // sequence and the repository enumerates it again, so a lazy query runs twice.
            if (entities != null && entities.Any())
                Repository.UpdateEntities_noneBase<T>(entities);
        }

        public T GetEntity_noneBase<T>(Expression<Func<T, bool>> expressions) where T : class
        {
            return Repository.GetEntity_noneBase<T>(expressions);
        }

        public List<T> GetEntities_noneBase<T>(Expression<Func<T, bool>> expressions) where T : class
        {
            return Repository.GetEntities_noneBase<T>(expressions);
        }

        public bool DeleteEntity_noneBase<T>(Expression<Func<T, bool>> expression) where T : class
        {
            // Like the MesEntityBase deletes, this returns true whenever the repository call
            // returns.
            Repository.DeleteEntity_noneBase<T>(expression);
            return true;
        }

        #endregion 实体非基类处理

        #region NoCommit提交

        #region Add
        /// <summary>
        /// The NoCommit wrappers call the repository's NoCommit variants and keep the same
        /// true-or-exception contract as the immediate ones. UnifiedCommit below can enclose
        /// several of them and follow them with a single SaveChanges.
        /// </summary>
        public bool AddEntityNoCommit<T>(T entity) where T : MesEntityBase, new()
        {
            Repository.AddEntityNoCommit<T>(entity);
            return true;
        }

        public bool BantchAddEntityNoCommit<T>(IEnumerable<T> entities) where T : MesEntityBase, new()
        {
            Repository.AddEntitiesNoCommit<T>(entities);
            return true;
        }

        #endregion Add

        #region 删除

        public bool DeleteEntityNoCommit<T>(Guid id) where T : MesEntityBase, new()
        {
            Repository.DeleteEntityNoCommit<T>(id);
            return true;
        }

        public bool DeleteEntityNoCommit<T>(Expression<Func<T, bool>> predicate) where T : MesEntityBase, new()
        {
            Repository.DeleteEntityNoCommit<T>(predicate);
            return true;
        }

        public bool DeleteEntityNoCommit<T>(IEnumerable<T> entities) where T : MesEntityBase, new()
        {
            Repository.DeleteEntitiesNoCommit<T>(entities);
            return true;
        }

        /// <summary>
        /// 批量根据id删除记录
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="ids"></param>
        /// <returns></returns>
        public bool BantchDeleteEntityNoCommit<T>(List<Guid> ids) where T : MesEntityBase, new()
        {
            // Same guard as BantchDeleteEntity: null or empty ids return false with no repository
            // call.
            if (ids == null || !ids.Any())
                return false;
            Repository.DeleteEntityNoCommit<T>(t => ids.Contains(t.ID));
            return true;
        }

        public bool DeleteEntityNoCommit<T>(T entity) where T : MesEntityBase, new()
        {
            Repository.DeleteEntityNoCommit<T>(entity);
            return true;
        }

        #endregion 删除

        #region Update

        public bool UpdateEntityNoCommit<T>(T entity) where T : MesEntityBase, new()
        {
            Repository.UpdateEntityNoCommit<T>(entity);
            return true;
        }

        /// <summary>
        /// Without field names a call binds here, because the non-params overload wins over an
        /// empty params expansion.
        /// </summary>
        public bool BantchUpdateEntityNoCommit<T>(IEnumerable<T> entities) where T : MesEntityBase, new()
        {
            Repository.UpdateEntitiesNoCommit<T>(entities);
            return true;
        }

        /// <summary>
        /// 批量更新记录
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="entities"></param>
        /// <param name="updateField">指定更新的属性</param>
        public bool BantchUpdateEntityNoCommit<T>(IEnumerable<T> entities, params string[] updateField) where T : MesEntityBase, new()
        {
            // updateField is passed positionally as the property-name array; with no names given,
            // the caller reaches the overload above.
            Repository.UpdateEntitiesNoCommit<T>(entities, updateField);
            return true;
        }

        public bool UpdateEntityNoCommit<T>(T entity, params string[] updateField) where T : MesEntityBase, new()
        {
            Repository.UpdateEntityNoCommit<T>(entity, updateField);
            return true;
        }

        public bool BantchSaveEntityNoCommit<T>(IEnumerable<T> entities) where T : MesEntityBase, new()
        {
            Repository.SaveEntitiesNoCommit<T>(entities);
            return true;
        }

        /// <summary>
        /// Runs the action and then calls UnitOfWork.SaveChanges once. It begins no transaction and
        /// performs no rollback, so an exception from the action or the save is only logged at Info
        /// level and rethrown.
        /// </summary>
        public void UnifiedCommit(Action comitAction)
        {

            try
            {
                // If the action throws, SaveChanges is never reached, so nothing is saved by this
                // call.
                comitAction.Invoke();
                UnitOfWork.SaveChanges();
            }
            catch (Exception ex)
            {
                LoggerManager.GetLogger().Info("rollback Error" + ex.ToString());
                throw;
            }
        }

        #endregion Update

        #region 树形实体

        public bool TreeBantchAddEntityNoCommit<T>(IEnumerable<T> entities) where T : TreeEntityBase<T>, new()
        {
            return this.BantchAddEntityNoCommit<T>(entities);
        }

        public bool TreeAddEntityNoCommit<T>(T entity) where T : TreeEntityBase<T>, new()
        {
            return this.AddEntityNoCommit<T>(entity);
        }

        /// <summary>
        /// The constraint is MesEntityBase, as with TreeAddAndGetEntity, so non-tree entities are
        /// accepted too.
        /// </summary>
        public T TreeAddAndGetEntityNoCommit<T>(T entity) where T : MesEntityBase, new()
        {
            return this.AddAndGetEntityNoCommit<T>(entity);
        }
        /// <summary>
        /// A non-tree method placed among the tree wrappers; the alias above depends on it, so
        /// removing or renaming it breaks that alias.
        /// </summary>
        public T AddAndGetEntityNoCommit<T>(T entity) where T : MesEntityBase, new()
        {
            return Repository.AddAndGetEntityNoCommit<T>(entity);
        }

        public bool TreeDeleteEntityNoCommit<T>(Guid id) where T : TreeEntityBase<T>, new()
        {
            return this.DeleteEntityNoCommit<T>(id);
        }

        public bool TreeDeleteEntityNoCommit<T>(Expression<Func<T, bool>> expression) where T : TreeEntityBase<T>, new()
        {
            return this.DeleteEntityNoCommit<T>(expression);
        }

        public bool TreeDeleteEntityNoCommit<T>(IEnumerable<T> entity) where T : TreeEntityBase<T>, new()
        {
            return this.DeleteEntityNoCommit<T>(entity);
        }

        public bool TreeDeleteEntityNoCommit<T>(T entity) where T : TreeEntityBase<T>, new()
        {
            return this.DeleteEntityNoCommit<T>(entity);
        }

        public bool TreeBantchDeleteEntityNoCommit<T>(List<Guid> ids) where T : TreeEntityBase<T>, new()
        {
            return this.BantchDeleteEntityNoCommit<T>(ids);
        }

        public bool TreeUpdateEntityNoCommit<T>(T entity) where T : TreeEntityBase<T>, new()
        {
            return this.UpdateEntityNoCommit<T>(entity);
        }


        /// <summary>
        /// 批量修改树形结构
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="entities"></param>
        /// <returns></returns>
        public bool TreeBantchUpdateEntityNoCommit<T>(IEnumerable<T> entities) where T : TreeEntityBase<T>, new()
        {
            return this.BantchUpdateEntityNoCommit<T>(entities);
        }


        public bool TreeBantchSaveEntityNoCommit<T>(IEnumerable<T> entities) where T : TreeEntityBase<T>, new()
        {
            return this.BantchSaveEntityNoCommit<T>(entities);
        }


        #endregion 树形实体



        #endregion NoCommit提交

        #region "自定义Db链接"

        /// <summary>
        /// The ByConn methods pass the conn string straight to the repository without checking or
        /// storing it. They return void, so only exceptions signal failure.
        /// </summary>
        public void AddEntityByConn<T>(T entity, string conn) where T : MesEntityBase, new()
        {
            Repository.AddEntityByConn<T>(entity, conn);
        }

        /// <summary>
        /// A call without field names binds here rather than to the updateField overload at the end
        /// of this region.
        /// </summary>
        public void UpdateEntitiesByConn<T>(IEnumerable<T> entities, string conn) where T : MesEntityBase, new()
        {
            Repository.UpdateEntitiesByConn(entities, conn);
        }

        public void UpdateEntityByConn<T>(T entity, string conn, params string[] updateField) where T : MesEntityBase, new()
        {
            Repository.UpdateEntityByConn(entity, conn, updateField);
        }



        public void DeleteEntityByConn<T>(Expression<Func<T, bool>> expression, string conn) where T : MesEntityBase, new()
        {
            Repository.DeleteEntityByConn(expression, conn);
        }

        public void DeleteEntityByConn<T>(T entity, string conn) where T : MesEntityBase, new()
        {
            Repository.DeleteEntityByConn(entity, conn);
        }

        public void DeleteEntityByConn<T>(Guid id, string conn) where T : MesEntityBase, new()
        {
            Repository.DeleteEntityByConn<T>(id, conn);
        }

        public void DeleteEntitiesByConn<T>(IEnumerable<T> entities, string conn) where T : MesEntityBase, new()
        {
            Repository.DeleteEntitiesByConn(entities, conn);
        }

        /// <summary>
        /// The batch insert goes to the repository in one call with the same conn, and there is no
        /// null or empty check.
        /// </summary>
        public void AddEntitiesByConn<T>(IEnumerable<T> entities, string conn) where T : MesEntityBase, new()
        {
            Repository.AddEntitiesByConn(entities, conn);


        }

        public void UpdateEntitiesByConn<T>(IEnumerable<T> entities, string conn, params string[] updateField) where T : MesEntityBase, new()
        {
            Repository.UpdateEntitiesByConn(entities, conn, updateField);
        }

        #endregion

        #region 模拟多租户

        /// <summary>
        /// The ByTenant methods mirror the ByConn ones: they pass the Tenant string untouched to
        /// the repository's tenant variants and return void.
        /// </summary>
        public void AddEntityByTenant<T>(T entity, string Tenant) where T : MesEntityBase, new()
        {
            Repository.AddEntityByTenant<T>(entity, Tenant);
        }

        /// <summary>
        /// A call without field names binds here rather than to the updateField overload at the end
        /// of this region.
        /// </summary>
        public void UpdateEntitiesByTenant<T>(IEnumerable<T> entities, string Tenant) where T : MesEntityBase, new()
        {
            Repository.UpdateEntitiesByTenant(entities, Tenant);
        }

        public void UpdateEntityByTenant<T>(T entity, string Tenant, params string[] updateField) where T : MesEntityBase, new()
        {
            Repository.UpdateEntityByTenant(entity, Tenant, updateField);
        }



        public void DeleteEntityByTenant<T>(Expression<Func<T, bool>> expression, string Tenant) where T : MesEntityBase, new()
        {
            Repository.DeleteEntityByTenant(expression, Tenant);
        }

        public void DeleteEntityByTenant<T>(T entity, string Tenant) where T : MesEntityBase, new()
        {
            Repository.DeleteEntityByTenant(entity, Tenant);
        }

        public void DeleteEntityByTenant<T>(Guid id, string Tenant) where T : MesEntityBase, new()
        {
            Repository.DeleteEntityByTenant<T>(id, Tenant);
        }

        public void DeleteEntitiesByTenant<T>(IEnumerable<T> entities, string Tenant) where T : MesEntityBase, new()
        {
            Repository.DeleteEntitiesByTenant(entities, Tenant);
        }

        public void AddEntitiesByTenant<T>(IEnumerable<T> entities, string Tenant) where T : MesEntityBase, new()
        {
            Repository.AddEntitiesByTenant(entities, Tenant);


        }

        /// <summary>
        /// Completes the tenant set with a field-limited batch update, matching
        /// UpdateEntitiesByConn with updateField.
        /// </summary>
        public void UpdateEntitiesByTenant<T>(IEnumerable<T> entities, string Tenant, params string[] updateField) where T : MesEntityBase, new()
        {
            Repository.UpdateEntitiesByTenant(entities, Tenant, updateField);
        }

        #endregion

        #endregion 通用处理
    }
}
