/*
 * Exposes each InfluxDB database name from ConfigurationManager.InfluxDbOption as a read-only
 * static property. The first read of any of them builds that option object, so
 * ConfigurationManager.Register must have run. Every later read returns the same cached value, and
 * a name missing from the InflexdbConfig section comes back as an empty string.
 */
using Microsoft.Extensions.Configuration;
using NORNEZA.Infrastructure.Core;
using NORNEZA.Infrastructure.Api.Redis;

namespace NORNEZA.Infrastructure.Api
{
    public static class InfluxDbHelper
    {
        #region P2ECloud
        /// <summary>
        /// Influx dB 源标签库
        /// </summary>
        public static string SrcTagDbName
        {
            get
            {
                // Url, UserName and PassWord are built into the same option object but have no
                // property here.
                return ConfigurationManager.InfluxDbOption.SrcTagDbName;
            }
        }
        /// <summary>
        /// Influx dB 纠错预警库
        /// </summary>
        public static string CorrectWaring
        {
            get
            {
                return ConfigurationManager.InfluxDbOption.CorrectWaring;
            }
        }
        /// <summary>
        /// InfluxLog库
        /// </summary>
        public static string InfluxLogDbName
        {
            get
            {
                // The value comes from the configuration key LogDbName, not InfluxLogDbName.
                return ConfigurationManager.InfluxDbOption.LogDbName;
            }
        }

        /// <summary>
        /// 最大需量库
        /// </summary>
        public static string MaxDemandDbName
        {
            get
            {
                return ConfigurationManager.InfluxDbOption.MaxDemandDbName;
            }
        }
        /// <summary>
        /// 投药库
        /// </summary>
        public static string DosageDbName
        {
            get
            {
                return ConfigurationManager.InfluxDbOption.DosageDbName;
            }
        }

        /// <summary>
        /// InfluxDbOption.EnergyValDbName 库
        /// </summary>
        public static string EnergyValDbName
        {
            get
            {
                return ConfigurationManager.InfluxDbOption.EnergyValDbName;
            }
        }

        /// <summary>
        /// InfluxDbOption AppOnline 库
        /// </summary>
        public static string AppOnline
        {
            get
            {
                // Returns the AppOnline setting like the other names, with no check that it is
                // set.
                return ConfigurationManager.InfluxDbOption.AppOnline;
            }
        }

        #endregion


    }
}
