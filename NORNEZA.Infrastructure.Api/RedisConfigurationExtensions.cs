/*
 * Adds a JSON file as a configuration source; nothing here reads from or writes to Redis. The
 * three shorter overloads forward to the full one with a null file provider and false for
 * whichever of optional and reloadOnChange they omit. Each returns the same builder, so calls can
 * be chained.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Configuration.Json;
using Microsoft.Extensions.FileProviders;

namespace NORNEZA.Infrastructure.Api
{
    /// <summary>
    /// RedisConfigurationExtensions
    /// </summary>
    public static class RedisConfigurationExtensions
    {
        /// <summary>
        /// AddRedisFile
        /// </summary>
        /// <param name="builder">IConfigurationBuilder</param>
        /// <param name="path">path</param>
        /// <returns>IConfigurationBuilder</returns>
        public static IConfigurationBuilder AddRedisFile(this IConfigurationBuilder builder, string path)
        {
            // With optional false, a missing file makes building the configuration throw instead
            // of being skipped.
            return AddRedisFile(builder, (IFileProvider)null, path, false, false);
        }

        /// <summary>
        /// AddRedisFile
        /// </summary>
        /// <param name="builder">IConfigurationBuilder</param>
        /// <param name="path">path</param>
        /// <param name="optional">optional</param>
        /// <returns>IConfigurationBuilder</returns>
        public static IConfigurationBuilder AddRedisFile(
          this IConfigurationBuilder builder,
          string path,
          bool optional)
        {
            return AddRedisFile(builder, (IFileProvider)null, path, optional, false);
        }

        /// <summary>
        /// AddRedisFile
        /// </summary>
        /// <param name="builder">IConfigurationBuilder</param>
        /// <param name="path">path</param>
        /// <param name="optional">optional</param>
        /// <param name="reloadOnChange">reloadOnChange</param>
        /// <returns>IConfigurationBuilder</returns>
        public static IConfigurationBuilder AddRedisFile(
          this IConfigurationBuilder builder,
          string path,
          bool optional,
          bool reloadOnChange)
        {
            // With reloadOnChange true, the file is watched and its values are reloaded when it
            // changes on disk.
            return AddRedisFile(builder, (IFileProvider)null, path, optional, reloadOnChange);
        }

        /// <summary>
        /// AddRedisFile
        /// </summary>
        /// <param name="builder">IConfigurationBuilder</param>
        /// <param name="provider">IFileProvider</param>
        /// <param name="path">path</param>
        /// <param name="optional">optional</param>
        /// <param name="reloadOnChange">reloadOnChange</param>
        /// <returns>IConfigurationBuilder</returns>
        public static IConfigurationBuilder AddRedisFile(
          this IConfigurationBuilder builder,
          IFileProvider provider,
          string path,
          bool optional,
          bool reloadOnChange)
        {
            // A null FileProvider is filled in from the builder when the source is built, so a
            // relative path resolves against the builder's base path.
            var source = new JsonConfigurationSource { FileProvider = provider, Path = path, Optional = optional, ReloadOnChange = reloadOnChange };
            builder.Add(source);

            // Sources added later override keys from earlier ones, so the order of calls decides
            // which file wins for a shared key.
            return builder;
        }
    }
}
