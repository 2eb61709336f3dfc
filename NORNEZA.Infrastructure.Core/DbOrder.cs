namespace NORNEZA.Infrastructure.Core
{
    /// <summary>
    /// 数据库排序
    /// </summary>
    public enum DbOrder
    {
        /// <summary>
        /// 升序
        /// </summary>
        ASC,
        /// <summary>
        /// 降序
        /// </summary>
        DESC
    }
}
