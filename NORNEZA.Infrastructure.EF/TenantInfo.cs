namespace NORNEZA.Infrastructure.EF
{
    /// <summary>
    /// 当前请求的租户：名称与数据库连接，每个请求一个
    /// </summary>
    public class TenantInfo
    {
        /// <summary>
        /// 租户名称
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// 租户数据库连接
        /// </summary>
        public string Conn { get; set; }

        /// <summary>
        /// 是否已识别出租户
        /// </summary>
        public bool IsPresent { get; set; }

        /// <summary>
        /// 识别出租户的生成器
        /// </summary>
        public ITenantInfoGenerator Generator { get; set; }
    }
}
