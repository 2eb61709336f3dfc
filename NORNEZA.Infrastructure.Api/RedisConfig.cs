/*
 * Holds one StackExchange.Redis connection for the process. It is built on the first read of
 * Instance from the connection text and optional password in ConfigurationManager.RedisOption.
 */
using System;
using StackExchange.Redis;

namespace NORNEZA.Infrastructure.Api
{
    /// <summary>
    /// StackExchange.Redis 连接：由 ConfigurationManager.RedisOption 创建，进程内共用一个
    /// </summary>
    public static class RedisConfig
    {
        /// <summary>
        /// Lazy runs this factory once, even when the first reads come from several threads at
        /// once; if Connect throws, Lazy caches the exception and rethrows it on later reads.
        /// </summary>
        private static readonly Lazy<ConnectionMultiplexer> _instance = new Lazy<ConnectionMultiplexer>(() =>
        {
            var option = ConfigurationManager.RedisOption;
            var config = ConfigurationOptions.Parse(option.RedisConnectionString);
            if (!string.IsNullOrEmpty(option.RedisConnectionPwd))
                config.Password = option.RedisConnectionPwd;
            return ConnectionMultiplexer.Connect(config);
        });

        public static ConnectionMultiplexer Instance
        {
            get { return _instance.Value; }
        }

        /// <summary>
        /// 键前缀
        /// </summary>
        public static string SysCustomKey
        {
            get { return ConfigurationManager.RedisOption.RedisPrefixKey; }
        }
    }
}
