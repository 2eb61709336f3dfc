/*
 * Deep-copies an object by serializing it to JSON with Json.NET and reading it back. The copy
 * keeps only what Json.NET serializes with default settings, such as public properties.
 */
using Newtonsoft.Json;

namespace NORNEZA.Infrastructure.Core
{
    /// <summary>
    /// 深拷贝扩展
    /// </summary>
    public static class CloneExtends
    {
        /// <summary>
        /// 通过JSON序列化得到一个互不共享引用的副本
        /// </summary>
        public static T DeepCloneObject<T>(this T obj)
        {
            return JsonConvert.DeserializeObject<T>(JsonConvert.SerializeObject(obj));
        }

        public static string ToJson(this object obj)
        {
            return JsonConvert.SerializeObject(obj);
        }
    }
}
