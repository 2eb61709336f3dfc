/*
 * Holds the application's IConfiguration and the sections it reads, and turns the InfluxDB and
 * Redis sections into option objects. Register must run first. It stores the root and five
 * sections in static properties, and the other getters here read those sections. A getter used
 * before Register dereferences a null section and throws NullReferenceException. The option
 * getters build their object once from the section's direct children and reuse it. They look each
 * setting up by exact key and fall back to an empty string when the key is absent.
 */
using System.Linq;
using Microsoft.Extensions.Configuration;
using NORNEZA.Infrastructure.Core;
using NORNEZA.Infrastructure.Api.Redis;

namespace NORNEZA.Infrastructure.Api
{
    public static class ConfigurationManager
    {
        public static IConfiguration Configuration { get; private set; }
        public static IConfigurationSection AppSettings { get; set; }
        public static IConfigurationSection WexinSettings { get; set; }
        public static IConfigurationSection ConnectionStrings { get; set; }
        public static IConfigurationSection RedisStrings { get; set; }

        public static IConfigurationSection InfluxDbStrings { get; set; }


        /// <summary>
        /// GetSection returns an empty section rather than null when the key is missing. So a
        /// configuration without, say, RedisConfig still registers, and later lookups just find no
        /// keys. Calling Register again replaces the sections, but any InfluxDbOption or
        /// RedisOption already built stays unchanged.
        /// </summary>
        public static void Register(IConfiguration configuration)
        {
            Configuration = configuration;
            AppSettings = Configuration.GetSection("AppSettings");
            RedisStrings = Configuration.GetSection("RedisConfig");
            // The section name is matched exactly as written, InflexdbConfig; a configuration
            // using any other name leaves every InfluxDB setting empty.
            InfluxDbStrings = Configuration.GetSection("InflexdbConfig");

            ConnectionStrings = Configuration.GetSection("ConnectionStrings");
            WexinSettings = Configuration.GetSection("WexinSettings");
        }

        #region redis采集开关
        public static bool IsRedis
        {
            get
            {
                // The flag is read on every access rather than cached; the indexer yields null
                // when IsRedis is absent, and the result is whatever LibUtils.ToBoolean makes of
                // that text.
                return LibUtils.ToBoolean(RedisStrings["IsRedis"]);
            }
        }
        #endregion

        #region P2ECloud

        private static InfluxDbOption _option;
        /// <summary>
        /// Built lazily on first access and then cached for the process lifetime; later
        /// configuration changes are not reflected. The instance is filled before it is published,
        /// so a thread racing the first access never sees it half-built.
        /// </summary>
        public static InfluxDbOption InfluxDbOption
        {
            get
            {
                if (_option == null)
                {
                    var option = new InfluxDbOption();
                    var childs = InfluxDbStrings.GetChildren();
                    // Each setting takes the Value of the first direct child with that exact key,
                    // or an empty string when no child matches; a key that holds nested settings
                    // instead of a value gives null, not an empty string.
                    option.Url = childs.Any(i => i.Key == "Url") ? childs.FirstOrDefault(i => i.Key == "Url").Value : "";
                    option.UserName = childs.Any(i => i.Key == "UserName") ? childs.FirstOrDefault(i => i.Key == "UserName").Value : "";
                    option.PassWord = childs.Any(i => i.Key == "PassWord") ? childs.FirstOrDefault(i => i.Key == "PassWord").Value : "";
                    option.SrcTagDbName = childs.Any(i => i.Key == "SrcTagDbName") ? childs.FirstOrDefault(i => i.Key == "SrcTagDbName").Value : "";
                    option.CorrectWaring = childs.Any(i => i.Key == "CorrectWaring") ? childs.FirstOrDefault(i => i.Key == "CorrectWaring").Value : "";
                    option.LogDbName = childs.Any(i => i.Key == "LogDbName") ? childs.FirstOrDefault(i => i.Key == "LogDbName").Value : "";
                    option.MaxDemandDbName = childs.Any(i => i.Key == "MaxDemandDbName") ? childs.FirstOrDefault(i => i.Key == "MaxDemandDbName").Value : "";
                    option.DosageDbName = childs.Any(i => i.Key == "DosageDbName") ? childs.FirstOrDefault(i => i.Key == "DosageDbName").Value : "";
                    option.EnergyValDbName = childs.Any(i => i.Key == "EnergyValDbName") ? childs.FirstOrDefault(i => i.Key == "EnergyValDbName").Value : "";
                    option.AppOnline = childs.Any(i => i.Key == "AppOnline") ? childs.FirstOrDefault(i => i.Key == "AppOnline").Value : "";
                    _option = option;
                }

                return _option;
            }
        }
        #endregion

        #region redis
        private static RedisOption _redisOption;
        public static RedisOption RedisOption
        {
            get
            {
                if (_redisOption == null)
                {

                    // Reads the three settings the same way as the InfluxDB ones: exact key, first
                    // match, empty string when missing. The object initializer sets all three
                    // before the instance is stored in the field.
                    var childs = RedisStrings.GetChildren();
                    string redisConnectionString = childs.Any(i => i.Key == "RedisConnectionString")
                        ? childs.FirstOrDefault(i => i.Key == "RedisConnectionString").Value
                        : "";

                    string redisConnectionPwd = childs.Any(i => i.Key == "RedisConnectionPwd")
                        ? childs.FirstOrDefault(i => i.Key == "RedisConnectionPwd").Value
                        : "";

                    string redisPrefixKey = childs.Any(i => i.Key == "RedisPrefixKey")
                        ? childs.FirstOrDefault(i => i.Key == "RedisPrefixKey").Value
                        : "";
                    _redisOption = new RedisOption()
                    {
                        RedisConnectionString = redisConnectionString,
                        RedisConnectionPwd = redisConnectionPwd,
                        RedisPrefixKey = redisPrefixKey
                    };
                }
                return _redisOption;
            }
        }
        #endregion
    }
}
