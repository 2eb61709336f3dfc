/*
 * Adds approval-flow tracking to a MesEntityBase entity: an integer audit status plus nullable
 * identifiers for the flow, the current node and the current child node. The empty constructor
 * leaves the key and timestamps to MesEntityBase. These properties are separate from the inherited
 * FLOW_STATUS and FLOW_ID.
 */
using System;
using System.ComponentModel;

namespace NORNEZA.Infrastructure.Core
{
    /// <summary>
    /// 表示一个审核状态的业务实体类
    /// </summary>
    /// <remarks>
    /// 需用审核功能的实体继承此类型，包括审核信息和审核单的状态
    /// </remarks>
    public abstract class AuditMesEntityBase : MesEntityBase
    {
        #region 构造方法
        protected AuditMesEntityBase()
        {
        }

        #endregion

        #region 属性定义
        /// <summary>
        /// 获取或设置审核状态
        /// </summary>
        [Description("审核状态")]
        public int AUDIT_STATUS { get; set; }

        /// <summary>
        /// 获取或设置当前审批子节点
        /// </summary>
        [Description("当前审批子节点")]
        public Guid? NODE_CHILD_ID { get; set; }

        /// <summary>
        /// 获取或设置当前审核节点标识
        /// </summary>
        [Description("当前审批节点ID")]
        public Guid? AUDIT_NODE_ID { get; set; }

        /// <summary>
        /// 获取或设置审核流程标识
        /// </summary>
        [Description("审批流ID")]
        public Guid? AUDIT_FLOW_ID { get; set; }
        #endregion
    }
}
