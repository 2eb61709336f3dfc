/*
 * Holds Redis settings: connection string, password and key prefix, all settable properties.
 */
namespace NORNEZA.Infrastructure.Api
{
    /// <summary>
    /// 配置对象
    /// </summary>
    public class RedisOption
    {
        public string RedisConnectionString { get; set; }
        public string RedisConnectionPwd { get; set; }

        /// <summary>
        /// 前缀
        /// </summary>
        public string RedisPrefixKey { get; set; }
    }
}
