using System;
using System.Linq;

namespace NORNEZA.Infrastructure.Core
{
    /// <summary>
    /// 忽略生成T4属性
    /// </summary>
    [AttributeUsage(AttributeTargets.All, Inherited = true)]
    public class IgnoreT4Attribute : Attribute
    {
        /// <summary>
        /// 构造函数
        /// </summary>
        public IgnoreT4Attribute()
        {
        }
    }
}
