/*
 * Private helpers of the repository that run around loads and saves. Before an update, an
 * optimistic row-version check compares each entity with its stored row, either through UnitOfWork
 * or through a given context. After a load, a recursive reflection walk follows navigation
 * properties along the include paths and calls a callback wherever a path ending in Nav_SysParams
 * was requested. Properties marked with AcronymFieldAttribute get pinyin text filled in, and the
 * update field list is returned extended, so callers must use the returned array. Tenant
 * connection strings are read from Redis or an HTTP endpoint and then AES-decrypted.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Reflection;
using System.Linq.Expressions;
using System.Transactions;
using System.Collections;
using Microsoft.Extensions.Configuration;
using CSRedis;
using Microsoft.Extensions.Logging;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;

using System.Linq.Dynamic.Core;

using Microsoft.EntityFrameworkCore;
using NORNEZA.Infrastructure.Api;
using NORNEZA.Infrastructure.Api.Redis;
using NORNEZA.Infrastructure.Core;

namespace NORNEZA.Infrastructure.EF
{
    public partial class Repository : IRepository, IDependInject
    {
        #region public

        /// <summary>
        /// 行版本更新：version自加
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="entities"></param>
        private void CheckRowVersion<T>(IEnumerable<T> entities) where T : MesEntityBase, new()
        {
            // A null or empty input returns before any query. The sequence is enumerated several
            // times below, so it must be re-enumerable.
            if (entities == null || !entities.Any())
                return;

            //先校验是否含有行版本,如果没有则不进行人工版本校验
            bool hasVersion = false;
            List<T> existing = new List<T>();
            // Only the first element decides whether the whole batch is version-checked, so the
            // batch is treated as one type with respect to IRowVersion.
            foreach (T item in entities)
            {
                hasVersion = item is IRowVersion;
                break;
            }

            if (!hasVersion)
                return;

            var ids = entities.Select(t => t.ID).ToList();
            // All stored rows are fetched in one query by ID, not one query per entity, untracked so
            // the caller's entities can still be attached for the update.
            existing = UnitOfWork.GetEntities<T>(t => ids.Contains(t.ID), null, false).ToList();

            //判断行版本号是否一致,如果不一致,则表明数据表被人修改过
            foreach (T item in entities)
            {
                // IDs are matched as strings. An entity with no stored row, such as a new insert,
                // gets no check and no increment.
                var exist = existing.Where(t1 => t1.ID.ToString() == item.ID.ToString()).FirstOrDefault();

                if (exist != null)
                {
                    var entity = item as IRowVersion;
                    var existVersion = exist as IRowVersion;

                    // Example: the caller read version 3 and the stored row is still 3, so the
                    // entity is saved with 4. If another save has already made it 4, this throws.
                    if (entity.ROW_VERSION != existVersion.ROW_VERSION)
                        throw new RowVersionException("当前数据已发生修改，请先执行查询操作");

                    //自增1
                    entity.ROW_VERSION = entity.ROW_VERSION + 1;
                }
            }
        }

        /// <summary>
        /// 行版本更新：version自加（带上下文）
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="entities"></param>
        private void CheckRowVersion<T>(IEnumerable<T> entities, EfDbContext context) where T : MesEntityBase, new()
        {
            // Same check as the UnitOfWork overload, so a caller already working in a specific
            // context reads through that context.
            if (entities == null || !entities.Any())
                return;

            //先校验是否含有行版本,如果没有则不进行人工版本校验
            bool hasVersion = false;
            List<T> existing = new List<T>();
            foreach (T item in entities)
            {
                // As in the other overload, only the first element is inspected.
                hasVersion = item is IRowVersion;
                break;
            }

            if (!hasVersion)
                return;

            var ids = entities.Select(t => t.ID).ToList();
            // Stored rows are read through the given context, untracked so the caller's entities
            // can still be attached to it for the update.
            existing = context.GetEntities<T>(t1 => ids.Contains(t1.ID), null, false).ToList();

            //判断行版本号是否一致,如果不一致,则表明数据表被人修改过
            foreach (T item in entities)
            {
                // IDs are compared as strings here too. Entities with no stored row are skipped.
                var exist = existing.Where(t1 => t1.ID.ToString() == item.ID.ToString()).FirstOrDefault();

                if (exist != null)
                {
                    var entity = item as IRowVersion;
                    var existVersion = exist as IRowVersion;

                    if (entity.ROW_VERSION != existVersion.ROW_VERSION)
                        throw new RowVersionException("当前数据已发生修改，请先执行查询操作");

                    //自增1
                    entity.ROW_VERSION = entity.ROW_VERSION + 1;
                }
            }
        }

        /// <summary>
        /// The path for this level is parentInclude plus ".Nav_SysParams". At the root
        /// parentInclude is empty, giving "Nav_SysParams". Under "Nav_Items" it gives
        /// "Nav_Items.Nav_SysParams".
        /// </summary>
        private void DoGetSysParamByEntity(MesEntityBase entityBase, MesEntityBase parentEntityBase, string parentInclude, List<string> includes, Action<PropertyInfo, object> action)
        {
            var curtNavStr = parentInclude;
            if (!string.IsNullOrEmpty(curtNavStr))
                curtNavStr = curtNavStr + ".";

            curtNavStr = curtNavStr + "Nav_SysParams";
            // This is an exact, case-sensitive match against the include list, unlike the
            // case-insensitive gate in DoForEachEntitiesOnIncludes.
            var isInclude = includes.Contains(curtNavStr);

            var type = entityBase.GetType();
            //获取其内的字段
            if (isInclude)
            {
                // The callback gets the ID property and the entity itself, not a Nav_SysParams
                // property.
                action(type.GetProperty("ID"), entityBase);
            }
            foreach (PropertyInfo property in type.GetProperties())
            {
                //泛型集合判断
                var propertyType = property.PropertyType;

                // For a generic property such as a collection, only its first generic argument is
                // examined.
                if (propertyType.IsGenericType)
                {

                    Type[] argTypes = propertyType.GetGenericArguments();
                    Type targetGenericArgType = null;
                    if (argTypes != null && argTypes.Any())
                        targetGenericArgType = argTypes[0];

                    if (targetGenericArgType.IsClass)
                    {
                        var baseType = targetGenericArgType.BaseType;
                        // Only types whose direct base is MesEntityBase or MesTreeEntityBase are
                        // followed. Deeper subclasses are not matched.
                        if (baseType == typeof(MesEntityBase) || baseType == typeof(MesTreeEntityBase))
                        {
                            var list = property.GetValue(entityBase, null);
                            // Only values implementing IList are walked. Each element is cast to
                            // MesEntityBase before recursing with the property name appended to
                            // the path.
                            if (list != null && list is IList)
                            {
                                var modelList = new List<MesEntityBase>();
                                var list2 = list as IList;
                                for (var i = 0; i < list2.Count; i++)
                                {
                                    var item = list2[i];
                                    modelList.Add(item as MesEntityBase);
                                }
                                if (modelList.Any())
                                    DoForEachEntitiesOnIncludes(modelList, entityBase, string.IsNullOrEmpty(parentInclude) ? property.Name : parentInclude + "." + property.Name, includes, action);
                            }
                        }
                    }
                }
                else if (propertyType.IsClass)
                {
                    //处理系统参数
                    var baseType = propertyType.BaseType;

                    // A single navigation property follows the same direct-base rule as
                    // collections.
                    if (baseType == typeof(MesEntityBase) || baseType == typeof(MesTreeEntityBase))
                    {
                        var obj = property.GetValue(entityBase, null);
                        // A null navigation value ends the walk on that branch.
                        if (obj != null)
                        {
                            var obj2 = obj as MesEntityBase;
                            //如果是树型实体则不去处理导航属性时如自身有一级下级,否则进入死循环
                            if (parentEntityBase == null || parentEntityBase.ID != obj2.ID)
                                DoGetSysParamByEntity(obj2, entityBase, string.IsNullOrEmpty(parentInclude) ? property.Name : parentInclude + "." + property.Name, includes, action);
                        }

                    }

                }

            }
        }

        /// <summary>
        /// This is the entry point of the mutual recursion. It passes each entity to
        /// DoGetSysParamByEntity with the same parent and path.
        /// </summary>
        private void DoForEachEntitiesOnIncludes(IEnumerable<MesEntityBase> entities, MesEntityBase parentEntityBase, string parentInclude, List<string> includes, Action<PropertyInfo, object> action)
        {
            // The walk is skipped entirely unless at least one include mentions Nav_SysParams,
            // ignoring case, which avoids reflection when no system parameters are requested.
            if (entities==null||!entities.Any()||includes==null||!includes.Any()||!includes.Any(t=>t.IndexOf("Nav_SysParams", StringComparison.OrdinalIgnoreCase)>-1))
                return;

            foreach (MesEntityBase entity in entities)
            {
                DoGetSysParamByEntity(entity, parentEntityBase, parentInclude, includes, action);
            }
        }

        /// <summary>
        /// 处理首字母汉字属性，如果有时才进行过滤
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="entities"></param>
        /// <param name="updateField"></param>
        private string[] FillAcronymFieldData<T>(IEnumerable<T> entities, params string[] updateField) where T : MesEntityBase, new()
        {
            // With no entities, the update field list comes back unchanged.
            if (entities == null || !entities.Any())
                return updateField;

            Type type = typeof(T);

            foreach (PropertyInfo property in type.GetProperties())
            {
                //处理首字母及全拼
                AcronymFieldAttribute fieldAttribute = null;
                // Only a property carrying exactly one AcronymFieldAttribute is processed.
                object[] attributes = property.GetCustomAttributes(typeof(AcronymFieldAttribute), true);
                if (attributes.Length == 1)
                    fieldAttribute = (AcronymFieldAttribute)attributes[0];

                if (fieldAttribute == null || string.IsNullOrEmpty(fieldAttribute.AcronymFieldName))
                {
                    continue;
                }

                // The target field is looked up by name on T. A property whose named field does
                // not exist is skipped.
                PropertyInfo acronymFieldProp = type.GetProperty(fieldAttribute.AcronymFieldName);
                if (acronymFieldProp == default(PropertyInfo))
                {
                    continue;
                }

                // A partial update also writes the acronym field, so the filled value is saved.
                if (updateField != null && updateField.Any())
                    updateField = updateField.Append(acronymFieldProp.Name).ToArray();
                //End of 处理首字母

                foreach (T item in entities)
                {
                    //获取汉字属性
                    try
                    {
                        string pinyin = null;
                        // The stored text is first letters, then ";", then full spelling. A null
                        // source value sets the acronym field to null.
                        object curValue = property.GetValue(item, null);
                        if (curValue != null)
                        {
                            string ts = AcronymHelper.ConvertToAllSpell(curValue.ToString());
                            string tss = AcronymHelper.ConvertToFirstSpell(curValue.ToString());

                            pinyin = tss + ";" + ts;
                        }

                        // Any exception while converting or setting the value is caught per item,
                        // so the rest of the batch is still filled.
                        acronymFieldProp.SetValue(item, pinyin);
                    }
                    catch
                    {

                    }

                }
            }
            // Callers must use this returned array, because appended field names exist only in it.
            return updateField;
        }

        /// <summary>
        /// Redis is read first under the key TenantConnKey + "_All_" + Env. Only when that key is
        /// absent is the configured API called, and its result is not written back to Redis here.
        /// </summary>
        private List<string> GetAllDbConns()
        {
            List<string> dbConnKeys = new List<string>();
            List<string> aesDecryptData = new List<string>();
            string key = ConfigurationManager.AppSettings["TenantConnKey"] + "_All_" + ConfigurationManager.AppSettings["Env"];
            if (CsRedisManager.KeyExists(key))
            {
                aesDecryptData = CsRedisManager.StringGet<List<string>>(key);
            }
            else
            {
                var url = ConfigurationManager.AppSettings["AllConnApiUrl"];
                if (!string.IsNullOrEmpty(url))
                {
                    // The DesKey value is passed to the API as the deskey query parameter.
                    url += "?deskey=" + DesKey;
                    aesDecryptData = WebUtils.Get<List<string>>(url, "", "");
                }
            }

            // Each entry is decrypted with DesKey. If neither source yields data, or the URL is
            // empty, an empty list is returned.
            if (aesDecryptData != null && aesDecryptData.Any())
            {
                foreach (var dbConnKey in aesDecryptData)
                {
                    dbConnKeys.Add(EncryptHelper.AesDecrypt(dbConnKey, DesKey));
                }
            }

            return dbConnKeys;
        }

        #endregion
    }
}
