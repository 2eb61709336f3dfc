/*
 * Holds one field name that is given when the attribute is placed on a property. The name is set
 * only by the constructor and read back through a getter, and derived classes inherit the
 * attribute.
 */
using System;

namespace NORNEZA.Infrastructure.Core
{
    /// <summary>
    /// 缩略字段
    /// <para>使用该字段申明， 表示属性字段可以作为关键字查询</para>
    /// </summary>
    [AttributeUsage(AttributeTargets.Property, Inherited = true)]
    public class AcronymFieldAttribute : Attribute
    {
        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="acronymFieldName">缩略字段名称</param>
        public AcronymFieldAttribute(string acronymFieldName)
        {
            this._acronymFieldName = acronymFieldName;
        }

        /// <summary>
        /// 缩略字段名称
        /// </summary>
        public string AcronymFieldName
        {
            get { return _acronymFieldName; }
        }
        private string _acronymFieldName = null;
    }
}
