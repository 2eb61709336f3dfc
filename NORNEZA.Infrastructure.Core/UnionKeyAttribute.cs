/*
 * Stores a single key name for a class, set only by its constructor and exposed read-only.
 * Subclasses inherit it, and the empty-string field default is always replaced by the argument.
 */
using System;

namespace NORNEZA.Infrastructure.Core
{
    /// <summary>
    /// 必须标记到实体类
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = true)]
    public class UnionKeyAttribute : Attribute
    {
        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="unionKey">统一键名称</param>
        public UnionKeyAttribute(string unionKey)
        {
            this._unionKey = unionKey;
        }

        /// <summary>
        /// 统一键名称
        /// </summary>
        public string UnionKey
        {
            get { return _unionKey; }
        }
        private string _unionKey = string.Empty;
    }
}
