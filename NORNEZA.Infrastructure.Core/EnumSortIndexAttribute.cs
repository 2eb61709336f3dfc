/*
 * Holds an integer sort index that can be placed on any target. The parameterless constructor
 * leaves it at the field default of 0, so [EnumSortIndex] and [EnumSortIndex(0)] read back the
 * same value.
 */
using System;
using System.Linq;

namespace NORNEZA.Infrastructure.Core
{
    /// <summary>
    /// 必须标记到实体属性
    /// </summary>
    [AttributeUsage(AttributeTargets.All, Inherited = true)]
    public class EnumSortIndexAttribute : Attribute
    {
        /// <summary>
        /// 构造函数
        /// </summary>
        public EnumSortIndexAttribute()
        {
        }

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="sortIndex">排序索引</param>
        public EnumSortIndexAttribute(int sortIndex)
        {
            this._sortIndex = sortIndex;
        }

        /// <summary>
        /// 排序索引
        /// </summary>
        public int SortIndex
        {
            get { return _sortIndex; }
        }

        private int _sortIndex = 0;
    }
}
