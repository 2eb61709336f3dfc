using System;
using System.Collections.Generic;

namespace NORNEZA.Infrastructure.Core
{
    /// <summary>
    /// 系统权限
    /// </summary>
    public class SysPermission
    {
        /// <summary>
        /// Sorted maps keep organisations ordered by Guid and codes ordered by string.
        /// </summary>
        public SysPermission()
        {
            
            OrgCaches = new SortedDictionary<Guid, OrgCache>();
            OrgCodeCaches = new SortedDictionary<string, Guid>();
            UserOrgCaches = new SortedDictionary<Guid, UserOrgCache>();
        }

        /// <summary>
        /// 组织机构缓存
        /// </summary>
        public SortedDictionary<Guid, OrgCache> OrgCaches { get; set; }

        /// <summary>
        /// 组织机构编码对应的ORG_ID
        /// </summary>
        public SortedDictionary<string, Guid> OrgCodeCaches { get; set; }

        /// <summary>
        /// 用户所负责的组织 权限访问缓存
        /// </summary>
        public SortedDictionary<Guid, UserOrgCache> UserOrgCaches { get; set; }
    }

    /// <summary>
    /// 组织机构缓存
    /// </summary>
    public class OrgCache
    {
        /// <summary>
        /// Child and parent lists start empty, so a leaf organisation has empty lists rather than
        /// null.
        /// </summary>
        public OrgCache()
        {
            AllChildrenIds = new List<Guid>();
            AllParentIds = new List<Guid>();
            Childrens = new List<OrgCache>();
        }

        /// <summary>
        /// 组织机构ID
        /// </summary>
        public Guid OrgId { get; set; }

        /// <summary>
        /// 组织机构编码
        /// </summary>
        public string Code { get; set; }

        /// <summary>
        /// 包含该组织下所有子级组织ID
        /// </summary>
        public List<Guid> AllChildrenIds { get; set; }

        /// <summary>
        /// 包含该组织下所有父级组织ID
        /// </summary>
        public List<Guid> AllParentIds { get; set; }

        /// <summary>
        ///  包含该组织下所有子级组织
        /// </summary>
        public List<OrgCache> Childrens { get; set; }
    }

    /// <summary>
    /// 用户组织缓存
    /// </summary>
    public class UserOrgCache
    {
        /// <summary>
        /// A user with no assigned organisations has an empty Orgs list.
        /// </summary>
        public UserOrgCache()
        {
            Orgs = new List<Guid>();
        }

        /// <summary>
        /// 用户id
        /// </summary>
        public Guid UserId { get; set; }

        /// <summary>
        /// 保存用户的组织负责权限
        /// </summary>
        public List<Guid> Orgs { get; set; }
    }
}
