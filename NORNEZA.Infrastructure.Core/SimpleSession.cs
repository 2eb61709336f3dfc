using System;

namespace NORNEZA.Infrastructure.Core
{
    /// <summary>
    /// 会话默认实现
    /// </summary>
    public class SimpleSession : ISession, ISessionProvider
    {
        #region 会话属性

        /// <summary>
        /// session中的用户id，登录用户ID
        /// </summary>
        public string UserId { get; set; }

        /// <summary>
        /// 会话中的用户id
        /// </summary>
        public Guid? UserID { get; set; }

        /// <summary>
        /// 会话中的用户代码
        /// </summary>
        public string UserCode { get; set; }

        /// <summary>
        /// 会话中用户名
        /// </summary>
        public string UserName { get; set; }

        /// <summary>
        /// 会话中的主管组织id
        /// </summary>
        public string DepartmentId { get; set; }

        /// <summary>
        /// 会话中的主管组织id
        /// </summary>
        public Guid? DepartmentID { get; set; }

        /// <summary>
        /// 会话中的当前组织id
        /// </summary>
        public Guid? OrgId { get; set; }

        /// <summary>
        /// 会话中的根组织机构ID
        /// </summary>
        public Guid? RootOrgId { get; set; }

        /// <summary>
        /// 会话中的用户身份类型
        /// </summary>
        public string MineType { get; set; }

        /// <summary>
        /// 数据规则
        /// </summary>
        public string[] DataRule { get; set; }

        /// <summary>
        /// The session object returns itself, so provider and session are the same instance.
        /// </summary>
        public ISession GetSession()
        {
            return this;
        }

        #endregion
    }



    /// <summary>
    /// Filter for taking serial codes, adding count and code type to the base filter.
    /// </summary>
    public class SystemCodeFilter : BaseFilter
    {
        public int Count { get; set; }

        public int CodeType { get; set; }
    }

    /// <summary>
    /// Children is not created here, so it is null until it is assigned.
    /// </summary>
    public class TreeNode<T> where T : class
    {
        public T Node { get; set; }

        public bool IsLeaf { get; set; }

        public int Level { get; set; }

        public System.Collections.Generic.List<TreeNode<T>> Children { get; set; }
    }

    public class UpdateCodeSerialInfo
    {
        /// <summary>
        /// IsCheckState starts as true, so state checks apply unless they are turned off.
        /// </summary>
        public UpdateCodeSerialInfo()
        {
            CodeTypes = new System.Collections.Generic.List<int>();
            IsCheckState = true;
        }

        public string DisplayCodeName { get; set; }

        public System.Collections.Generic.List<int> CodeTypes { get; set; }

        #region 单码

        public string Serial { get; set; }

        #endregion 单码

        /// <summary>
        /// 是否使用
        /// </summary>
        public bool IsUsed { get; set; }

        /// <summary>
        /// 更新编码的时候，是否需要验证状态
        /// </summary>
        public bool IsCheckState { get; set; }

        /// <summary>
        /// 流入编码生成器的相对时间
        /// </summary>
        public DateTime? Time { get; set; }
    }





    /// <summary>
    /// 数据更新记录
    /// </summary>
    public class DataUpdateRecord : EntityBase<int>
    {
        /// <summary>
        /// 数据更新的实体
        /// </summary>
        public string EntityName { get; set; }

        /// <summary>
        /// 实体全称，NAMESPACE+NAME
        /// </summary>
        public string EntityFullName { get; set; }

        /// <summary>
        /// 数据ID
        /// </summary>
        public Guid? DataID { get; set; }

        /// <summary>
        /// 变更类型：add  delete   update
        /// </summary>
        public UpdateType UpdateType { get; set; }

        /// <summary>
        /// 更新的字段，逗号分隔
        /// </summary>
        public string UpdateFiled { get; set; }

        /// <summary>
        /// Optional target department for the change record.
        /// </summary>
        public Guid? TargetDepartmentID { get; set; }
    }
}
