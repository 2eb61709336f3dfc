/*
 * Loads navigation properties onto an already-fetched list of entities by walking dotted paths one
 * segment at a time. Each segment issues one batched query, and the results are wired back onto
 * the parent objects by reflection. A Hashtable keyed by the slash-joined property chain caches
 * each level's loaded records, so paths that share a prefix reuse earlier results instead of
 * querying again, and donePaths records which dotted prefixes have already been fetched. Query
 * options such as data and organization rules, tracking and database choice are copied unchanged
 * into each segment's filter.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using NORNEZA.Infrastructure.Core;
using NORNEZA.Infrastructure.Core.Refctor;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Primitives;

namespace NORNEZA.Infrastructure.EF
{
    public partial class Repository : IRepository, IDependInject
    {
        /// <summary>
        /// realPaths are dotted property chains starting from T, such as "Order.Customer". The
        /// objects in list are filled in place, so nothing is returned, and a null or empty
        /// realPaths leaves them untouched.
        /// </summary>
        private void NavigationDeal<T>(string[] realPaths, IEnumerable<T> list, string[] selectedFields,
            string[] dataRules, List<Guid> orgRules, Guid? orgId, bool isIgnoreOrgRule, bool isIgnoreDataRule,
            bool isNoTranking, bool isMultipleDb, bool isSpecifyDb, string specifyDbConn) where T : MesEntityBase, new()
        {
            if (realPaths != null && realPaths.Any())
            {
                // nt maps a cache key to the records loaded at that level, with "." holding the
                // root list; the path Order.Customer produces the keys "./Order" and then
                // "./Order/Customer".
                var nt = new Hashtable();
                nt["."] = list;
                // donePaths holds dotted prefixes with a trailing dot, such as "Order." and
                // "Order.Customer.", in the same form as currentsubpath.
                var donePaths = new List<string>();
                foreach (var path in realPaths)
                {
                    var prepath = path.Split('.').ToArray();
                    // tempType is the entity type reached so far: it starts at T and becomes the
                    // property type, or the element type for collections, after each segment.
                    var tempType = typeof(T);
                    var parentPath = ".";
                    var isList = false;
                    var currentsubpath = "";
                    foreach (var subpath in prepath)
                    {
                        // The trailing dot makes prefix matches stop at segment boundaries, so
                        // "Order." matches "Order.No" in selectedFields but not "OrderLine.Qty".
                        currentsubpath = currentsubpath + subpath + ".";
                        // A Hashtable returns null for a missing key, which happens when an
                        // earlier segment of a path sharing this prefix found no keys and left its
                        // entry unset.
                        dynamic currentData = nt[parentPath];
                        if (currentData == null) //上个路径值为Null
                            break;
                        PropertyInfo tempPropertyInfo = null;
                        PropertyInfo tempForeignPropertyInfo = null;
                        var tempProperties = tempType.GetProperties();
                        // nForeignKeyType keeps the parent type, because tempType is overwritten
                        // once the property is found; the foreign-key lookup and the many-to-one
                        // key reads both need the parent.
                        var nForeignKeyType = tempType;
                        EFModelForeignKey nForeignKey = null;
                        var manTyped = false;
                        foreach (var temppro in tempProperties)
                        {
                            // Names are compared with a case-sensitive string match, and the first
                            // matching property is used.
                            if (temppro.Name != subpath) continue;

                            tempPropertyInfo = temppro;
                            tempType = temppro.PropertyType;
                            isList = false;

                            // Foreign-key metadata is looked up by the parent type's short Name
                            // plus the segment name.
                            nForeignKey = UnitOfWork.GetModelForeignKey(nForeignKeyType.Name, subpath);
                            if (typeof(IEnumerable).IsAssignableFrom(tempType))
                            {
                                //导航到集合
                                isList = true;
                                // The element type is resolved from the full name of the first
                                // generic argument, and for a collection the key property lives on
                                // the child and holds the parent's ID.
                                var tempmodelname = tempType.GenericTypeArguments[0].FullName;
                                tempType = ReflectHelper.FindTypeInCurrentDomain(tempmodelname);
                                tempForeignPropertyInfo = tempType.GetProperty(nForeignKey.ForeignFieldName);
                            }
                            else
                            {
                                //导航到字段
                                tempForeignPropertyInfo = nForeignKeyType.GetProperty(nForeignKey.ForeignFieldName);
                                // For a single reference the key normally sits on the parent; when
                                // the parent has no such property, the parent's ID is used instead
                                // and manTyped marks the reverse match, where the child's
                                // ForeignFieldName holds the parent's ID.
                                if (tempForeignPropertyInfo == null)
                                {
                                    tempForeignPropertyInfo = nForeignKeyType.GetProperty("ID");
                                    manTyped = true;
                                }
                            }

                            break;
                        }

                        // Thrown when the segment names no property of the current type or its key
                        // property cannot be found.
                        if (tempForeignPropertyInfo == null || tempPropertyInfo == null) throw new Exception("导航属性" +
                            path + "中的" + subpath + "属性异常，请确认");

                        // The cache key advances before the donePaths check, so a prefix that was
                        // already loaded still moves the walk down to the cached child records.
                        parentPath = parentPath + "/" + tempPropertyInfo.Name;


                        // An already-loaded prefix needs no query, since its navigation property
                        // was assigned on the cached parents when it was first loaded.
                        if (donePaths.Contains(currentsubpath)) continue;
                        var selectedFieldTemp = new List<string>();
                        //配置导航属性中需要选择的字段
                        foreach (var item in selectedFields)
                        {
                            // With currentsubpath "Order.", the entries "Order.No" and
                            // "Order.Customer.Name" yield "No" and "Customer". Only the first
                            // segment of deeper entries is deduplicated.
                            if (item.StartsWith(currentsubpath))
                            {
                                var temp = item.Substring(currentsubpath.Length);
                                if (temp.IndexOf(".") < 0)
                                    selectedFieldTemp.Add(temp);
                                else
                                {
                                    var index = temp.IndexOf(".");
                                    var mytemp = temp.Substring(0, index);
                                    if (!selectedFieldTemp.Contains(mytemp))
                                        selectedFieldTemp.Add(mytemp);
                                }
                            }
                        }

                        var filter = new BaseFilter();
                        // SelectField refers to the same list object, so the ID and key fields
                        // added below still reach the query.
                        filter.SelectField = selectedFieldTemp;
                        filter.DataRule = dataRules;
                        filter.IgnoreDataRule = isIgnoreDataRule;
                        filter.IsNoTranking = isNoTranking;
                        filter.OrgId = orgId;
                        filter.IgnoreOrgRule = isIgnoreOrgRule;
                        filter.OrgRule = orgRules;
                        filter.IsMultipleDb = isMultipleDb;
                        filter.IsSpecifyDb = isSpecifyDb;
                        filter.SpecifyDbConn = specifyDbConn;

                        // ID is always selected so loaded records can be matched and used as
                        // parents later. In the manTyped case the child's foreign field is also
                        // needed, because assignment reads it.
                        if (!selectedFieldTemp.Contains("ID")) selectedFieldTemp.Add("ID");
                        if (manTyped) selectedFieldTemp.Add(nForeignKey.ForeignFieldName);

                        // AppendSelectedField is optional: it is searched by name among non-public
                        // static and instance methods and, if present, invoked closed over the
                        // child type with the field list.
                        var AppendField = GetType().GetMethod("AppendSelectedField",
                            BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance);
                        if (AppendField != null)
                        {
                            AppendField.MakeGenericMethod(tempType).Invoke(this, new object[] { selectedFieldTemp });
                        }

                        //查询导航属性找出结果
                        var rules = new List<FilterRule>();
                        var isFind = false;
                        if (isList)
                        {
                            //一对多
                            if (!selectedFieldTemp.Contains(tempForeignPropertyInfo.Name))
                                selectedFieldTemp.Add(tempForeignPropertyInfo.Name);
                            // One-to-many: one rule per distinct parent ID string, compared
                            // against the child's key field, which is added to the selection above
                            // so assignment can read it.
                            foreach (var model in currentData)
                            {
                                if (model.ID != null)
                                {
                                    var value = Convert.ToString(model.ID);
                                    // Keys are deduplicated by string comparison, and empty
                                    // strings are skipped.
                                    if (!string.IsNullOrEmpty(value) && !rules.Any(x => x.Value.ToString() == value))
                                    {
                                        rules.Add(new FilterRule()
                                        {
                                            Field = tempForeignPropertyInfo.Name,
                                            Operate = FilterOperate.Equal,
                                            Value = value
                                        });
                                        isFind = true;
                                    }
                                }
                            }
                        }
                        else
                        {
                            //多对一
                            foreach (var model in currentData)
                            {
                                // Many-to-one: the parent's key is read through the parent type by
                                // name. For example, three orders with keys A, A and B give two
                                // rules, ID = A and ID = B; with manTyped the key is the parent's
                                // ID and the rules target the child's ForeignFieldName instead.
                                var tempListValue = nForeignKeyType.GetProperty(tempForeignPropertyInfo.Name).GetValue(model);
                                if (tempListValue != null)
                                {
                                    var value = Convert.ToString(tempListValue);
                                    if (!string.IsNullOrEmpty(value) && !rules.Any(x => x.Value.ToString() == value))
                                    {
                                        var searchitem = new FilterRule();
                                        searchitem.Field = "ID";
                                        if (manTyped)
                                        {
                                            searchitem.Field = nForeignKey.ForeignFieldName;
                                        }

                                        searchitem.Operate = FilterOperate.Equal;
                                        searchitem.Value = value;
                                        rules.Add(searchitem);
                                        isFind = true;
                                    }
                                }
                            }
                        }

                        // If no parent gives a usable key, this path stops here. The prefix is not
                        // added to donePaths, and its cache entry stays unset.
                        if (!isFind)
                            break;

                        // GetEntities is resolved by reflection because the child type is only
                        // known at run time.
                        var MethodInfo = GetType()
                            .GetMethod("GetEntities", BindingFlags.Instance | BindingFlags.NonPublic);
                        if (MethodInfo == null)
                        {
                            throw new System.Exception("GetEntities不存在此方法");
                        }

                        var items = new List<object>();
                        if (tempPropertyInfo != null && tempForeignPropertyInfo != null)
                        {
                            // IsAnd false joins the rules of a group with OR. With 2500 rules,
                            // GetGroupRules is called with groups of 1000, 1000 and 500, reusing
                            // one cleared group and accumulating into items.
                            var limit = 1000; //最大tag支持查询数
                            var lindex = 0;
                            var filterGroup = new FilterGroup();
                            filterGroup.IsAnd = false;
                            foreach (var rule in rules) //最大tag支持查询数
                            {
                                lindex = lindex + 1;
                                filterGroup.Rules.Add(rule);
                                if (lindex >= limit)
                                {
                                    GetGroupRules(tempType, filter, MethodInfo, items, filterGroup);
                                    filterGroup.Rules.Clear();
                                    lindex = 0;
                                }
                            }

                            // Sends the last partial batch, or the only one when there are 1000
                            // rules or fewer.
                            if (filterGroup.Rules.Count > 0)
                                GetGroupRules(tempType, filter, MethodInfo, items, filterGroup);

                            // Cached before assignment so the next segment of this path, and later
                            // paths sharing the prefix, use these child records as their parents.
                            nt[parentPath] = items;
                            //赋值
                            foreach (var currentModel in currentData)
                            {
                                if (isList)
                                {
                                    //一对多
                                    var currentId = currentModel.ID.ToString();
                                    // Each parent gets a fresh list, so a parent with no matching
                                    // children receives an empty list. Matching compares the
                                    // parent's ID text with each child's key text, scanning all
                                    // items per parent.
                                    var listObject = TypeExtensions.GetListObject(tempType);
                                    foreach (dynamic item in items)
                                    {
                                        var itemValue = item.GetType()
                                            .GetProperty(tempForeignPropertyInfo.Name).GetValue(item);
                                        if (itemValue != null)
                                        {
                                            var itemText = Convert.ToString(itemValue);
                                            if (string.IsNullOrEmpty(itemText))
                                                continue;
                                            if (itemText == currentId)
                                            {
                                                var addMethod = listObject.GetType().GetMethod("Add");
                                                addMethod.Invoke(listObject, new object[] { item });
                                            }
                                        }
                                    }

                                    currentModel.GetType().GetProperty(tempPropertyInfo.Name)
                                        .SetValue(currentModel, listObject);
                                }
                                else
                                {
                                    //多对一
                                    var tempValue = currentModel.GetType().GetProperty(tempForeignPropertyInfo.Name)
                                        .GetValue(currentModel);
                                    // Parents with a null or empty key keep their current value.
                                    if (tempValue == null) continue;
                                    var tempText = Convert.ToString(tempValue);
                                    if (string.IsNullOrEmpty(tempText)) continue;
                                    foreach (dynamic item in items)
                                    {
                                        if (!manTyped)
                                        {
                                            // Without manTyped, the first item whose ID text
                                            // matches is assigned and the scan stops.
                                            if (item.ID.ToString() == tempText)
                                            {
                                                currentModel.GetType().GetProperty(tempPropertyInfo.Name)
                                                    .SetValue(currentModel, item);
                                                break;
                                            }
                                        }
                                        else
                                        {
                                            var tempItemValue = item.GetType()
                                                .GetProperty(nForeignKey.ForeignFieldName).GetValue(item);

                                            // With manTyped there is no break, so if several
                                            // children carry the same parent ID, the last one in
                                            // items is assigned.
                                            if (tempItemValue != null && tempItemValue.ToString() == tempText)
                                            {
                                                currentModel.GetType().GetProperty(tempPropertyInfo.Name)
                                                    .SetValue(currentModel, item);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        else
                        {
                            break;
                        }

                        // The prefix is marked as loaded only after assignment; the break
                        // statements above leave it unmarked.
                        donePaths.Add(currentsubpath);
                    }
                }
            }
        }
    }
}
