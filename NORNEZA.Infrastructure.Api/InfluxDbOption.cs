using Microsoft.Extensions.Configuration;
using NORNEZA.Infrastructure.Core;
using NORNEZA.Infrastructure.Api.Redis;

namespace NORNEZA.Infrastructure.Api
{
    /// <summary>
    /// InfluxDB配置类
    /// </summary>
    public class InfluxDbOption
    {
        /// <summary>
        /// InfluxDB URL
        /// </summary>
        public string Url { get; set; }
        /// <summary>
        /// 用户名
        /// </summary>
        public string UserName { get; set; }
        /// <summary>
        /// 密码
        /// </summary>
        public string PassWord { get; set; }

        /// <summary>
        /// 源标签数据库
        /// </summary>
        public string SrcTagDbName { get; set; }

        /// <summary>
        /// 纠错预警数据库
        /// </summary>
        public string CorrectWaring { get; set; }

        /// <summary>
        ///  InfluxLog数据库
        /// </summary>
        public string LogDbName { get; set; }

        /// <summary>
        /// 最大需量库
        /// </summary>
        public string MaxDemandDbName { get; set; }
        /// <summary>
        /// 投药库
        /// </summary>
        public string DosageDbName { get; set; }

        /// <summary>
        /// Filled from the EnergyValDbName key; stays "" when that key is absent.
        /// </summary>
        public string EnergyValDbName { get; set; }

        /// <summary>
        /// 状态数据 三遥数据点标签库
        /// </summary>
        public string AppOnline { get; set; }

    }
}
