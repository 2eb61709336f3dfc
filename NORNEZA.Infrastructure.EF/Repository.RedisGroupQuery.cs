/*
 * Loads a list of entities either through the ordinary database query or from a Redis-backed
 * store, then fills navigation properties and applies filtering and sorting in memory. The org id
 * is resolved first and written into the filter, so both branches use the same tenant scope. When
 * Redis is off, the group value becomes an equality rule and the regular query path does the rest.
 * When Redis is on, the base list comes from the filter-only or group overload, each include path
 * is walked segment by segment, related rows are fetched through the same method by reflection and
 * matched to parents by key, and only then are the predicate and sort applied to the loaded
 * objects.
 */
using NORNEZA.Infrastructure.Api;
using NORNEZA.Infrastructure.Core;
using NORNEZA.Infrastructure.Core.Extensions;
using NORNEZA.Infrastructure.Core.Refctor;
using NORNEZA.Infrastructure.Utility;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Linq.Expressions;
using System.Reflection;
using System.Threading.Tasks;
namespace NORNEZA.Infrastructure.EF
{
    public partial class Repository : IRepository, IDependInject
    {
        /// <summary>
        /// The filter is changed in place (SelectField, OrgId, rules) and this same instance is
        /// later passed to every nested fetch of related data.
        /// </summary>
        public async Task<List<T>> GetEntitiesByRedis<T>(Expression<Func<T, bool>> expression, BaseFilter filter, string groupValue, params string[] paths) where T : MesEntityBase, new()
        {
            filter.SelectField = new string[] { };  //如果从redis里面获取数据，光模型那么决定从redis还是从数据库里面查询数据

            #region 多租户多机构相关

            //多租户多机构的情况下，进行强制数据隔离
            //得到jwt解析出来的当前登陆机构信息，这个是后台自动解析的token传入的，如果不是使用token登陆的。就获取不到

            var realOrgId = Api.AppContext.CurrentSession?.RootOrgId;
            if (realOrgId == null)    //因为登陆的时候可能密码错误重复登陆,已经登陆了还去登陆，这个时候只会生成新的JWT，但是 当前登陆信息还是为null,这时候就从传入的参数里面去获取机构信息
            {
                realOrgId = filter.GetOrgId();//尝试从参数里面获取OrgID

            }
            // OrgId is assigned even when neither the session nor the filter supplies one, in
            // which case it stays null.
            filter.OrgId = realOrgId;




            #endregion

            #region 从数据库查询数据
            // Database branch: the result is returned directly without awaiting anything, and the
            // include paths go straight to GetEntities, so no cache read and no manual navigation
            // loading happen here.
            if (!ConfigurationManager.IsRedis)
            {

                var redisClass = CsRedisHelper<T>.GetRedisClass();

                // The Redis configuration is required even on the database path, because its
                // GroupName names the field that the group value is matched against.
                if (redisClass == null)
                {
                    throw new Exception("实体未配置成redis类型");
                }

                //获取分组字段
                var groupId = redisClass.GroupName;
                if (!string.IsNullOrEmpty(groupValue))
                {

                    // For example, GroupName X and groupValue Y add the rule X Equal Y alongside
                    // the filter's existing rules.
                    filter.FilterGroup.Rules.Add(new FilterRule() { Field = groupId, Operate = FilterOperate.Equal, Value = groupValue });

                }

                return GetEntities<T>(expression, filter, paths:paths).ToList();


            }


            #endregion

            #region 从Redis获取数据 查询规则：单个ID-》组ObjectSet 查询==》数据库的数据库查询

            //然后将include改成数据筛选处理

            //改进查询密度 根据本实体里面的导航属性数据列表；
            //在redis没有命中的情况下又从真正的db数据库去获取，改成查询本实体查询级别的Id数据；
            //查询导航属性列表，判断导航属性列表是否为空，如果为空直接结束；
            //如果不为空，判断导航属性数据的类型，再走redis查询缓存，根据Id数据查询导航属性缓存，如果没有，再从DB数据库获取导航属性数据，add进去以后，再筛选出本实体级别的数据，重新加载进去；

            //最外层如果是IEnumerable类型 那么是一个List先取出来

            #region  先预处理一下怎么做属性的导航属性比较好

            string[]? realPaths = null;
            Dictionary<string, DbOrder>? realOrders = null;

            Expression<Func<T, bool>>? orgExpression;
            // The final true argument selects the Redis mode; the out values give the include
            // paths (realPaths) that are loaded by hand below and the predicate (exp) that is
            // applied to the loaded objects afterwards.
            Expression<Func<T, bool>>? exp = this.DoGetEntityExp(expression, filter, paths, null, out orgExpression, out realPaths, out realOrders, true);  //根据redis的机制把includepath给隔离出去 根据组是否加载到前面进行判断


            #endregion

         

            List<T>? list;
            // Neither call receives the expression, so only the in-memory filtering further down
            // narrows the result to the caller's condition.
            if (string.IsNullOrEmpty(groupValue))  //没有组的情况下
            {
                list = await GetEntitiesByRedis<T>(filter);
            }
            else  //有组的情况下
            {
                list = await GetEntitiesByGroupRedis<T>(filter, groupValue);
            }


            //进行导航属性递归加载数据
            if (list != null && list.Any())
            {
                // Each include path is handled on its own; a path "A.B" loads A onto every root
                // entity, then B onto every loaded A.
                if (realPaths != null && realPaths.Any())
                {
                    Hashtable hasDataList = new Hashtable();  //导航属性用Redis查询的时候，后面的类型就片定了，但是前面的使用这种方式是动态的，只能使用反射类型了
                    // Keys are slash-joined segment names under the root, so "A.B" stores its
                    // levels under "./A" and "./A/B"; each entry holds the objects of one level,
                    // which feed the next segment.
                    hasDataList["."] = list; //用Hashtable缓存已经查询过的数据  Key值规范化  "."代表
                    foreach (var path in realPaths)
                    {
                        string[] splitPaths = path.Split('.').ToArray();
                        //依次进行赋值
                        Type type = typeof(T);  //类型随着继续循环会发生改变，所以最初的类型必须保存 type是最外层的类型

                        List<string> hasDealNavPath = new List<string>();  //已经处理的属性
                        string currentPath = ".";
                        bool isIEnumerable = false;  //是否为集合类型
                        foreach (var spath in splitPaths)
                        {
                            // On the first segment this is the root list; afterwards it is the
                            // list of objects loaded for the previous segment.
                            object currentList = hasDataList[currentPath];  //已经从redis缓存中获取出数据了，继续做处理

                            if (currentList == null)  //如果当前数据为null,那么就不用赋值了，继续运行
                            {
                                break;
                            }

                            // A segment name already handled in this path is skipped, and the
                            // current level does not advance.
                            if (!hasDealNavPath.Contains(spath))  //处理的属性包含spath吗 只能由后向前获取——》由前向后的导航属性更新
                            {
                                PropertyInfo? navProp = null;
                                PropertyInfo? idProp = null;

                                PropertyInfo[] fieldInfos = type.GetProperties();
                                var theType = type;
                                foreach (var p in fieldInfos)
                                {
                                    if (p.Name == spath)
                                    {

                                        //先判断这个属性是不是导航属性 如果已经更新过了直接使用，没有更新需要从redis数据库

                                        //先判断数据类型用使用哪个属性作为Id匹配 

                                        navProp = p; //保存导航属性
                                        //获取导航属性的工作
                                        type = p.PropertyType;  //type指向导航属性类型

                                        isIEnumerable = false;

                                        // The key metadata is looked up by the owning type's name
                                        // and the segment; ForeignFieldName names the key property
                                        // on whichever side holds it.
                                        var foreignKey = UnitOfWork.GetModelForeignKey(theType.Name, spath);

                                        // Collection navigation: the key lives on the child
                                        // element type, and type switches to that element type so
                                        // the next segment searches the child's properties.
                                        if (typeof(IEnumerable).IsAssignableFrom(type))
                                        {
                                            isIEnumerable = true;

                                            string genericTypeFullName = type.GenericTypeArguments[0].FullName;

                                            // The element type is re-resolved by its full name
                                            // from the loaded assemblies.
                                            type = ReflectHelper.FindTypeInCurrentDomain(genericTypeFullName);

                                            idProp = type.GetProperty(foreignKey.ForeignFieldName);

                                        }
                                        else
                                        {

                                            // Reference navigation: the key is on the parent type
                                            // and is later compared with the related entity's ID.
                                            idProp = theType.GetProperty(foreignKey.ForeignFieldName);  //获取数据类型的属性 使用这个属性进行

                                        }

                                        break;
                                    }
                                }



                                // If the segment is not a property of the current type or no key
                                // property is found, the rest of this path is abandoned.
                                if (navProp != null && idProp != null)
                                {

                                    //获取GetEntitiesByRedis<>方法使用反射的方式
                                    var methodInfo = (Task)this.GetType().GetMethod(nameof(GetEntitiesByRedis), new Type[] { typeof(BaseFilter) }).MakeGenericMethod(type).Invoke(this, new object[] { filter });
                                    // The filter-only overload is chosen by its parameter list and
                                    // called for the navigation type with the same filter
                                    // instance, so related rows are read under the caller's org
                                    // id.
                                    await methodInfo;
                                    // The task's result type is only known at runtime, so Result
                                    // is read by reflection after awaiting.
                                    object? navLists = methodInfo.GetType().GetProperty("Result").GetValue(methodInfo);  //从Redis/DB中查询出列表数据


                                    //递归进行数据的装载赋值

                                    List<object> navList = new List<object>();  //创建一个实例列表 存储所有符合的实例

                                    // The path advances before storing, so the next segment reads
                                    // the objects gathered at this level.
                                    currentPath = currentPath + "/" + navProp.Name;
                                    //导航属性赋值
                                    hasDataList[currentPath] = navList;
                                    foreach (var t in (IEnumerable<dynamic>)currentList)  //遍历之前的数据
                                    {
                                        if (!isIEnumerable)  //如果是单个属性
                                        {

                                            // The parent's key is compared with each candidate's
                                            // ID as strings, so an int 5 and a long 5 both match
                                            // as "5"; the first match wins, and a null key leaves
                                            // the property unset.
                                            object? navId = t.GetType().GetProperty(idProp.Name).GetValue(t);  //获取对应属性的ID

                                            if (navId != null)
                                            {
                                                foreach (var s in (IEnumerable<dynamic>)navLists)  //对查询出来的所有数据和导航属性进行匹配赋值 指示针对当前一级的
                                                {
                                                    if (s.GetType().GetProperty("ID").GetValue(s).ToString() == navId.ToString())
                                                    {
                                                        navList.Add(s);

                                                        t.GetType().GetProperty(navProp.Name).SetValue(t, s);  //在对额应的实例上赋值

                                                        break;//已经匹配到了退出
                                                    }

                                                }
                                            }

                                        }
                                        else
                                        {
                                            // For collections the parent's ID is compared with
                                            // each child's key; every parent gets a fresh
                                            // collection, which is assigned even when no child
                                            // matches, leaving it empty.
                                            var id = t.ID.ToString();
                                            //如果是集合属性，那么就应该使用集合属性对应的类型了
                                            var colNavList  = type.GetListObject();  //创建集合类型实例，用来存储

                                            foreach (var s in (IEnumerable<dynamic>)navLists)  //对查询出来的所有数据和导航属性进行匹配赋值 指示针对当前一级的Id
                                            {
                                                object? idObj = s.GetType().GetProperty(idProp.Name).GetValue(s);

                                                //先对id 进行string类型的转换，因为数据库里面有numric类型的封装
                                                if (idObj != null && id.ToString() == idObj.ToString())
                                                {
                                                    // Add is called by reflection because the element
                                                    // type is only known at runtime.
                                                    var methodInfos = colNavList.GetType().GetMethod("Add");

                                                    methodInfos.Invoke(colNavList, new object[] { s });

                                                    // navList gathers matching children from all
                                                    // parents, forming the input list for the next
                                                    // segment.
                                                    navList.Add(s);
                                                }


                                            }

                                            t.GetType().GetProperty(navProp.Name).SetValue(t, colNavList);

                                        }
                                    }

                                }
                                else
                                {
                                    //处理一个属性配置多个导航属性的，放弃对一个配置属性配置集合对象的情况

                                    break;  //因为是规则的属性那么就退出
                                }

                                // Recording the segment keeps a repeated name later in the same
                                // path from being loaded twice.
                                hasDealNavPath.Add(spath);
                                navProp = null;
                                idProp = null;

                            }

                        }


                    }

                }

                // The compiled predicate runs against the loaded objects, so it can also test
                // navigation values filled in above.
                if (exp != null)  //条件筛选不为空的情况下筛选
                {
                    var filterList = list.Where(exp.Compile());  //IEnumerable没有直接的from方法

                    if (filterList != null && filterList.Any())
                    {
                        list = filterList.ToList();
                    }
                    else
                    {
                        // When nothing matches, an empty list is returned rather than the
                        // unfiltered one.
                        list = new List<T>();  //条件筛选完为空为空，那么返回筛选后的数据 
                    }



                }

                //有指定排序字段 排序条件 先支持单个字段排序
                if (!string.IsNullOrEmpty(filter.Sort))
                {

                    // Only the single field in Sort is used; DESC passes false to OrderByName and
                    // any other order passes true.
                    if (filter.Order == DbOrder.DESC)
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

            }


            // The list can be null if the Redis read returned null; filtering and sorting run only
            // when it held at least one item.
            return list;


            #endregion


        }




    }
}
