/*
 * Four entity organization modes, implicitly valued 0 to 3, 默认 zero.
 */
namespace NORNEZA.Infrastructure.Core
{
    /// <summary>
    /// 实体对象组织类型枚举
    /// </summary>
    public enum EntityOrgTypeEnum
    {
        默认,
        包含上级组织,
        忽略组织,
        仅本组织
    }
}
