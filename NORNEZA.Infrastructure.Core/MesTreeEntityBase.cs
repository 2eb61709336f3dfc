/*
 * Tree-shaped entity bases. The Guid-keyed one adds a parent id, display text and a leaf flag. The
 * Int32-keyed one adds only the parent id and text.
 */
using System;
using System.ComponentModel;

namespace NORNEZA.Infrastructure.Core
{
    /// <summary>
    /// 树型实体基类
    /// </summary>
    public abstract class MesTreeEntityBase : MesEntityBase
    {
        public MesTreeEntityBase()
        {
            // A new node counts as a leaf until IS_LEAF is set to false.
            IS_LEAF = true;
        }
        #region 属性定义
        /// <summary>
        /// 父节点标识
        /// </summary>
        [Description("父级ID")]
        public Guid? PARENT_ID { get; set; }

        /// <summary>
        /// 文本
        /// </summary>
        [Description("父级ID")]
        public string TEXT { get; set; }

        /// <summary>
        /// 是否叶子节点
        /// </summary>
        [Description("是否叶子节点")]
        public bool IS_LEAF { get; set; }
        #endregion
    }

    public abstract class MesTreeIntEntityBase : MesIntEntityBase
    {
        /// <summary>
        /// Sets nothing itself: the delete flag and timestamps come from MesIntEntityBase, and this
        /// variant has no leaf flag.
        /// </summary>
        protected MesTreeIntEntityBase()
        {
        }
        #region 属性定义
        /// <summary>
        /// 父节点标识
        /// </summary>
        [Description("父级ID")]
        public Guid? PARENT_ID { get; set; }

        /// <summary>
        /// 文本
        /// </summary>
        [Description("显示")]
        public string TEXT { get; set; }
        #endregion
    }
}
