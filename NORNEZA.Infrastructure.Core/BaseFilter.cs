/*
 * Carries the query criteria passed into data queries: organization scope, a nested FilterGroup of
 * rules, includes, selected fields, sort orders, data and organization rule lists, and switches
 * for choosing another database or tenant. Each BaseFilter constructor creates empty collections,
 * so callers can add to Include, Orders and the others without null checks; the constructors
 * differ only in how OrgId and OrgType are set. BasePageFilter adds paging and derives a row
 * offset from PageIndex and Limit. CodeException attaches a string code to an ordinary exception.
 * CodeRuleParam holds the inputs for code generation, with IsUpdate defaulting to true and Time to
 * the construction moment.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;


namespace NORNEZA.Infrastructure.Core
{
    /// <summary>
    /// 基础过滤器
    /// </summary>
    public class BaseFilter
    {
        /// <summary>
        /// Every collection becomes a new empty list and Level becomes -1. OrgType is the only
        /// setting taken from the caller.
        /// </summary>
        public BaseFilter(Guid? orgId, FilterOrgTypeEnum orgType)
        {
            OrgId = orgId;
            FilterGroup = new FilterGroup();
            Include = new List<string>();
            Orders = new List<DataOrder>();
            SelectField = new List<string>();
            DataRule = new List<string>();
            OrgRule = new List<Guid>();
            OrgType = orgType;
            Level = -1;
        }

        /// <summary>
        /// Same initialization as the two-argument form, except that OrgType falls back to 默认.
        /// </summary>
        public BaseFilter(Guid? orgId)
        {
            OrgId = orgId;
            FilterGroup = new FilterGroup();
            Include = new List<string>();
            SelectField = new List<string>();
            Orders = new List<DataOrder>();
            DataRule = new List<string>();
            OrgRule = new List<Guid>();
            OrgType = FilterOrgTypeEnum.默认;
            Level = -1;
        }

        /// <summary>
        /// OrgId stays null here, so GetOrgId returns Guid.Empty for filters built this way.
        /// </summary>
        public BaseFilter()
        {
            FilterGroup = new FilterGroup();
            Include = new List<string>();
            Orders = new List<DataOrder>();
            SelectField = new List<string>();
            DataRule = new List<string>();
            OrgRule = new List<Guid>();
            OrgType = FilterOrgTypeEnum.默认;
            Level = -1;
        }

        /// <summary>
        /// Turns the nullable OrgId into a plain Guid by returning Guid.Empty when it is null.
        /// Callers therefore cannot tell an unset OrgId from one explicitly set to Guid.Empty.
        /// </summary>
        public Guid GetOrgId()
        {
            if (OrgId != null)
            {
                return (Guid)OrgId;
            }
            else
            {
                return Guid.Empty;
            }
        }

        /// <summary>
        /// 菜单参数
        /// </summary>
        public string MenuParameter { get; set; } = null;

        /// <summary>
        /// 组织类型- 模糊查询下级
        /// </summary>
        public FilterOrgTypeEnum OrgType { get; set; }

        /// <summary>
        /// 表示忽略orgid
        /// </summary>
        public bool All { get; set; }

        /// <summary>
        /// 用户组织ID，配合OrgType参数使用
        /// </summary>
        public Guid? OrgId { get; set; }

        /// <summary>
        /// 树形层级查询
        /// </summary>
        public int Level { get; set; }

        /// <summary>
        /// 是否父数据 父子数据特有标志
        /// </summary>
        public bool IsParentData { get; set; }

        public bool IsNoTranking { get; set; }

        public bool IsMultipleDb { get; set; }

        /// <summary>
        /// /指定连接字符串，方便从一个系统数据库查询另一个系统的数据库，数据互操作
        /// </summary>
        public bool IsSpecifyDb { get; set; }

        /// <summary>
        /// 指定连接数据库链接
        /// </summary>
        public string SpecifyDbConn { get; set; }

        /// <summary>
        /// 指定租户编码
        /// </summary>
        public string SpecifyTenant { get; set; }

        public string AuthOrgCodes { get; set; }

        /// <summary>
        /// 表单ID
        /// </summary>
        public Guid? FormId { get; set; }

        /// <summary>
        /// 前端中转的排序
        /// </summary>
        public string Sort { get; set; }

        public DbOrder Order { get; set; }

        /// <summary>
        /// 过滤规则组
        /// </summary>
        public FilterGroup FilterGroup { get; set; }

        /// <summary>
        /// 类似SQ的INNER JOIN
        /// </summary>
        public ICollection<string> Include { get; set; }

        /// <summary>
        /// 字段筛选
        /// </summary>
        public ICollection<string> SelectField { get; set; }

        /// <summary>
        /// 前端传入的可以动态适配的排序
        /// </summary>
        public ICollection<DataOrder> Orders { get; set; }

        public ICollection<string> DataRule { get; set; }

        public List<Guid> OrgRule { get; set; }

        /// <summary>
        /// 忽略数据权限
        /// </summary>
        public bool IgnoreDataRule { get; set; }

        /// <summary>
        /// 忽略组织权限
        /// </summary>
        public bool IgnoreOrgRule { get; set; }

        public ICollection<string> TreeSelected { get; set; }
    }

    /// <summary>
    /// 分页条件扩展
    /// </summary>
    public class BasePageFilter : BaseFilter
    {
        /// <summary>
        /// 起始行数
        /// </summary>
        public int Start
        {
            // Converts the 1-based PageIndex into a zero-based row offset. For example, PageIndex
            // 3 with Limit 20 gives (3-1)*20 = 40, and PageIndex 1 gives 0. If PageIndex is left
            // at 0 while Limit is set, the result is -Limit.
            get { return (PageIndex - 1) * Limit; }
        }

        /// <summary>
        /// 每页条数
        /// </summary>
        public int Limit { get; set; }

        /// <summary>
        /// 页码
        /// </summary>
        public int PageIndex { get; set; }

        public bool IsAllLoad { get; set; }

        public BasePageFilter()
        {
        }

        /// <summary>
        /// PageSize is stored as Limit and neither value is range-checked.
        /// </summary>
        public BasePageFilter(int PageIndex, int PageSize)
        {
            this.PageIndex = PageIndex;
            Limit = PageSize;
        }
    }



    /// <summary>
    /// 带错误编号的异常
    /// </summary>
    public class CodeException : Exception
    {
        /// <summary>
        /// Reads and writes the public _code field, so setting either one changes the value the
        /// other returns.
        /// </summary>
        public string Code { get => _code; set => _code = value; }

        public string _code = null;
        public CodeException()
        {
        }

        /// <summary>
        /// The message-only overloads pass string.Empty as the code, while the parameterless
        /// constructor leaves Code null.
        /// </summary>
        public CodeException(string message)
            : this(string.Empty, message, null)
        { }

        public CodeException(string code, string message)
            : this(code, message, null)
        { }
        public CodeException(string message, Exception innerException)
            : this(string.Empty, message, innerException)
        { }

        /// <summary>
        /// Every overload except the parameterless one ends here, which sets both the base message
        /// and the code.
        /// </summary>
        public CodeException(string code, string message, Exception innerException)
            : base(message, innerException)
        {
            _code = code;
        }
    }

    public class CodeRuleParam
    {
        public CodeRuleParam()
        {
            // Time is captured as local time once, when the object is created, not when it is
            // used.
            IsUpdate = true;
            Time = DateTime.Now;
        }

        public Guid? OrgId { get; set; }

        public int CodeType { get; set; }

        public int Count { get; set; }

        // 是否将状态转换成使用中 默认true
        public bool IsUpdate { get; set; }

        public DateTime Time { get; set; } 
    }
}
