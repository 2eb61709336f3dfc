/*
 * Per-user session fields. C# is case-sensitive, so UserId (string) and UserID (Guid?) are
 * separate members, as are DepartmentId and DepartmentID; nothing here keeps them in step.
 */
using System;

namespace NORNEZA.Infrastructure.Core
{
    public interface ISession
    {
        String UserId { get; set; }

        Guid? UserID { get; set; }

        String UserCode { get; set; }

        String UserName { get; set; }

        String DepartmentId { get; set; }

        Guid? DepartmentID { get; set; }

        Guid? OrgId { get; set; }

        Guid? RootOrgId { get; set; }

        String MineType { get; set; }
        /// <summary>
        /// 登录人数据权限信息
        /// </summary>
        String[] DataRule { get; set; }
    }
}
