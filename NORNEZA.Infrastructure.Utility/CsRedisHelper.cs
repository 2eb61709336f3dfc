/*
 * Reads the RedisAttribute placed on an entity type and turns it into a RedisClass description.
 * That description holds the type's short name, the group field named in the attribute, and a map
 * from each key property name to that property's CLR type name. RedisAttribute carries the names
 * given where it is applied, GetRedisClass reflects over T to resolve them, and RedisClass only
 * holds the result.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Linq;

namespace NORNEZA.Infrastructure.Utility
{
    /// <summary>
    /// CsRedis配置类
    /// </summary>
    public static class CsRedisHelper<T> where T : class
    {
        /// <summary>
        /// 获取指定类的属性特性
        /// </summary>
        /// <returns></returns>
        public static RedisClass GetRedisClass()
        {
            Type type = typeof(T);
            // Inherit is false, so the attribute must sit on T itself; one declared only on a base
            // class is not found and null is returned.
            var redisAttribute = type.GetCustomAttributes(typeof(RedisAttribute), false).FirstOrDefault() as RedisAttribute;
            if (redisAttribute == null)
            {
                return null;
            }
            var pkname = redisAttribute.Key;
            var pis = type.GetProperties();
            RedisClass redisClass = new RedisClass();
            redisClass.ClassName = type.Name;
            redisClass.GroupName = redisAttribute.GroupField;
            redisClass.DicKeys = new Dictionary<string, string>();
            if (pkname.Any())
            {
                // Each listed key is looked up among T's public properties and stored with its
                // type's short Name, e.g. keys ("OrderNo", "Qty") on properties of type string and
                // int give {OrderNo: String, Qty: Int32}; a key name listed twice makes
                // Dictionary.Add throw.
                foreach (var item in pkname)
                {
                    var p = pis.FirstOrDefault(i => i.Name == item);
                    redisClass.DicKeys.Add(item, p.PropertyType.Name);
                }
            }
            else
            {
                // With no key names passed to the attribute, Key is an empty array and the map
                // falls back to a single ID entry with type name GUID.
                redisClass.DicKeys.Add("ID", "GUID");
            }

            return redisClass;
        }
    }

    public class RedisClass
    {
        /// <summary>
        /// redis实体类名
        /// </summary>
        public string ClassName { get; set; }
        /// <summary>
        /// redis分组内字段名
        /// </summary>
        public string GroupName { get; set; }
        /// <summary>
        /// redis中主键字段名
        /// </summary>
        public Dictionary<string, string> DicKeys { get; set; }
    }
    public class RedisAttribute : System.Attribute
    {
        private string[] _key;
        private string _groupField;
        public string[] Key
        {
            get
            {
                return _key;
            }
        }

        public string GroupField
        {
            get
            {
                return _groupField;
            }
        }
        /// <summary>
        /// redis属性
        /// </summary>
        /// <param name="groupField">分组redis分组字段名</param>
        /// <param name="key">主键或主键组合redis做为指定字段名</param>
        public RedisAttribute(string groupField, params string[] key)
        {
            _key = key;
            _groupField = groupField;
        }
    }
    /// <summary>
    /// Redis操作类型
    /// </summary>
    public enum RedisHanddle
    { Query, Add, Update, Delete }
    /// <summary>
    /// Redis数据类型
    /// </summary>
    public enum RedisTypeEnum
    { String, SortSet, Set }
}
