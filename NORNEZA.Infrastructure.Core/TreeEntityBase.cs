/*
 * Adds typed navigation to MesTreeEntityBase. Nav_Parent and Nav_Children use the type argument,
 * so a subclass such as T_FM_ORGANIZATION names itself to get parent and child links of its own
 * type.
 */
using System.Collections.Generic;
using System.ComponentModel;

namespace NORNEZA.Infrastructure.Core
{
    /// <summary>
    /// 树型实体泛型基类
    /// </summary>
    /// <remarks>包含树型实体的基本属性</remarks>
    public abstract class TreeEntityBase<T> : MesTreeEntityBase
    {
        #region 构造方法
        protected TreeEntityBase()
        {
        }
        #endregion

        #region 属性定义
        /// <summary>
        /// 获取或设置实体类型的父节点类型
        /// </summary>
        [Description("父节点")]
        public virtual T Nav_Parent { get; set; }

        /// <summary>
        /// 获取或设置实体类型的子节点类型的实体集
        /// </summary>
        [Description("子节点")]
        public virtual ICollection<T> Nav_Children { get; set; }
        #endregion
    }
}
