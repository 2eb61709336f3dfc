/*
 * Filter organization modes 0–2; 仅本组织 is 1 here, 3 in EntityOrgTypeEnum.
 */
namespace NORNEZA.Infrastructure.Core
{
    public enum FilterOrgTypeEnum
    {
        默认,
        仅本组织,
        忽略组织
    }
}
