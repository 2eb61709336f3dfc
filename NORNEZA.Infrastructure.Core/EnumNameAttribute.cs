/*
 * Stores one name string for a property, set only through the constructor and exposed read-only.
 * The empty-string field default is always replaced by the constructor argument.
 */
using System;

namespace NORNEZA.Infrastructure.Core
{
    /// <summary>
    /// 必须标记到实体属性
    /// </summary>
    [AttributeUsage(AttributeTargets.Property, Inherited = true)]
    public class EnumNameAttribute : Attribute
    {
        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="enumName">枚举名称</param>
        public EnumNameAttribute(string enumName)
        {
            this._enumName = enumName;
        }

        /// <summary>
        /// 枚举名称
        /// </summary>
        public string EnumName
        {
            get { return _enumName; }
        }

        private string _enumName = string.Empty;
    }
}
