using System;


namespace NORNEZA.Infrastructure.Core
{
    /// <summary>
    /// Key/value parameter row linked to an entity by ENTITY_ID, exposed through
    /// EntityBase.SysParams.
    /// </summary>
    public class T_PF_PARAM
    {
        public T_PF_PARAM()
        {
            // Each new parameter gets its own key and local creation time.
            this.ID = Guid.NewGuid();
            this.CREATE_TIME = DateTime.Now;

        }

        /// <summary>
        /// 主键
        /// </summary>
        public System.Guid ID { get; set; }

        /// <summary>
        /// 关联实体ID
        /// </summary>
        public Nullable<System.Guid> ENTITY_ID { get; set; }

        /// <summary>
        /// 参数编码
        /// </summary>
        public string CODE { get; set; }

        /// <summary>
        /// 参数值
        /// </summary>
        public string VALUE { get; set; }

        /// <summary>
        /// 创建时间
        /// </summary>
        public Nullable<System.DateTime> CREATE_TIME { get; set; }

        /// <summary>
        /// 虚拟字段
        /// </summary>
        public bool VIR_IS_DELETED { get; set; }
    }
}
