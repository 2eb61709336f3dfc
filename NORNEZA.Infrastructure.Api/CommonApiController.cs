/*
 * Gives derived API controllers one base class of data-access helpers: every method resolves
 * ICommonService from the shared ServiceLocator instance and hands its arguments to a service
 * method, mostly unchanged. The few changes made on the way are turning a notraking flag into the
 * service's tracking flag, deriving tracking from filter.IsNoTranking, forcing filter.Sort to "ID"
 * on two paging calls, packing a sort/order pair into a one-entry dictionary, parsing string ids
 * with new Guid, returning false for null or empty id lists before a delete, and wrapping service
 * pages in PagedActionResult. The raw SQL, reader and connection helpers cast the located service
 * to IDomainService. Apart from the locator reference, the class holds no state, so its methods
 * can be called in any order.
 */
using NORNEZA.Infrastructure.Core;
using Microsoft.EntityFrameworkCore.Storage;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;

namespace NORNEZA.Infrastructure.Api;

/// <summary>
/// API控制器
/// </summary>
public abstract class CommonApiController : BaseApiController
{
    /// <summary>
    /// 服务定位器
    /// </summary>
    private readonly ServiceLocator _serviceLocator = ServiceLocator.Instance;

    /// <summary>
    /// Returns the unit of work that the located ICommonService reports from UnitWork(). The
    /// controller neither creates nor disposes it. Use it with the NoCommit methods further down,
    /// because those methods never save anything in this class.
    /// </summary>
    public IUnitOfWork GetUnitOfWork<T>() where T : MesEntityBase, new()
    {
        // The service is looked up on each call, not kept in a field. Every helper therefore uses
        // whatever instance the locator returns at that moment, and this pattern repeats in every
        // method below.
        var service = _serviceLocator.GetService<ICommonService>();
        return service.UnitWork();
    }

    /// <summary>
    /// 获取
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <param name="id"></param>
    /// <param name="paths"></param>
    /// <returns></returns>
    public T GetEntity<T>(string id, params string[] paths)
        where T : MesEntityBase, new()
    {
        // The string id goes to the service as is. Any parsing or handling of a malformed value
        // happens in the service. The notraking overload further down differs: it builds a Guid
        // from the string itself.
        var service = _serviceLocator.GetService<ICommonService>();
        return service.GetEntity<T>(id, paths);
    }

    /// <summary>
    /// 获取
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <param name="id"></param>
    /// <param name="paths"></param>
    /// <returns></returns>
    public T GetEntity<T>(Guid id, params string[] paths)
        where T : MesEntityBase, new()
    {
        // Guid-keyed counterpart of the string overload. The id and paths pass through with no
        // conversion or checks.
        var service = _serviceLocator.GetService<ICommonService>();
        return service.GetEntity<T>(id, paths);
    }

    /// <summary>
    /// 获取
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <param name="expression"></param>
    /// <param name="paths"></param>
    /// <returns></returns>
    public T GetEntity<T>(Expression<Func<T, bool>> expression, params string[] paths)
        where T : MesEntityBase, new()
    {
        // Passes only the predicate and paths, with no tracking argument, so tracking is whatever
        // this service overload uses. The overload with a notraking flag passes tracking
        // explicitly.
        var service = _serviceLocator.GetService<ICommonService>();
        return service.GetEntity<T>(expression, paths);
    }

    /// <summary>
    /// 获取
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <param name="expression"></param>
    /// <param name="fiter"></param>
    /// <param name="paths"></param>
    /// <returns></returns>
    public T GetEntity<T>(Expression<Func<T, bool>> expression, BaseFilter fiter, params string[] paths)
        where T : MesEntityBase, new()
    {
        // The predicate and the BaseFilter reach the service together in one call. Nothing here
        // merges them, checks them for null or changes them.
        var service = _serviceLocator.GetService<ICommonService>();
        return service.GetEntity<T>(expression, fiter, paths);
    }

    /// <summary>
    /// 获取列表
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <param name="expression"></param>
    /// <param name="filter"></param>
    /// <param name="paths"></param>
    /// <returns></returns>
    public IEnumerable<T> GetEntities<T>(Expression<Func<T, bool>> expression, BaseFilter filter, params string[] paths)
        where T : MesEntityBase, new()
    {
        // Returns the service's IEnumerable as is, without ToList. Whether the sequence is already
        // materialized depends on the object the service returns.
        var service = _serviceLocator.GetService<ICommonService>();
        return service.GetEntities<T>(expression, filter, paths);
    }

    /// <summary>
    /// 获取排序数据列表
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <param name="orderBy"></param>
    /// <param name="expression"></param>
    /// <param name="filter"></param>
    /// <param name="paths"></param>
    /// <returns></returns>
    public IEnumerable<T> ActionOrderEntities<T>(Action<IOrderable<T>> orderBy, Expression<Func<T, bool>> expression, BaseFilter filter, params string[] paths)
        where T : MesEntityBase, new()
    {
        // The controller takes orderBy as its first parameter, but the service overload receives
        // it after expression and filter. Keep this reordering in mind when adding parameters to
        // either side.
        var service = _serviceLocator.GetService<ICommonService>();
        return service.GetOrderEntities<T>(expression, filter, orderBy, paths);
    }

    /// <summary>
    /// 获取排序数据列表
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <param name="expression"></param>
    /// <param name="filter"></param>
    /// <param name="paths"></param>
    /// <returns></returns>
    public IEnumerable<T> GetOrderEntities<T>(Expression<Func<T, bool>> expression, BaseFilter filter, params string[] paths)
        where T : MesEntityBase, new()
    {
        // No sort description goes to the service, so the result is ordered by whatever rule this
        // service overload applies.
        var service = _serviceLocator.GetService<ICommonService>();
        return service.GetOrderEntities<T>(expression, filter, paths);
    }

    /// <summary>
    /// 获取排序数据列表
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <param name="expression"></param>
    /// <param name="filter"></param>
    /// <param name="sort"></param>
    /// <param name="order"></param>
    /// <param name="paths"></param>
    /// <returns></returns>
    public IEnumerable<T> GetOrderEntities<T>(Expression<Func<T, bool>> expression, BaseFilter filter, string sort, string order, params string[] paths)
        where T : MesEntityBase, new()
    {
        // sort and order reach the service as two separate strings. The notraking overload further
        // down instead packs them into a one-entry dictionary before calling the service.
        var service = _serviceLocator.GetService<ICommonService>();
        return service.GetOrderEntities<T>(expression, filter, sort, order, paths);
    }

    /// <summary>
    /// 获取排序数据列表
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <param name="expression"></param>
    /// <param name="orders"></param>
    /// <param name="filter"></param>
    /// <param name="paths"></param>
    /// <returns></returns>
    public IEnumerable<T> GetOrderEntities<T>(Expression<Func<T, bool>> expression, Dictionary<string, string> orders, BaseFilter filter, params string[] paths)
        where T : MesEntityBase, new()
    {
        // The controller takes orders before filter, while the service receives filter before
        // orders. The two have different types, so swapping them at a call site fails to compile
        // instead of passing the wrong value.
        var service = _serviceLocator.GetService<ICommonService>();
        return service.GetOrderEntities<T>(expression, filter, orders, paths);
    }

    #region GetPageEntities

    /// <summary>
    /// 获取分页数据列表
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <param name="expression"></param>
    /// <param name="filter"></param>
    /// <param name="paths"></param>
    /// <returns></returns>
    public PagedActionResult<T> GetPageEntities<T>(Expression<Func<T, bool>> expression, BasePageFilter filter, params string[] paths)
        where T : MesEntityBase, new()
    {
        var service = _serviceLocator.GetService<ICommonService>();
        // Overwrites Sort on the caller's own filter object before the query. Any sort the caller
        // set is replaced by "ID", and the change stays visible on that filter after the call. A
        // null filter throws NullReferenceException here, before the service is reached.
        filter.Sort = "ID";
        // The service receives the filter that now sorts by ID, together with the predicate and
        // paths.
        var page = service.GetPageEntities<T>(expression, filter, paths);
        // Copies the page's Items and TotalCount into a new PagedActionResult, always with true
        // and an empty string as the last two arguments. This holds whether the page has zero
        // items or many. A null page from the service would throw here.
        return new PagedActionResult<T>(page.Items, page.TotalCount, true, "");
    }

    /// <summary>
    /// 获取树排序列表
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <param name="expression"></param>
    /// <param name="filter"></param>
    /// <param name="paths"></param>
    /// <returns></returns>
    public IEnumerable<TreeNode<T>> GetTreeOrderEntities<T>(Expression<Func<T, bool>> expression, BaseFilter filter, params string[] paths)
        where T : TreeEntityBase<T>, new()
    {
        var service = _serviceLocator.GetService<ICommonService>();
        // Tracking is derived from the filter. Only IsNoTranking == true gives false; a null
        // filter or any other value gives true. Example: with a null filter, filter?.IsNoTranking
        // is null, and null != true yields tracking true.
        return service.GetTreeOrderEntities<T>(expression, filter, filter?.IsNoTranking != true, paths);
    }

    /// <summary>
    /// 获取分页排序数据列表
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <param name="orderBy"></param>
    /// <param name="expression"></param>
    /// <param name="filter"></param>
    /// <param name="paths"></param>
    /// <returns></returns>
    public PagedActionResult<T> ActionOrderPageEntities<T>(Action<IOrderable<T>> orderBy, Expression<Func<T, bool>> expression, BasePageFilter filter, params string[] paths)
        where T : MesEntityBase, new()
    {
        var service = _serviceLocator.GetService<ICommonService>();
        // Passes null, 0 and 0 for the service's middle parameters, then orderBy, then the
        // filter-derived tracking flag. The filter is read with ?. here, so a null filter reaches
        // the service instead of failing in this method.
        var page = service.GetOrderPageEntities<T>(expression, filter, null, 0, 0, orderBy, filter?.IsNoTranking != true, paths);
        return new PagedActionResult<T>(page.Items, page.TotalCount, true, "");
    }

    /// <summary>
    /// 获取分页排序数据列表
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <param name="expression"></param>
    /// <param name="pageFilter"></param>
    /// <param name="selectField"></param>
    /// <param name="paths"></param>
    /// <returns></returns>
    public PagedActionResult<T> GetOrderPageEntities<T>(Expression<Func<T, bool>> expression, BasePageFilter pageFilter, string[] selectField, params string[] paths)
        where T : MesEntityBase, new()
    {
        var service = _serviceLocator.GetService<ICommonService>();
        // T is inferred from the expression. selectField goes to the service as given, null or
        // empty included, and paths follow it.
        var page = service.GetOrderPageEntities(expression, pageFilter, selectField, paths);
        return new PagedActionResult<T>(page.Items, page.TotalCount, true, "");
    }

    /// <summary>
    /// 获取分页排序数据列表
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <param name="expression"></param>
    /// <param name="filter"></param>
    /// <param name="paths"></param>
    /// <returns></returns>
    public PagedActionResult<T> GetOrderPageEntities<T>(Expression<Func<T, bool>> expression, BasePageFilter filter, params string[] paths)
        where T : MesEntityBase, new()
    {
        var service = _serviceLocator.GetService<ICommonService>();
        // Leaves filter.Sort as the caller set it, unlike GetPageEntities, and passes no tracking
        // flag. Only the predicate, filter and paths reach the service.
        var page = service.GetOrderPageEntities<T>(expression, filter, paths);
        return new PagedActionResult<T>(page.Items, page.TotalCount, true, "");
    }

    /// <summary>
    /// 获取分页排序数据列表
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <param name="orderBy"></param>
    /// <param name="expression"></param>
    /// <param name="filter"></param>
    /// <param name="paths"></param>
    /// <returns></returns>
    public async Task<PagedActionResult<T>> ActionOrderPageEntitiesSync<T>(Action<IOrderable<T>> orderBy, Expression<Func<T, bool>> expression, BasePageFilter filter, params string[] paths)
        where T : MesEntityBase, new()
    {
        var service = _serviceLocator.GetService<ICommonService>();
        // Awaits the service task before wrapping, so an exception from the query surfaces when
        // the caller awaits this method. Tracking follows the same filter?.IsNoTranking != true
        // rule as the synchronous ActionOrderPageEntities.
        var page = await service.GetOrderPageEntitiesSync<T>(expression, filter, null, 0, 0, orderBy, filter?.IsNoTranking != true, paths);
        return new PagedActionResult<T>(page.Items, page.TotalCount, true, "");
    }

    /// <summary>
    /// 获取分页排序数据列表
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <param name="expression"></param>
    /// <param name="filter"></param>
    /// <param name="paths"></param>
    /// <returns></returns>
    public async Task<PagedActionResult<T>> GetOrderPageEntitiesSync<T>(Expression<Func<T, bool>> expression, BasePageFilter filter, params string[] paths)
        where T : MesEntityBase, new()
    {
        var service = _serviceLocator.GetService<ICommonService>();
        // Awaits the service page and converts it into a PagedActionResult with the same fixed
        // true and empty-string arguments as the synchronous paging helpers.
        var page = await service.GetOrderPageEntitiesSync<T>(expression, filter, paths);
        return new PagedActionResult<T>(page.Items, page.TotalCount, true, "");
    }
    #endregion

    /// <summary>
    /// 获取
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <param name="id"></param>
    /// <param name="notraking"></param>
    /// <param name="paths"></param>
    /// <returns></returns>
    public T GetEntity<T>(string id, bool notraking = false, params string[] paths)
        where T : MesEntityBase, new()
    {
        // Passing a bool as the second argument selects this overload. A string in that position
        // cannot bind to notraking, so it goes to GetEntity(string id, params string[] paths)
        // instead.
        var service = _serviceLocator.GetService<ICommonService>();
        // Builds the predicate t => t.ID == new Guid(id) here, so id must be in a format new Guid
        // accepts; a null or malformed string throws when that construction is evaluated. The
        // filter slot gets null. notraking is inverted: the default false sends tracking true, and
        // passing true sends false.
        return service.GetEntity<T>(t => t.ID == new Guid(id), null, !notraking, paths);
    }

    /// <summary>
    /// 获取
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <param name="expression"></param>
    /// <param name="notraking"></param>
    /// <param name="paths"></param>
    /// <returns></returns>
    public T GetEntity<T>(Expression<Func<T, bool>> expression, bool notraking = false, params string[] paths)
        where T : MesEntityBase, new()
    {
        var service = _serviceLocator.GetService<ICommonService>();
        // null goes to the service in the filter position, and the predicate and paths pass
        // unchanged. notraking is inverted the same way as in the string-id overload, so omitting
        // it asks for tracking.
        return service.GetEntity<T>(expression, null, !notraking, paths);
    }

    /// <summary>
    /// 获取
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <param name="expression"></param>
    /// <param name="fiter"></param>
    /// <param name="notraking"></param>
    /// <param name="paths"></param>
    /// <returns></returns>
    public T GetEntity<T>(Expression<Func<T, bool>> expression, BaseFilter fiter, bool notraking = false, params string[] paths)
        where T : MesEntityBase, new()
    {
        var service = _serviceLocator.GetService<ICommonService>();
        // Same forwarding as the overload above, but with the caller's filter instead of null. The
        // tracking value is still !notraking, so a caller that omits notraking gets tracking true.
        return service.GetEntity<T>(expression, fiter, !notraking, paths);
    }

    /// <summary>
    /// 获取
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <param name="key"></param>
    /// <param name="orgid"></param>
    /// <returns></returns>
    public T GetEntityByRedis<T>(string key, Guid orgid) where T : MesEntityBase, new()
    {
        var service = _serviceLocator.GetService<ICommonService>();
        // Asks the service's Redis lookup with key and orgid exactly as given. No empty-string or
        // null check happens here, so handling such keys is up to the service.
        return service.GetEntityByRedis<T>(key, orgid);
    }

    /// <summary>
    /// 获取
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <param name="key"></param>
    /// <param name="orgid"></param>
    /// <returns></returns>
    public T GetEntityByRedis<T>(Guid key, Guid orgid) where T : MesEntityBase, new()
    {
        var service = _serviceLocator.GetService<ICommonService>();
        // Guid-key variant of the Redis lookup. key and orgid are forwarded as Guids with no
        // conversion, so Guid.Empty reaches the service like any other value.
        return service.GetEntityByRedis<T>(key, orgid);
    }

    /// <summary>
    /// 获取列表
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <param name="filter"></param>
    /// <returns></returns>
    public List<T> GetEntitiesByRedis<T>(BaseFilter filter)
        where T : MesEntityBase, new()
    {
        var service = _serviceLocator.GetService<ICommonService>();
        // Returns a List<T>, so the caller receives a materialized list, not a deferred query. The
        // filter is the only input, with no predicate.
        return service.GetEntitiesByRedis<T>(filter);
    }

    /// <summary>
    /// Private, so only code inside this class can call it. It passes the filter and groupValue to
    /// the service's group lookup with no check on groupValue.
    /// </summary>
    private List<T> GetEntitiesByGroupRedis<T>(BaseFilter filter, string groupValue)
        where T : MesEntityBase, new()
    {
        var service = _serviceLocator.GetService<ICommonService>();
        return service.GetEntitiesByGroupRedis<T>(filter, groupValue);
    }
    /// <summary>
    /// 获取列表
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <param name="expression"></param>
    /// <param name="filter"></param>
    /// <returns></returns>
    public List<T> GetEntitiesByRedis<T>(Expression<Func<T, bool>> expression, BaseFilter filter)
        where T : MesEntityBase, new()
    {
        var service = _serviceLocator.GetService<ICommonService>();
        // With exactly two arguments, C# picks this overload over the params one below. A method
        // applicable in its normal form beats one that is only applicable in its expanded params
        // form.
        return service.GetEntitiesByRedis<T>(expression, filter);
    }

    /// <summary>
    /// 获取列表
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <param name="expression"></param>
    /// <param name="filter"></param>
    /// <param name="paths"></param>
    /// <returns></returns>
    public List<T> GetEntitiesByRedis<T>(Expression<Func<T, bool>> expression, BaseFilter filter, params string[] paths)
        where T : MesEntityBase, new()
    {
        var service = _serviceLocator.GetService<ICommonService>();
        // Calls the service's GetEntitiesTableByRedis, not GetEntitiesByRedis. A call with no path
        // arguments binds to the two-parameter overload above instead, so the two reach different
        // service methods.
        return service.GetEntitiesTableByRedis<T>(expression, filter, paths);
    }

    /// <summary>
    /// groupValue is a plain string placed before params paths. When this overload is chosen, the
    /// first string after filter fills groupValue and any further strings become paths.
    /// </summary>
    public List<T> GetEntitiesByRedis<T>(Expression<Func<T, bool>> expression, BaseFilter filter,string groupValue, params string[] paths)
        where T : MesEntityBase, new()
    {
        var service = _serviceLocator.GetService<ICommonService>();
        // Forwards all four pieces to the service's grouped Redis overload and returns its list
        // unchanged.
        return service.GetEntitiesByRedis<T>(expression, filter, groupValue, paths);
    }

    /// <summary>
    /// 获取列表
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <param name="expression"></param>
    /// <param name="pageFilter"></param>
    /// <param name="paths"></param>
    /// <returns></returns>
    public PagedResultDto<T> GetOrderPageByRedis<T>(Expression<Func<T, bool>> expression, BasePageFilter pageFilter, params string[] paths)
        where T : MesEntityBase, new()
    {
        var service = _serviceLocator.GetService<ICommonService>();
        // Receives a PagedResultDto from the service's Redis paging call.
        var page = service.GetOrderPageByRedis<T>(expression, pageFilter, paths);
        // Returns the service's PagedResultDto unchanged. This is the only paging helper here that
        // does not wrap its result in a PagedActionResult.
        return page;
    }
    /// <summary>
    /// 获取列表
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <param name="expression"></param>
    /// <param name="filter"></param>
    /// <param name="notraking"></param>
    /// <param name="paths"></param>
    /// <returns></returns>
    public IEnumerable<T> GetEntities<T>(Expression<Func<T, bool>> expression, BaseFilter filter, bool notraking = false, params string[] paths)
        where T : MesEntityBase, new()
    {
        var service = _serviceLocator.GetService<ICommonService>();
        // notraking defaults to false, so a caller that omits it has tracking true passed to the
        // service. The filter may be null and goes through unchecked.
        return service.GetEntities<T>(expression, filter, !notraking, paths);
    }

    /// <summary>
    /// 获取排序数据列表
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <param name="orderBy"></param>
    /// <param name="expression"></param>
    /// <param name="filter"></param>
    /// <param name="notraking"></param>
    /// <param name="paths"></param>
    /// <returns></returns>
    public IEnumerable<T> ActionOrderEntities<T>(Action<IOrderable<T>> orderBy, Expression<Func<T, bool>> expression, BaseFilter filter, bool notraking = false, params string[] paths)
        where T : MesEntityBase, new()
    {
        var service = _serviceLocator.GetService<ICommonService>();
        // orderBy moves from the first argument here to after filter in the service call, followed
        // by the inverted tracking flag and then the paths.
        return service.GetOrderEntities<T>(expression, filter, orderBy, !notraking, paths);
    }

    /// <summary>
    /// 获取排序数据列表
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <param name="expression"></param>
    /// <param name="filter"></param>
    /// <param name="notraking"></param>
    /// <param name="paths"></param>
    /// <returns></returns>
    public IEnumerable<T> GetOrderEntities<T>(Expression<Func<T, bool>> expression, BaseFilter filter, bool notraking = false, params string[] paths)
        where T : MesEntityBase, new()
    {
        var service = _serviceLocator.GetService<ICommonService>();
        // The filter and predicate pass unchanged, and the only adaptation is the inverted
        // tracking flag. No sort description is supplied, so ordering is whatever this service
        // overload applies.
        return service.GetOrderEntities<T>(expression, filter, !notraking, paths);
    }

    /// <summary>
    /// 获取排序数据列表
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <param name="expression"></param>
    /// <param name="sort"></param>
    /// <param name="order"></param>
    /// <param name="filter"></param>
    /// <param name="notraking"></param>
    /// <param name="paths"></param>
    /// <returns></returns>
    public IEnumerable<T> GetOrderEntities<T>(Expression<Func<T, bool>> expression, string sort, string order, BaseFilter filter, bool notraking = false, params string[] paths)
        where T : MesEntityBase, new()
    {
        var service = _serviceLocator.GetService<ICommonService>();
        // Builds a one-entry sort map from the two strings. For example, sort "Code" and order
        // "desc" give { "Code": "desc" }, which the service receives as its orders.
        Dictionary<string, string> dic = new Dictionary<string, string>();
        // A null sort throws ArgumentNullException from the dictionary indexer before the service
        // is called. order may be null and is stored as is. Only one sort key can be expressed
        // through this overload.
        dic[sort] = order;
        // null fills the service parameter between orders and the tracking flag, and notraking is
        // inverted as in the other overloads.
        return service.GetOrderEntities<T>(expression, filter, dic, null, !notraking, paths);
    }

    /// <summary>
    /// 获取排序数据列表
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <param name="expression"></param>
    /// <param name="orders"></param>
    /// <param name="filter"></param>
    /// <param name="notraking"></param>
    /// <param name="paths"></param>
    /// <returns></returns>
    public IEnumerable<T> GetOrderEntities<T>(Expression<Func<T, bool>> expression, Dictionary<string, string> orders, BaseFilter filter, bool notraking = false, params string[] paths)
        where T : MesEntityBase, new()
    {
        var service = _serviceLocator.GetService<ICommonService>();
        // Same call shape as the sort/order overload, but with a caller-built dictionary. Several
        // sort keys can be passed this way, and their sequence is whatever order the dictionary
        // enumerates.
        return service.GetOrderEntities<T>(expression, filter, orders, null, !notraking, paths);
    }

    #region GetPageAsyncEntities

    /// <summary>
    /// 获取分页数据列表
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <param name="expression"></param>
    /// <param name="filter"></param>
    /// <param name="notraking"></param>
    /// <param name="paths"></param>
    /// <returns></returns>
    public async Task<PagedActionResult<T>> GetPageEntitiesSync<T>(Expression<Func<T, bool>> expression, BasePageFilter filter, bool notraking = false, params string[] paths)
        where T : MesEntityBase, new()
    {
        var service = _serviceLocator.GetService<ICommonService>();
        // Applies the same Sort override as GetPageEntities. The caller's filter is changed to
        // sort by "ID", and a null filter throws here before the service is reached.
        filter.Sort = "ID";
        // Passes 0 and 0 ahead of the tracking flag. Here the flag comes from !notraking, not from
        // filter.IsNoTranking.
        var page = await service.GetOrderPageEntitiesSync<T>(expression, filter, 0, 0, !notraking, paths);
        // Wraps the awaited page with the same fixed true and empty-string arguments used by every
        // PagedActionResult built in this class.
        return new PagedActionResult<T>(page.Items, page.TotalCount, true, "");
    }

    /// <summary>
    /// 获取分页排序数据列表
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <param name="orderBy"></param>
    /// <param name="expression"></param>
    /// <param name="filter"></param>
    /// <param name="notraking"></param>
    /// <param name="paths"></param>
    /// <returns></returns>
    public async Task<PagedActionResult<T>> ActionOrderPageEntitiesSync<T>(Action<IOrderable<T>> orderBy, Expression<Func<T, bool>> expression, BasePageFilter filter, bool notraking = false, params string[] paths)
        where T : MesEntityBase, new()
    {
        var service = _serviceLocator.GetService<ICommonService>();
        // The tracking flag comes only from notraking here. The overload without notraking derives
        // it from filter?.IsNoTranking instead, and passing a bool after filter selects this
        // overload.
        var page = await service.GetOrderPageEntitiesSync<T>(expression, filter, null, 0, 0, orderBy, !notraking, paths);
        return new PagedActionResult<T>(page.Items, page.TotalCount, true, "");
    }

    /// <summary>
    /// 获取分页排序数据列表
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <param name="expression"></param>
    /// <param name="filter"></param>
    /// <param name="notraking"></param>
    /// <param name="paths"></param>
    /// <returns></returns>
    public async Task<PagedActionResult<T>> GetOrderPageEntitiesSync<T>(Expression<Func<T, bool>> expression, BasePageFilter filter, bool notraking = false, params string[] paths)
        where T : MesEntityBase, new()
    {
        var service = _serviceLocator.GetService<ICommonService>();
        // null is passed where the orderBy callback would go, so no caller ordering reaches the
        // service. Sorting relies on the filter and the service's own handling.
        var page = await service.GetOrderPageEntitiesSync<T>(expression, filter, null, 0, 0, null, !notraking, paths);
        return new PagedActionResult<T>(page.Items, page.TotalCount, true, "");
    }
    #endregion

    /// <summary>
    /// 获取数量集合
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <param name="expression"></param>
    /// <param name="filter"></param>
    /// <returns></returns>
    public int GetCount<T>(Expression<Func<T, bool>> expression, BaseFilter filter) where T : MesEntityBase, new()
    {

        var service = _serviceLocator.GetService<ICommonService>();
        // Count is called with T inferred from the expression. The service's int is returned
        // directly, so an empty match gives whatever the service reports for it.
        return service.Count(expression, filter);
    }

    /// <summary>
    /// 是否存在
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <param name="expression"></param>
    /// <param name="filter"></param>
    /// <returns></returns>
    public bool IsAny<T>(Expression<Func<T, bool>> expression, BaseFilter filter) where T : MesEntityBase, new()
    {
        var service = _serviceLocator.GetService<ICommonService>();
        // Returns the service's bool directly. This layer loads no entities and does no checks of
        // its own.
        return service.IsAny(expression, filter);
    }

    /// <summary>
    /// 添加
    /// </summary>
    /// <param name="entity"></param>
    public bool AddEntity<T>(T entity) where T : MesEntityBase, new()
    {
        var service = _serviceLocator.GetService<ICommonService>();
        // Returns the service's bool as is. There is no null check on entity here.
        return service.AddEntity<T>(entity);
    }

    /// <summary>
    /// 添加并返回
    /// </summary>
    /// <param name="entity"></param>
    public T AddAndGetEntity<T>(T entity) where T : MesEntityBase, new()
    {
        var service = _serviceLocator.GetService<ICommonService>();
        // Returns the entity object that the service hands back. Use the returned value rather
        // than assuming the argument was updated in place.
        return service.AddAndGetEntity<T>(entity);
    }

    /// <summary>
    /// 删除
    /// </summary>
    /// <param name="id"></param>
    public bool DeleteEntity<T>(string id) where T : MesEntityBase, new()
    {
        var service = _serviceLocator.GetService<ICommonService>();
        // new Guid(id) runs before the service is called. A null id throws ArgumentNullException
        // and a non-GUID string throws FormatException here, with nothing deleted.
        return service.DeleteEntity<T>(new Guid(id));
    }

    /// <summary>
    /// 删除
    /// </summary>
    /// <param name="expression"></param>
    public bool DeleteEntity<T>(Expression<Func<T, bool>> expression) where T : MesEntityBase, new()
    {
        var service = _serviceLocator.GetService<ICommonService>();
        // The predicate is forwarded as is. Which rows it matches, and how many, is decided by the
        // service.
        return service.DeleteEntity<T>(expression);
    }

    /// <summary>
    /// 删除实体集合
    /// </summary>
    /// <param name="entity"></param>
    public bool DeleteEntity<T>(IEnumerable<T> entity) where T : MesEntityBase, new()
    {
        var service = _serviceLocator.GetService<ICommonService>();
        // Forwards the whole sequence in one service call. An empty sequence is not rejected here,
        // unlike the id-list overload below.
        return service.DeleteEntity<T>(entity);
    }

    /// <summary>
    /// 删除实体
    /// </summary>
    /// <param name="entity"></param>
    public bool DeleteEntity<T>(T entity) where T : MesEntityBase, new()
    {
        var service = _serviceLocator.GetService<ICommonService>();
        // Single-entity delete, forwarded to the service's entity overload with no checks.
        return service.DeleteEntity<T>(entity);
    }

    /// <summary>
    /// 批量删除
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <param name="ids"></param>
    public bool BantchDeleteEntity<T>(List<Guid> ids) where T : MesEntityBase, new()
    {
        // A null or empty list returns false without contacting the service. A false result can
        // therefore mean either that nothing was requested or that the service reported failure.
        if (ids == null || !ids.Any())
            return false;
        var service = _serviceLocator.GetService<ICommonService>();
        // Deletes every entity whose ID is in the list through a Contains predicate. For example,
        // ids [A, B] match the rows with ID A or B, and repeating A in the list matches no extra
        // rows.
        return service.DeleteEntity<T>(i => ids.Contains(i.ID));
    }

    #region BantchDeleteEntity
    /// <summary>
    /// 删除
    /// </summary>
    /// <param name="expression"></param>
    public bool RealDeleteEntity<T>(Expression<Func<T, bool>> expression) where T : MesEntityBase, new()
    {
        var service = _serviceLocator.GetService<ICommonService>();
        // Forwards to the same DeleteEntity service method as the plain DeleteEntity overload with
        // an expression. At this layer the Real and plain variants therefore behave the same.
        return service.DeleteEntity<T>(expression);
    }

    /// <summary>
    /// 删除实体集合
    /// </summary>
    /// <param name="entity"></param>
    public bool RealDeleteEntity<T>(IEnumerable<T> entity) where T : MesEntityBase, new()
    {
        var service = _serviceLocator.GetService<ICommonService>();
        // Calls the service's ordinary DeleteEntity with the sequence, the same call as the plain
        // collection overload.
        return service.DeleteEntity<T>(entity);
    }

    /// <summary>
    /// 删除实体
    /// </summary>
    /// <param name="entity"></param>
    public bool RealDeleteEntity<T>(T entity) where T : MesEntityBase, new()
    {
        var service = _serviceLocator.GetService<ICommonService>();
        // Calls the service's ordinary DeleteEntity with the single entity, the same call as the
        // plain entity overload.
        return service.DeleteEntity<T>(entity);
    }

    /// <summary>
    /// 批量删除
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <param name="ids"></param>
    public bool RealBantchDeleteEntity<T>(List<Guid> ids) where T : MesEntityBase, new()
    {
        // Uses the same null-or-empty guard as BantchDeleteEntity, returning false before any
        // service lookup.
        if (ids == null || !ids.Any())
            return false;
        var service = _serviceLocator.GetService<ICommonService>();
        // Uses the same Contains predicate and service method as BantchDeleteEntity.
        return service.DeleteEntity<T>(i => ids.Contains(i.ID));
    }
    #endregion


    /// <summary>
    /// 更新
    /// </summary>
    /// <param name="entity"></param>
    public bool UpdateEntity<T>(T entity) where T : MesEntityBase, new()
    {
        var service = _serviceLocator.GetService<ICommonService>();
        // Updates the whole entity through the service. With no field names, a call binds here
        // rather than to the params overload below, because a normal-form match beats an expanded
        // one.
        return service.UpdateEntity<T>(entity);
    }

    /// <summary>
    /// 更新
    /// </summary>
    /// <param name="entity"></param>
    /// <param name="updateField"></param>
    public bool UpdateEntity<T>(T entity, params string[] updateField) where T : MesEntityBase, new()
    {
        var service = _serviceLocator.GetService<ICommonService>();
        // updateField is forwarded as given. When at least one field name is passed it arrives as
        // that array; a null array passed explicitly also reaches the service unchanged.
        return service.UpdateEntity<T>(entity, updateField);
    }

    #region 实体批量操作
    /// <summary>
    /// Hands the whole sequence to the service's batch add and returns its bool. No empty or null
    /// check happens here.
    /// </summary>
    public bool BantchAddEntity<T>(IEnumerable<T> entities) where T : MesEntityBase, new()
    {
        var service = _serviceLocator.GetService<ICommonService>();
        // The sequence is passed without enumeration here, so a deferred query is first enumerated
        // by the service.
        return service.BantchAddEntity<T>(entities);
    }

    /// <summary>
    /// Batch update without field names. A call with only the sequence binds here rather than to
    /// the updateField overload, because a normal-form match wins.
    /// </summary>
    public bool BantchUpdateEntity<T>(IEnumerable<T> entities) where T : MesEntityBase, new()
    {
        var service = _serviceLocator.GetService<ICommonService>();
        return service.BantchUpdateEntity<T>(entities);
    }

    public bool BantchUpdateEntity<T>(IEnumerable<T> entities, params string[] updateField) where T : MesEntityBase, new()
    {
        var service = _serviceLocator.GetService<ICommonService>();
        // The field names apply to every entity in the sequence, as one array forwarded once.
        return service.BantchUpdateEntity<T>(entities, updateField);
    }

    /// <summary>
    /// Forwards to the service's BantchSaveEntity. This layer does not decide per entity between
    /// adding and updating.
    /// </summary>
    public bool BantchSaveEntity<T>(IEnumerable<T> entities) where T : MesEntityBase, new()
    {
        var service = _serviceLocator.GetService<ICommonService>();
        return service.BantchSaveEntity<T>(entities);
    }
    #endregion

    #region 实体操作NoCommit

    /// <summary>
    /// 添加
    /// </summary>
    /// <param name="entity"></param>
    public bool AddEntityNoCommit<T>(T entity) where T : MesEntityBase, new()
    {
        var service = _serviceLocator.GetService<ICommonService>();
        // This class calls no commit or save after the service's NoCommit method. When these
        // changes are written depends on that service method and on the unit of work from
        // GetUnitOfWork.
        return service.AddEntityNoCommit<T>(entity);
    }

    /// <summary>
    /// 删除
    /// </summary>
    /// <param name="id"></param>
    public bool DeleteEntityNoCommit<T>(string id) where T : MesEntityBase, new()
    {
        var service = _serviceLocator.GetService<ICommonService>();
        // As in DeleteEntity, new Guid(id) runs first, so a null or non-GUID string throws here
        // before the service's NoCommit delete is called.
        return service.DeleteEntityNoCommit<T>(new Guid(id));
    }

    /// <summary>
    /// 删除
    /// </summary>
    /// <param name="expression"></param>
    public bool DeleteEntityNoCommit<T>(Expression<Func<T, bool>> expression) where T : MesEntityBase, new()
    {
        var service = _serviceLocator.GetService<ICommonService>();
        // Predicate-based delete without a commit in this class. The expression passes to the
        // service unchanged.
        return service.DeleteEntityNoCommit<T>(expression);
    }

    /// <summary>
    /// 删除实体集合
    /// </summary>
    /// <param name="entity"></param>
    public bool DeleteEntityNoCommit<T>(IEnumerable<T> entity) where T : MesEntityBase, new()
    {
        var service = _serviceLocator.GetService<ICommonService>();
        // Sequence delete without a commit in this class. An empty sequence is not rejected here.
        return service.DeleteEntityNoCommit<T>(entity);
    }

    /// <summary>
    /// 删除实体
    /// </summary>
    /// <param name="entity"></param>
    public bool DeleteEntityNoCommit<T>(T entity) where T : MesEntityBase, new()
    {
        var service = _serviceLocator.GetService<ICommonService>();
        // Single-entity delete passed to the service's NoCommit overload unchanged.
        return service.DeleteEntityNoCommit<T>(entity);
    }

    /// <summary>
    /// 批量删除
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <param name="ids"></param>
    public bool BantchDeleteEntityNoCommit<T>(List<Guid> ids) where T : MesEntityBase, new()
    {
        // Same guard as the committing batch delete: a null or empty list yields false and the
        // service is not looked up.
        if (ids == null || !ids.Any())
            return false;
        var service = _serviceLocator.GetService<ICommonService>();
        // Builds the same ids.Contains(i.ID) predicate, but sends it to DeleteEntityNoCommit.
        return service.DeleteEntityNoCommit<T>(i => ids.Contains(i.ID));
    }

    /// <summary>
    /// 更新
    /// </summary>
    /// <param name="entity"></param>
    public bool UpdateEntityNoCommit<T>(T entity) where T : MesEntityBase, new()
    {
        var service = _serviceLocator.GetService<ICommonService>();
        // Whole-entity update without a commit in this class. With no field names, a call binds
        // here rather than to the updateField overload further down.
        return service.UpdateEntityNoCommit<T>(entity);
    }

    /// <summary>
    /// 批量添加
    /// </summary>
    /// <param name="entities"></param>
    public bool BantchAddEntityNoCommit<T>(IEnumerable<T> entities) where T : MesEntityBase, new()
    {
        var service = _serviceLocator.GetService<ICommonService>();
        // Batch add forwarded to the NoCommit service method with the sequence unenumerated.
        return service.BantchAddEntityNoCommit<T>(entities);
    }

    /// <summary>
    /// 更新
    /// </summary>
    /// <param name="entity"></param>
    /// <param name="updateField"></param>
    public bool UpdateEntityNoCommit<T>(T entity, params string[] updateField) where T : MesEntityBase, new()
    {
        var service = _serviceLocator.GetService<ICommonService>();
        // Field-limited update without a commit in this class. updateField is forwarded exactly as
        // received.
        return service.UpdateEntityNoCommit<T>(entity, updateField);
    }

    /// <summary>
    /// 批量更新
    /// </summary>
    /// <param name="entities"></param>
    /// <param name="updateField"></param>
    public bool BantchUpdateEntityNoCommit<T>(IEnumerable<T> entities, params string[] updateField) where T : MesEntityBase, new()
    {
        var service = _serviceLocator.GetService<ICommonService>();
        // The same updateField array is used for every entity in the sequence.
        return service.BantchUpdateEntityNoCommit<T>(entities, updateField);
    }

    /// <summary>
    /// Batch update without field names. A call with only the sequence binds here, because this
    /// overload matches in normal form.
    /// </summary>
    public bool BantchUpdateEntityNoCommit<T>(IEnumerable<T> entities) where T : MesEntityBase, new()
    {
        var service = _serviceLocator.GetService<ICommonService>();
        return service.BantchUpdateEntityNoCommit<T>(entities);
    }

    /// <summary>
    /// Batch save forwarded to the service's NoCommit variant. Adding versus updating is decided
    /// there, not here.
    /// </summary>
    public bool BantchSaveEntityNoCommit<T>(IEnumerable<T> entities) where T : MesEntityBase, new()
    {
        var service = _serviceLocator.GetService<ICommonService>();
        return service.BantchSaveEntityNoCommit<T>(entities);
    }

    #endregion

    #region 跨库操作

    /// <summary>
    /// The conn string is forwarded unchanged and is not checked or opened here. The method returns
    /// nothing, so any failure can only surface as an exception from the service.
    /// </summary>
    public void AddEntityByConn<T>(T entity, string conn) where T : MesEntityBase, new()
    {
        var service = _serviceLocator.GetService<ICommonService>();
        service.AddEntityByConn<T>(entity, conn);
    }

    /// <summary>
    /// Sequence update against the given conn. With no field names, a call binds here rather than
    /// to the updateField overload further down, because a normal-form match wins.
    /// </summary>
    public void UpdateEntitiesByConn<T>(IEnumerable<T> entities, string conn) where T : MesEntityBase, new()
    {
        var service = _serviceLocator.GetService<ICommonService>();
        service.UpdateEntitiesByConn<T>(entities, conn);
    }
    /// <summary>
    /// updateField follows conn. Callers must pass the connection string before any field names, or
    /// a field name would fill conn.
    /// </summary>
    public void UpdateEntityByConn<T>(T entity, string conn, params string[] updateField) where T : MesEntityBase, new()
    {
        var service = _serviceLocator.GetService<ICommonService>();
        service.UpdateEntityByConn<T>(entity, conn, updateField);
    }

    /// <summary>
    /// Predicate delete on the given conn. No result is returned, so whether anything matched
    /// cannot be seen at this layer.
    /// </summary>
    public void DeleteEntityByConn<T>(Expression<Func<T, bool>> expression, string conn) where T : MesEntityBase, new()
    {
        var service = _serviceLocator.GetService<ICommonService>();
        service.DeleteEntityByConn<T>(expression, conn);
    }

    /// <summary>
    /// Single-entity delete on the given conn, forwarded unchanged.
    /// </summary>
    public void DeleteEntityByConn<T>(T entity, string conn) where T : MesEntityBase, new()
    {
        var service = _serviceLocator.GetService<ICommonService>();
        service.DeleteEntityByConn<T>(entity, conn);
    }

    /// <summary>
    /// Guid-id delete on the given conn. Unlike the string-id deletes above, there is no parsing
    /// step that could throw here.
    /// </summary>
    public void DeleteEntityByConn<T>(Guid id, string conn) where T : MesEntityBase, new()
    {
        var service = _serviceLocator.GetService<ICommonService>();
        service.DeleteEntityByConn<T>(id, conn);
    }

    /// <summary>
    /// Sequence delete on the given conn. An empty sequence is passed on, not rejected.
    /// </summary>
    public void DeleteEntitiesByConn<T>(IEnumerable<T> entities, string conn) where T : MesEntityBase, new()
    {
        var service = _serviceLocator.GetService<ICommonService>();
        service.DeleteEntitiesByConn<T>(entities, conn);
    }

    /// <summary>
    /// Sequence add on the given conn, forwarded with the sequence unenumerated.
    /// </summary>
    public void AddEntitiesByConn<T>(IEnumerable<T> entities, string conn) where T : MesEntityBase, new()
    {
        var service = _serviceLocator.GetService<ICommonService>();
        service.AddEntitiesByConn<T>(entities, conn);
    }

    /// <summary>
    /// The updateField overload of UpdateEntitiesByConn. It is chosen only when at least one field
    /// name follows conn.
    /// </summary>
    public void UpdateEntitiesByConn<T>(IEnumerable<T> entities, string conn, params string[] updateField) where T : MesEntityBase, new()
    {
        var service = _serviceLocator.GetService<ICommonService>();
        service.UpdateEntitiesByConn<T>(entities, conn, updateField);
    }

    #endregion

    #region 跨租户操作

    /// <summary>
    /// Tenant is passed as a plain string to the service. This class neither checks it nor switches
    /// any context itself, and returns nothing.
    /// </summary>
    public void AddEntityByTenant<T>(T entity, string Tenant) where T : MesEntityBase, new()
    {
        var service = _serviceLocator.GetService<ICommonService>();
        service.AddEntityByTenant<T>(entity, Tenant);
    }

    /// <summary>
    /// Sequence update for the given Tenant. With no field names, a call binds here rather than to
    /// the updateField overload further down.
    /// </summary>
    public void UpdateEntitiesByTenant<T>(IEnumerable<T> entities, string Tenant) where T : MesEntityBase, new()
    {
        var service = _serviceLocator.GetService<ICommonService>();
        service.UpdateEntitiesByTenant<T>(entities, Tenant);
    }
    /// <summary>
    /// updateField follows Tenant, so the tenant string must come before any field names.
    /// </summary>
    public void UpdateEntityByTenant<T>(T entity, string Tenant, params string[] updateField) where T : MesEntityBase, new()
    {
        var service = _serviceLocator.GetService<ICommonService>();
        service.UpdateEntityByTenant<T>(entity, Tenant, updateField);
    }

    /// <summary>
    /// Predicate delete for the given Tenant, with no return value to show how many rows matched.
    /// </summary>
    public void DeleteEntityByTenant<T>(Expression<Func<T, bool>> expression, string Tenant) where T : MesEntityBase, new()
    {
        var service = _serviceLocator.GetService<ICommonService>();
        service.DeleteEntityByTenant<T>(expression, Tenant);
    }

    /// <summary>
    /// Single-entity delete for the given Tenant.
    /// </summary>
    public void DeleteEntityByTenant<T>(T entity, string Tenant) where T : MesEntityBase, new()
    {
        var service = _serviceLocator.GetService<ICommonService>();
        service.DeleteEntityByTenant<T>(entity, Tenant);
    }

    /// <summary>
    /// Guid-id delete for the given Tenant. No parsing happens here, unlike the string-id deletes.
    /// </summary>
    public void DeleteEntityByTenant<T>(Guid id, string Tenant) where T : MesEntityBase, new()
    {
        var service = _serviceLocator.GetService<ICommonService>();
        service.DeleteEntityByTenant<T>(id, Tenant);
    }

    /// <summary>
    /// Sequence delete for the given Tenant. An empty sequence is passed on.
    /// </summary>
    public void DeleteEntitiesByTenant<T>(IEnumerable<T> entities, string Tenant) where T : MesEntityBase, new()
    {
        var service = _serviceLocator.GetService<ICommonService>();
        service.DeleteEntitiesByTenant<T>(entities, Tenant);
    }

    /// <summary>
    /// Sequence add for the given Tenant.
    /// </summary>
    public void AddEntitiesByTenant<T>(IEnumerable<T> entities, string Tenant) where T : MesEntityBase, new()
    {
        var service = _serviceLocator.GetService<ICommonService>();
        service.AddEntitiesByTenant<T>(entities, Tenant);
    }

    /// <summary>
    /// Chosen only when at least one field name follows Tenant. Otherwise the two-parameter
    /// overload above applies.
    /// </summary>
    public void UpdateEntitiesByTenant<T>(IEnumerable<T> entities, string Tenant, params string[] updateField) where T : MesEntityBase, new()
    {
        var service = _serviceLocator.GetService<ICommonService>();
        service.UpdateEntitiesByTenant<T>(entities, Tenant, updateField);
    }

    #endregion

    #region 树实体操作NoCommit


    /// <summary>
    /// 添加
    /// </summary>
    /// <param name="entity"></param>
    public bool TreeAddEntityNoCommit<T>(T entity) where T : TreeEntityBase<T>, new()
    {
        // Tree entities use the service's Tree-prefixed methods, which take T constrained to
        // TreeEntityBase<T>. As with the other NoCommit methods, no save happens in this class.
        var service = _serviceLocator.GetService<ICommonService>();
        return service.TreeAddEntityNoCommit<T>(entity);
    }

    /// <summary>
    /// 添加并返回
    /// </summary>
    /// <param name="entity"></param>
    public T TreeAddAndGetEntityNoCommit<T>(T entity) where T : TreeEntityBase<T>, new()
    {
        var service = _serviceLocator.GetService<ICommonService>();
        // Returns the entity the service produces from the tree add, without a commit in this
        // class.
        return service.TreeAddAndGetEntityNoCommit<T>(entity);
    }

    /// <summary>
    /// 删除
    /// </summary>
    /// <param name="id"></param>
    public bool TreeDeleteEntityNoCommit<T>(string id) where T : TreeEntityBase<T>, new()
    {
        var service = _serviceLocator.GetService<ICommonService>();
        // new Guid(id) runs before the service call, so a malformed or null id throws here with no
        // tree change made.
        return service.TreeDeleteEntityNoCommit<T>(new Guid(id));
    }

    /// <summary>
    /// 删除
    /// </summary>
    /// <param name="expression"></param>
    public bool TreeDeleteEntityNoCommit<T>(Expression<Func<T, bool>> expression) where T : TreeEntityBase<T>, new()
    {
        var service = _serviceLocator.GetService<ICommonService>();
        // Predicate tree delete, forwarded unchanged to the NoCommit tree service method.
        return service.TreeDeleteEntityNoCommit<T>(expression);
    }

    /// <summary>
    /// 删除实体集合
    /// </summary>
    /// <param name="entity"></param>
    public bool TreeDeleteEntityNoCommit<T>(IEnumerable<T> entity) where T : TreeEntityBase<T>, new()
    {
        var service = _serviceLocator.GetService<ICommonService>();
        // Sequence tree delete, forwarded without an empty check.
        return service.TreeDeleteEntityNoCommit<T>(entity);
    }

    /// <summary>
    /// 删除实体
    /// </summary>
    /// <param name="entity"></param>
    public bool TreeDeleteEntityNoCommit<T>(T entity) where T : TreeEntityBase<T>, new()
    {
        var service = _serviceLocator.GetService<ICommonService>();
        // Single tree entity delete, forwarded unchanged.
        return service.TreeDeleteEntityNoCommit<T>(entity);
    }

    /// <summary>
    /// 批量删除
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <param name="ids"></param>
    public bool TreeBantchDeleteEntityNoCommit<T>(List<Guid> ids) where T : TreeEntityBase<T>, new()
    {
        // A null or empty list returns false without a service lookup, the same guard as the flat
        // batch deletes.
        if (ids == null || !ids.Any())
            return false;
        var service = _serviceLocator.GetService<ICommonService>();
        // Uses an ids.Contains(i.ID) predicate, e.g. [A] matches the single row with ID A, sent to
        // TreeDeleteEntityNoCommit.
        return service.TreeDeleteEntityNoCommit<T>(i => ids.Contains(i.ID));
    }

    /// <summary>
    /// 删除
    /// </summary>
    /// <param name="id"></param>
    public bool TreeRealDeleteEntityNoCommit<T>(string id) where T : TreeEntityBase<T>, new()
    {
        var service = _serviceLocator.GetService<ICommonService>();
        // Calls the same TreeDeleteEntityNoCommit as TreeDeleteEntityNoCommit(string), so the Real
        // and plain variants match at this layer. The id is parsed the same way.
        return service.TreeDeleteEntityNoCommit<T>(new Guid(id));
    }

    /// <summary>
    /// 删除
    /// </summary>
    /// <param name="expression"></param>
    public bool TreeRealDeleteEntityNoCommit<T>(Expression<Func<T, bool>> expression) where T : TreeEntityBase<T>, new()
    {
        var service = _serviceLocator.GetService<ICommonService>();
        // Same service call as the plain predicate overload.
        return service.TreeDeleteEntityNoCommit<T>(expression);
    }

    /// <summary>
    /// 删除实体集合
    /// </summary>
    /// <param name="entity"></param>
    public bool TreeRealDeleteEntityNoCommit<T>(IEnumerable<T> entity) where T : TreeEntityBase<T>, new()
    {
        var service = _serviceLocator.GetService<ICommonService>();
        // Same service call as the plain sequence overload.
        return service.TreeDeleteEntityNoCommit<T>(entity);
    }

    /// <summary>
    /// 删除实体
    /// </summary>
    /// <param name="entity"></param>
    public bool TreeRealDeleteEntityNoCommit<T>(T entity) where T : TreeEntityBase<T>, new()
    {
        var service = _serviceLocator.GetService<ICommonService>();
        // Same service call as the plain single-entity overload.
        return service.TreeDeleteEntityNoCommit<T>(entity);
    }

    /// <summary>
    /// 批量删除
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <param name="ids"></param>
    public bool TreeRealBantchDeleteEntityNoCommit<T>(List<Guid> ids) where T : TreeEntityBase<T>, new()
    {
        // Same null-or-empty guard returning false.
        if (ids == null || !ids.Any())
            return false;
        var service = _serviceLocator.GetService<ICommonService>();
        // Same Contains predicate and NoCommit tree delete as the plain batch overload.
        return service.TreeDeleteEntityNoCommit<T>(i => ids.Contains(i.ID));
    }

    /// <summary>
    /// 更新
    /// </summary>
    /// <param name="entity"></param>
    public bool TreeUpdateEntityNoCommit<T>(T entity) where T : TreeEntityBase<T>, new()
    {
        var service = _serviceLocator.GetService<ICommonService>();
        // Tree update forwarded to the NoCommit service method.
        return service.TreeUpdateEntityNoCommit<T>(entity);
    }

    /// <summary>
    /// 批量添加
    /// </summary>
    /// <param name="entities"></param>
    public bool TreeBantchAddEntityNoCommit<T>(IEnumerable<T> entities) where T : TreeEntityBase<T>, new()
    {
        var service = _serviceLocator.GetService<ICommonService>();
        // Tree batch add forwarded with the sequence unenumerated.
        return service.TreeBantchAddEntityNoCommit<T>(entities);
    }

    /// <summary>
    /// Tree batch update without field names. There is no updateField overload for trees in this
    /// class.
    /// </summary>
    public bool TreeBantchUpdateEntityNoCommit<T>(IEnumerable<T> entities) where T : TreeEntityBase<T>, new()
    {
        var service = _serviceLocator.GetService<ICommonService>();
        return service.TreeBantchUpdateEntityNoCommit<T>(entities);
    }

    /// <summary>
    /// Tree batch save forwarded. Adding versus updating is decided by the service.
    /// </summary>
    public bool TreeBantchSaveEntityNoCommit<T>(IEnumerable<T> entities) where T : TreeEntityBase<T>, new()
    {
        var service = _serviceLocator.GetService<ICommonService>();
        return service.TreeBantchSaveEntityNoCommit<T>(entities);
    }

    #endregion

    #region 树实体操作
    /// <summary>
    /// 添加
    /// </summary>
    /// <param name="entity"></param>
    public bool TreeAddEntity<T>(T entity) where T : TreeEntityBase<T>, new()
    {
        // Committing counterpart of TreeAddEntityNoCommit, calling the service's TreeAddEntity.
        var service = _serviceLocator.GetService<ICommonService>();
        return service.TreeAddEntity<T>(entity);
    }

    /// <summary>
    /// 添加并返回
    /// </summary>
    /// <param name="entity"></param>
    public T TreeAddAndGetEntity<T>(T entity) where T : TreeEntityBase<T>, new()
    {
        var service = _serviceLocator.GetService<ICommonService>();
        // Returns the tree entity the service gives back after its add.
        return service.TreeAddAndGetEntity<T>(entity);
    }

    /// <summary>
    /// 删除
    /// </summary>
    /// <param name="id"></param>
    public bool TreeDeleteEntity<T>(string id) where T : TreeEntityBase<T>, new()
    {
        var service = _serviceLocator.GetService<ICommonService>();
        // Parses the id with new Guid first, so a bad string throws before the tree delete is
        // attempted.
        return service.TreeDeleteEntity<T>(new Guid(id));
    }

    /// <summary>
    /// 删除
    /// </summary>
    /// <param name="expression"></param>
    public bool TreeDeleteEntity<T>(Expression<Func<T, bool>> expression) where T : TreeEntityBase<T>, new()
    {
        var service = _serviceLocator.GetService<ICommonService>();
        // Predicate tree delete through the committing service method.
        return service.TreeDeleteEntity<T>(expression);
    }

    /// <summary>
    /// 删除实体集合
    /// </summary>
    /// <param name="entity"></param>
    public bool TreeDeleteEntity<T>(IEnumerable<T> entity) where T : TreeEntityBase<T>, new()
    {
        var service = _serviceLocator.GetService<ICommonService>();
        // Sequence tree delete through the committing service method.
        return service.TreeDeleteEntity<T>(entity);
    }

    /// <summary>
    /// 删除实体
    /// </summary>
    /// <param name="entity"></param>
    public bool TreeDeleteEntity<T>(T entity) where T : TreeEntityBase<T>, new()
    {
        var service = _serviceLocator.GetService<ICommonService>();
        // Single tree entity delete through the committing service method.
        return service.TreeDeleteEntity<T>(entity);
    }

    /// <summary>
    /// 批量删除
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <param name="ids"></param>
    public bool TreeBantchDeleteEntity<T>(List<Guid> ids) where T : TreeEntityBase<T>, new()
    {
        // A null or empty list yields false and the service is not called.
        if (ids == null || !ids.Any())
            return false;
        var service = _serviceLocator.GetService<ICommonService>();
        // Deletes tree entities whose ID is in the list via Contains.
        return service.TreeDeleteEntity<T>(i => ids.Contains(i.ID));
    }

    /// <summary>
    /// 删除
    /// </summary>
    /// <param name="id"></param>
    public bool TreeRealDeleteEntity<T>(string id) where T : TreeEntityBase<T>, new()
    {
        var service = _serviceLocator.GetService<ICommonService>();
        // Same TreeDeleteEntity call as the plain string overload, parsing the id the same way.
        return service.TreeDeleteEntity<T>(new Guid(id));
    }

    /// <summary>
    /// 删除
    /// </summary>
    /// <param name="expression"></param>
    public bool TreeRealDeleteEntity<T>(Expression<Func<T, bool>> expression) where T : TreeEntityBase<T>, new()
    {
        var service = _serviceLocator.GetService<ICommonService>();
        // Same service call as the plain predicate tree delete.
        return service.TreeDeleteEntity<T>(expression);
    }

    /// <summary>
    /// 删除实体集合
    /// </summary>
    /// <param name="entity"></param>
    public bool TreeRealDeleteEntity<T>(IEnumerable<T> entity) where T : TreeEntityBase<T>, new()
    {
        var service = _serviceLocator.GetService<ICommonService>();
        // Same service call as the plain sequence tree delete.
        return service.TreeDeleteEntity<T>(entity);
    }

    /// <summary>
    /// 删除实体
    /// </summary>
    /// <param name="entity"></param>
    public bool TreeRealDeleteEntity<T>(T entity) where T : TreeEntityBase<T>, new()
    {
        var service = _serviceLocator.GetService<ICommonService>();
        // Same service call as the plain single-entity tree delete.
        return service.TreeDeleteEntity<T>(entity);
    }

    /// <summary>
    /// 批量删除
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <param name="ids"></param>
    public bool TreeRealBantchDeleteEntity<T>(List<Guid> ids) where T : TreeEntityBase<T>, new()
    {
        // Same guard as the other id-list deletes.
        if (ids == null || !ids.Any())
            return false;
        var service = _serviceLocator.GetService<ICommonService>();
        // Same Contains predicate and TreeDeleteEntity call as TreeBantchDeleteEntity.
        return service.TreeDeleteEntity<T>(i => ids.Contains(i.ID));
    }

    /// <summary>
    /// 更新
    /// </summary>
    /// <param name="entity"></param>
    public bool TreeUpdateEntity<T>(T entity) where T : TreeEntityBase<T>, new()
    {
        var service = _serviceLocator.GetService<ICommonService>();
        // Committing tree update, forwarded unchanged.
        return service.TreeUpdateEntity<T>(entity);
    }

    /// <summary>
    /// 批量添加
    /// </summary>
    /// <param name="entities"></param>
    public bool TreeBantchAddEntity<T>(IEnumerable<T> entities) where T : TreeEntityBase<T>, new()
    {
        var service = _serviceLocator.GetService<ICommonService>();
        // Committing tree batch add, forwarded unchanged.
        return service.TreeBantchAddEntity<T>(entities);
    }

    public bool TreeBantchUpdateEntity<T>(IEnumerable<T> entities) where T : TreeEntityBase<T>, new()
    {
        var service = _serviceLocator.GetService<ICommonService>();
        // Committing tree batch update, forwarded unchanged.
        return service.TreeBantchUpdateEntity<T>(entities);
    }

    public bool TreeBantchSaveEntity<T>(IEnumerable<T> entities) where T : TreeEntityBase<T>, new()
    {
        var service = _serviceLocator.GetService<ICommonService>();
        // Committing tree batch save, forwarded unchanged.
        return service.TreeBantchSaveEntity<T>(entities);
    }
    #endregion


    /// <summary>
    /// 获取树列表
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <param name="expression"></param>
    /// <param name="filter"></param>
    /// <param name="isTracking"></param>
    /// <param name="paths"></param>
    /// <returns></returns>
    public IEnumerable<TreeNode<T>> TreeOrderEntities<T>(Expression<Func<T, bool>> expression, BaseFilter filter, bool isTracking, params string[] paths)
        where T : TreeEntityBase<T>, new()
    {
        var service = _serviceLocator.GetService<ICommonService>();
        // isTracking goes straight through, not inverted, unlike the notraking overloads: true
        // asks for tracking. GetTreeOrderEntities calls the same service method but derives the
        // flag from the filter.
        return service.GetTreeOrderEntities<T>(expression, filter, isTracking, paths);
    }

    /// <summary>
    /// 获取树列表
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <param name="id"></param>
    /// <param name="containCurrent"></param>
    /// <param name="filter"></param>
    /// <param name="paths"></param>
    /// <returns></returns>
    public IEnumerable<T> GetTree<T>(string id, bool containCurrent = true, BaseFilter filter = null, params string[] paths) where T : TreeEntityBase<T>, new()
    {
        var service = _serviceLocator.GetService<ICommonService>();
        // containCurrent defaults to true and filter to null. The string id goes to the service
        // unparsed, so its validation happens there.
        return service.GetTree<T>(id, containCurrent, filter, paths);
    }

    public int ExecuteSqlCommand<T>(string sql, params object[] parameters) where T : MesEntityBase, new()
    {
        var service = _serviceLocator.GetService<ICommonService>();
        // Casts the located ICommonService to IDomainService. If the registered implementation
        // does not implement IDomainService, this cast throws InvalidCastException, and the same
        // cast appears in every raw SQL helper below.
        return ((IDomainService)service).ExecuteSqlCommand(sql, parameters);
    }

    public int ExecuteSqlCommand<T>(TransactionalBehavior transactionalBehavior, string sql, params object[] parameters) where T : MesEntityBase, new()
    {
        var service = _serviceLocator.GetService<ICommonService>();
        // transactionalBehavior is forwarded with sql and parameters. The int result is returned
        // as the service produced it.
        return ((IDomainService)service).ExecuteSqlCommand(transactionalBehavior, sql, parameters);
    }

    public void ExecuteReader<T>(string sql, ReaderColumn[] readerColumns, Action<DbDataReader> readerAction) where T : MesEntityBase, new()
    {
        // readerAction is forwarded. This method returns void, so results reach the caller only
        // through that callback.
        var service = _serviceLocator.GetService<ICommonService>();
        ((IDomainService)service).ExecuteReader(sql, readerColumns, readerAction);
    }

    public void ExecuteReader<T>(string sql, ReaderColumn[] readerColumns, DbParameter[] parameters, Action<DbDataReader> readerAction) where T : MesEntityBase, new()
    {
        // Same as the overload above but with explicit DbParameter objects forwarded alongside the
        // reader columns.
        var service = _serviceLocator.GetService<ICommonService>();
        ((IDomainService)service).ExecuteReader(sql, readerColumns, parameters, readerAction);
    }

    public void ExecuteReader<T>(CommandType commandType, string sql, ReaderColumn[] readerColumns, DbParameter[] parameters, Action<DbDataReader> readerAction) where T : MesEntityBase, new()
    {
        // Adds a commandType to the call. All values pass to the service unchanged.
        var service = _serviceLocator.GetService<ICommonService>();
        ((IDomainService)service).ExecuteReader(commandType, sql, readerColumns, parameters, readerAction);
    }

    public IEnumerable SqlQuery<T>(Type elementType, string sql, ReaderColumn[] readerColumns, params object[] parameters) where T : MesEntityBase, new()
    {
        var service = _serviceLocator.GetService<ICommonService>();
        // Returns a non-generic IEnumerable, so callers must cast items themselves. elementType,
        // readerColumns and parameters are forwarded as given.
        return ((IDomainService)service).SqlQuery(elementType, sql, readerColumns, parameters);
    }

    /// <summary>
    /// 执行sql语句
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <param name="commandType"></param>
    /// <param name="sql"></param>
    /// <param name="readerColumns"></param>
    /// <param name="parameters"></param>
    public int ExecuteNonQuery<T>(CommandType commandType, string sql, ReaderColumn[] readerColumns, DbParameter[] parameters) where T : MesEntityBase, new()
    {
        var service = _serviceLocator.GetService<ICommonService>();
        // Returns the service's int for the command.
        return ((IDomainService)service).ExecuteNonQuery(commandType, sql, readerColumns, parameters);
    }

    public void ExecuteNonQueryByConn<T>(DataBaseType dataBaseType, string connString, CommandType commandType, string sql, DbParameter[] dbParameters) where T : MesEntityBase, new()
    {
        // Takes a database type and connection string for this call. Neither is checked here, and
        // the method returns nothing.
        var service = _serviceLocator.GetService<ICommonService>();
        ((IDomainService)service).ExecuteNonQueryByConn(dataBaseType, connString, commandType, sql, dbParameters);
    }

    public void ExecuteReaderByConn<T>(DataBaseType dataBaseType, string connString, CommandType commandType, string sql, DbParameter[] dbParameters, Action<DbDataReader> readerAction) where T : MesEntityBase, new()
    {
        // readerAction is the only way results come back from this connection-string reader.
        var service = _serviceLocator.GetService<ICommonService>();
        ((IDomainService)service).ExecuteReaderByConn(dataBaseType, connString, commandType, sql, dbParameters, readerAction);
    }

    public void ExecuteReaderPageByConn<T>(DataBaseType dataBaseType, string connString, CommandType commandType, string sql, DbParameter[] dbParameters, int pageIndex, int pageLimit, Action<DbDataReader> readerAction) where T : MesEntityBase, new()
    {
        // pageIndex and pageLimit are forwarded with no range check, so 0 or negative values reach
        // the service as given.
        var service = _serviceLocator.GetService<ICommonService>();
        ((IDomainService)service).ExecuteReaderPageByConn(dataBaseType, connString, commandType, sql, dbParameters, pageIndex, pageLimit, readerAction);
    }

    public int GetSqlCountByConn<T>(DataBaseType dataBaseType, string connString, CommandType commandType, string sql, DbParameter[] dbParameters) where T : MesEntityBase, new()
    {
        var service = _serviceLocator.GetService<ICommonService>();
        // Returns the service's count for the SQL against the given connection string.
        return ((IDomainService)service).GetSqlCountByConn(dataBaseType, connString, commandType, sql, dbParameters);
    }

    public DbConnection InitDbConnection<T>(DataBaseType dataBaseType, string connString) where T : MesEntityBase, new()
    {
        var service = _serviceLocator.GetService<ICommonService>();
        // Returns the DbConnection the service creates. Nothing here opens, closes or disposes it,
        // so at this layer that is left to the caller.
        return ((IDomainService)service).InitDbConnection(dataBaseType, connString);
    }

    public DbConnection InitDbConnection(DataBaseType dataBaseType, string connString)
    {
        var service = _serviceLocator.GetService<ICommonService>();
        // Non-generic twin of the overload above with identical forwarding. It is usable where no
        // entity type is at hand.
        return ((IDomainService)service).InitDbConnection(dataBaseType, connString);
    }

    public object ExecuteScalarByConn<T>(DataBaseType dataBaseType, string connString, CommandType commandType, string sql, DbParameter[] dbParameters) where T : MesEntityBase, new()
    {
        var service = _serviceLocator.GetService<ICommonService>();
        // Returns the scalar as object. The caller must cast or convert it.
        return ((IDomainService)service).ExecuteScalarByConn(dataBaseType, connString, commandType, sql, dbParameters);
    }

    public object ExecuteScalarByConn(DataBaseType dataBaseType, string connString, CommandType commandType, string sql, DbParameter[] dbParameters)
    {
        var service = _serviceLocator.GetService<ICommonService>();
        // Non-generic twin of the generic scalar helper above.
        return ((IDomainService)service).ExecuteScalarByConn(dataBaseType, connString, commandType, sql, dbParameters);
    }

    /// <summary>
    /// Overload that takes an existing DbConnection instead of a string. close defaults to true and
    /// is forwarded, and dbParameters may be omitted, arriving as an empty array.
    /// </summary>
    public object ExecuteScalarByConn(DataBaseType dataBaseType, DbConnection conn, CommandType commandType, string sql, bool close = true, params DbParameter[] dbParameters)
    {
        var service = _serviceLocator.GetService<ICommonService>();
        return ((IDomainService)service).ExecuteScalarByConn(dataBaseType, conn, commandType, sql, close, dbParameters);
    }

    /// <summary>
    /// Generic twin of the overload above, with the same close default and params handling.
    /// </summary>
    public object ExecuteScalarByConn<T>(DataBaseType dataBaseType, DbConnection conn, CommandType commandType, string sql, bool close = true, params DbParameter[] dbParameters) where T : MesEntityBase, new()
    {
        var service = _serviceLocator.GetService<ICommonService>();
        return ((IDomainService)service).ExecuteScalarByConn(dataBaseType, conn, commandType, sql, close, dbParameters);
    }

    /// <summary>
    /// Paged reader on an existing connection. close comes last here with a default of true, and
    /// pageIndex and pageLimit are passed unchecked.
    /// </summary>
    public void ExecuteReaderPageByConn(DataBaseType dataBaseType, DbConnection conn, CommandType commandType, string sql, DbParameter[] dbParameters, int pageIndex, int pageLimit, Action<DbDataReader> readerAction, bool close = true)
    {
        var service = _serviceLocator.GetService<ICommonService>();
        ((IDomainService)service).ExecuteReaderPageByConn(dataBaseType, conn, commandType, sql, dbParameters, pageIndex, pageLimit, readerAction, close);
    }

    /// <summary>
    /// Generic twin of the paged reader above.
    /// </summary>
    public void ExecuteReaderPageByConn<T>(DataBaseType dataBaseType, DbConnection conn, CommandType commandType, string sql, DbParameter[] dbParameters, int pageIndex, int pageLimit, Action<DbDataReader> readerAction, bool close = true) where T : MesEntityBase, new()
    {
        var service = _serviceLocator.GetService<ICommonService>();
        ((IDomainService)service).ExecuteReaderPageByConn(dataBaseType, conn, commandType, sql, dbParameters, pageIndex, pageLimit, readerAction, close);
    }

    /// <summary>
    /// Reader on an existing connection, with close defaulting to true and forwarded unchanged.
    /// </summary>
    public void ExecuteReaderByConn<T>(DataBaseType dataBaseType, DbConnection conn, CommandType commandType, string sql, DbParameter[] dbParameters, Action<DbDataReader> readerAction, bool close = true) where T : MesEntityBase, new()
    {
        var service = _serviceLocator.GetService<ICommonService>();
        ((IDomainService)service).ExecuteReaderByConn(dataBaseType, conn, commandType, sql, dbParameters, readerAction, close);
    }

    /// <summary>
    /// Non-generic twin of the reader above.
    /// </summary>
    public void ExecuteReaderByConn(DataBaseType dataBaseType, DbConnection conn, CommandType commandType, string sql, DbParameter[] dbParameters, Action<DbDataReader> readerAction, bool close = true)
    {
        var service = _serviceLocator.GetService<ICommonService>();
        ((IDomainService)service).ExecuteReaderByConn(dataBaseType, conn, commandType, sql, dbParameters, readerAction, close);
    }

    /// <summary>
    /// Non-query on an existing connection. It returns nothing, unlike ExecuteNonQuery, which
    /// returns the service's int.
    /// </summary>
    public void ExecuteNonQueryByConn(DataBaseType dataBaseType, DbConnection conn, CommandType commandType, string sql, DbParameter[] dbParameters, bool close = true)
    {
        var service = _serviceLocator.GetService<ICommonService>();
        ((IDomainService)service).ExecuteNonQueryByConn(dataBaseType, conn, commandType, sql, dbParameters, close);
    }

    #region AddEntity_noneBase

    /// <summary>
    /// Only requires T to be a class, so types that do not derive from MesEntityBase can be passed.
    /// The returned entity is the one the service produces.
    /// </summary>
    public T AddAndGetEntity_noneBase<T>(T entity) where T : class
    {
        var service = _serviceLocator.GetService<ICommonService>();
        return service.AddAndGetEntity_noneBase(entity);
    }

    /// <summary>
    /// Forwards to the service's AddEntities_noneBase and returns void, so there is no success flag
    /// here.
    /// </summary>
    public void BantchAddEntity_noneBase<T>(IEnumerable<T> entities) where T : class

    {
        var service = _serviceLocator.GetService<ICommonService>();
        service.AddEntities_noneBase(entities);
    }

    /// <summary>
    /// Forwards to UpdateEntities_noneBase and returns void.
    /// </summary>
    public void BantchUpdateEntity_noneBase<T>(IEnumerable<T> entities) where T : class

    {
        var service = _serviceLocator.GetService<ICommonService>();
        service.UpdateEntities_noneBase(entities);
    }

    public T GetEntity_noneBase<T>(Expression<Func<T, bool>> expressions) where T : class
    {
        var service = _serviceLocator.GetService<ICommonService>();
        // Single lookup by predicate for any class type, with no paths or filter.
        return service.GetEntity_noneBase(expressions);
    }

    public List<T> GetEntities_noneBase<T>(Expression<Func<T, bool>> expressions) where T : class
    {
        var service = _serviceLocator.GetService<ICommonService>();
        // Returns a List<T> for any class type matched by the predicate.
        return service.GetEntities_noneBase(expressions);
    }

    public bool DeleteEntity_noneBase<T>(Expression<Func<T, bool>> expression) where T : class
    {
        var service = _serviceLocator.GetService<ICommonService>();
        // Predicate delete for any class type, returning the service's bool.
        return service.DeleteEntity_noneBase(expression);
    }

    #endregion

}
