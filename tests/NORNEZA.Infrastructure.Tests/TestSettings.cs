/*
 * Supplies the fixed configuration the tests run with and loads it into the process-wide
 * ConfigurationManager. The global alias makes ConfigurationManager in every test file mean the
 * project's own class. Parallel test runs are turned off for the assembly, because tests change
 * shared settings and write to the same Redis server and databases.
 */
global using ConfigurationManager = NORNEZA.Infrastructure.Api.ConfigurationManager;
using System;
using System.Collections.Generic;
using Microsoft.Extensions.Configuration;
using NORNEZA.Infrastructure.Api;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NORNEZA.Infrastructure.Tests
{
    /// <summary>
    /// The settings every test runs with: the same values as the example's appsettings.json and
    /// redis.json, since ConfigurationManager is process-wide.
    /// </summary>
    public static class TestSettings
    {
        public const string DefaultConn = "Host=127.0.0.1;Port=5432;Database=norneza_test;Username=postgres;Password=postgres";
        public const string TenantConn = "Host=127.0.0.1;Port=5432;Database=norneza_tenant;Username=postgres;Password=postgres";
        /// <summary>
        /// Key used by EnDbConn and DesDbConn; TenancyTests also expects it as the deskey query
        /// value.
        /// </summary>
        public const string ConnDataKey = "NornezaConnKey16";
        /// <summary>
        /// Also the start of the Redis key that holds the multi-database tenant list.
        /// </summary>
        public const string TenantConnKey = "norneza:tenant:";

        /// <summary>
        /// Unique per test run, for Redis keys and tenant names.
        /// </summary>
        public static readonly string RunId = Guid.NewGuid().ToString("N").Substring(0, 8);

        /// <summary>
        /// Builds a new dictionary on each call, so a caller may change its copy before passing it
        /// to Register.
        /// </summary>
        public static Dictionary<string, string> Values()
        {
            return new Dictionary<string, string>
            {
                ["ConnectionStrings:default"] = DefaultConn,
                ["AppSettings:DataBaseType"] = "postgresql",
                ["AppSettings:ConnDataKey"] = ConnDataKey,
                ["AppSettings:TenantConnKey"] = TenantConnKey,
                ["AppSettings:Env"] = "test",
                ["RedisConfig:RedisConnectionString"] = "127.0.0.1:6379",
                ["RedisConfig:RedisPrefixKey"] = "norneza:",
                ["RedisConfig:IsRedis"] = "false",
            };
        }

        /// <summary>
        /// Falls back to Values when no dictionary is given, and returns the built configuration.
        /// </summary>
        public static IConfiguration Register(Dictionary<string, string> values = null)
        {
            var configuration = new ConfigurationBuilder().AddInMemoryCollection(values ?? Values()).Build();
            ConfigurationManager.Register(configuration);
            return configuration;
        }
    }
}
