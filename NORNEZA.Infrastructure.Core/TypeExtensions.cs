using System;
using System.Collections.Generic;
using System.Reflection;

// Declared in NORNEZA.Infrastructure so that, from the NORNEZA.Infrastructure.* namespaces, the
// name TypeExtensions finds this class before System.Reflection.TypeExtensions.
namespace NORNEZA.Infrastructure
{
    /// <summary>
    /// 类型与反射扩展
    /// </summary>
    public static class TypeExtensions
    {
        /// <summary>
        /// 可空类型返回其基础类型，其他类型原样返回
        /// </summary>
        public static Type GetUnNullableType(this Type type)
        {
            return Nullable.GetUnderlyingType(type) ?? type;
        }

        public static bool IsNullableType(this Type type)
        {
            return Nullable.GetUnderlyingType(type) != null;
        }

        /// <summary>
        /// 新建元素类型为 type 的空 List
        /// </summary>
        public static object GetListObject(this Type type)
        {
            return Activator.CreateInstance(typeof(List<>).MakeGenericType(type));
        }

        public static T GetAttribute<T>(this MemberInfo member, bool inherit) where T : Attribute
        {
            return member.GetCustomAttribute<T>(inherit);
        }
    }
}
