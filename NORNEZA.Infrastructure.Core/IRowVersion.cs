/*
 * Marks entities carrying a settable integer ROW_VERSION.
 */
namespace NORNEZA.Infrastructure.Core
{
    /// <summary>
    /// 大数据版本 
    /// </summary>
    public interface IRowVersion
    {
        int ROW_VERSION { get; set; }
    }
}
