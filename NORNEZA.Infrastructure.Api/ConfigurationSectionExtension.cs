/*
 * Wraps one named section of a configuration so that reading a key returns a non-empty environment
 * variable of the same name first, and otherwise the section's own value. Writes go straight to
 * the section. Key and Path are copied once from the underlying section when the object is built.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Primitives;
using System;
using System.Collections.Generic;

namespace NORNEZA.Infrastructure.Api
{
    public class ConfigurationSectionExtension : IConfigurationSection, IConfiguration
    {
        /// <summary>
        /// Each indexer call looks the section up again by this name, so it sees later changes to
        /// the wrapped configuration.
        /// </summary>
        private readonly string sectionKey;
        private IConfiguration configuration;

        public ConfigurationSectionExtension(string sectionKey, IConfiguration configuration)
        {
            this.sectionKey = sectionKey;
            this.configuration = configuration;
            var section = configuration.GetSection(sectionKey);
            Key = section.Key;
            Path = section.Path;
        }

        /// <summary>
        /// Gets or sets the value corresponding to this configuration node.
        /// </summary>
        public string Value { get; set; }

        public IEnumerable<IConfigurationSection> GetChildren()
        {
            throw new NotImplementedException();
        }

        public IChangeToken GetReloadToken()
        {
            throw new NotImplementedException();
        }

        public IConfigurationSection GetSection(string key)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Gets or sets the configuration value.
        /// </summary>
        /// <param name="key"> The configuration key.</param>
        /// <returns> The configuration value.</returns>
        public string this[string key]
        {
            get
            {
                // The bare key is used, without the section prefix. For example, with variable
                // Port set to 8080, this["Port"] returns 8080, while an unset or empty Port falls
                // back to the section.
                string enviromentValue = GetEnviromentValue(key);
                if (string.IsNullOrEmpty(enviromentValue))
                {
                    return this.configuration.GetSection(this.sectionKey)[key];
                }
                return enviromentValue;
            }

            set
            {
                // Writing skips the environment, so a same-named variable still hides the stored
                // value on the next read.
                this.configuration.GetSection(this.sectionKey)[key] = value;
            }
        }

        /// <summary>
        /// Virtual, so a subclass can change where the override values come from.
        /// </summary>
        protected virtual string GetEnviromentValue(string key)
        {
            return Environment.GetEnvironmentVariable(key);
        }

        /// <summary>
        /// The key this section occupies in its parent.
        /// </summary>
        public string Key { get; }

        /// <summary>
        /// The full path to this section within the <see cref="T:Microsoft.Extensions.Configuration.IConfiguration" />.
        /// </summary>
        public string Path { get; }
    }
}
