/*
 * Sorts a query by a field named at run time, through System.Linq.Dynamic.Core ordering text, and
 * reads the Description text of enum values.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Linq.Dynamic.Core;

namespace NORNEZA.Infrastructure.Core
{
    /// <summary>
    /// 排序扩展
    /// </summary>
    public static class OrderExtensions
    {
        /// <summary>
        /// 按字段名排序。order 为 "ASC"/"DESC"（不区分大小写，也接受 GetDescription 的结果）；
        /// thenBy 为 true 时保留之前的排序，作为次级排序
        /// </summary>
        public static IQueryable<T> SetQueryableOrder<T>(this IQueryable<T> query, string field, string order, bool thenBy)
        {
            // An order starting with "desc" in any casing sorts descending; null or anything else
            // sorts ascending. For example, ("Name", "DESC") gives "Name descending".
            var ordering = field + (order != null && order.StartsWith("desc", StringComparison.OrdinalIgnoreCase) ? " descending" : " ascending");
            // With thenBy set, the query must already carry an OrderBy for it to extend.
            return thenBy ? ((IOrderedQueryable<T>)query).ThenBy(ordering) : query.OrderBy(ordering);
        }

        /// <summary>
        /// 枚举值的 Description 特性文字，没有特性时为枚举名
        /// </summary>
        public static string GetDescription(this Enum value)
        {
            // GetField returns null for a value that isn't a named member, for example (MyEnum)99
            // or combined flags, so the enum text is used instead.
            var field = value.GetType().GetField(value.ToString());
            var desc = field == null ? null : (DescriptionAttribute)Attribute.GetCustomAttribute(field, typeof(DescriptionAttribute));
            return desc == null ? value.ToString() : desc.Description;
        }
    }
}
