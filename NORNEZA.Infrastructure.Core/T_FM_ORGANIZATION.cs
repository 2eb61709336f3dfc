/*
 * Organization record in the tree model. Passing itself to TreeEntityBase makes Nav_Parent and
 * Nav_Children organizations, on top of the Guid key, timestamps and leaf flag inherited from
 * MesTreeEntityBase. It adds a code, tenant code, name, remarks and enable status. The two key
 * lists are marked NotMapped, so the data-annotations mapping gives them no column.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations.Schema;
using NORNEZA.Infrastructure.Utility;

namespace NORNEZA.Infrastructure.Core
{
    /// <summary>
    /// 组织表
    /// </summary>
    [Description("组织表")]
    [Redis("ID")]
    [IgnoreT4()]
    public class T_FM_ORGANIZATION : TreeEntityBase<T_FM_ORGANIZATION>
    {
        /// <summary>
        /// Empty constructor: MesEntityBase sets the key and timestamps, and MesTreeEntityBase sets
        /// IS_LEAF to true.
        /// </summary>
        public T_FM_ORGANIZATION()
        {

        }

        /// <summary>
        /// 组织编码
        /// </summary>
        [Description("组织编码")]
        public string CODE { get; set; }

        /// <summary>
        /// 租户编码
        /// </summary>
        [Description("租户编码")]
        public string TENANT_CODE { get; set; }

        /// <summary>
        /// 组织名称
        /// </summary>
        [Description("组织名称")]
        public string NAME { get; set; }

        /// <summary>
        /// 备注
        /// </summary>
        [Description("备注")]
        public string DESC { get; set; }

        /// <summary>
        /// 授权选中标志
        /// </summary>
        [Description("授权选中标志")]
        [DataFieldIngore()]
        [NotMapped]
        public List<string> CheckKeys { get; set; }

        /// <summary>
        /// 组织授权选中标志
        /// </summary>
        [Description("组织授权选中标志")]
        [DataFieldIngore()]
        [NotMapped]
        public List<string> OrgCheckKeys { get; set; }

        /// <summary>
        /// 启用标志
        /// </summary>
        [Description("启用标志")]
        public int ENABLE_STATUS { get; set; }

    }
}
