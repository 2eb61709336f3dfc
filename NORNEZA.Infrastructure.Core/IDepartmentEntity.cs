using System;

namespace NORNEZA.Infrastructure.Core
{
    /// <summary>
    /// 部门实体标记接口 部门实体表的插入 跟新都是保存唯一id
    /// </summary>
    public interface IDepartmentEntity
    {
        /// <summary>
        /// 部门组织UID
        /// </summary>
        Guid DEPARTMENT_ID { get; set; }
    }
}
