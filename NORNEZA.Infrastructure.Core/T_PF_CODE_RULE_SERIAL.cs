/*
 * Row for one serial number issued under a code rule. It holds the code type and status as
 * enum-named integers, the serial text, a date value and an order number, the take, release and
 * use times, and a row version counter declared through IRowVersion. The key, delete flag and
 * timestamps come from MesEntityBase.
 */
using NORNEZA.Infrastructure.Utility;
using System;
using System.ComponentModel;


namespace NORNEZA.Infrastructure.Core
{
    /// <summary>
    /// 编码流水表
    /// </summary>
    [Description("编码流水表")]
    [DataRecord(DataDirection.Push)]
    public class T_PF_CODE_RULE_SERIAL : MesEntityBase, ICloneable, IRowVersion
    {
        /// <summary>
        /// Makes the same shallow MemberwiseClone as the base class's Clone, so navigation lists
        /// and the parameter list stay shared with the original.
        /// </summary>
        public object Clone()
        {
            return this.MemberwiseClone();
        }
        /// <summary>
        /// 编码类型
        /// </summary>
        [Description("编码类型")]
        [EnumName("PFCodeRuleType")]
        public int CODE_TYPE { get; set; }
        /// <summary>
        /// 流水号
        /// </summary>
        [Description("流水号")]
        public string SERIAL { get; set; }
        /// <summary>
        /// 日期值
        /// </summary>
        [Description("日期值")]
        public string DATE_VALUE { get; set; }
        /// <summary>
        /// 顺序
        /// </summary>
        [Description("顺序")]
        public int NUM { get; set; }
        /// <summary>
        /// 取号时间
        /// </summary>
        [Description("取号时间")]
        public DateTime? TAKE_TIME { get; set; }
        /// <summary>
        /// 释放时间
        /// </summary>
        [Description("释放时间")]
        public DateTime? RELEASE_TIME { get; set; }
        /// <summary>
        /// 使用时间
        /// </summary>
        [Description("使用时间")]
        public DateTime? USE_TIME { get; set; }
        /// <summary>
        /// 状态
        /// </summary>
        [Description("状态")]
        [EnumName("PFCodeRuleStatus")]
        public int STATUS { get; set; }
        /// <summary>
        /// 行版本
        /// </summary>
        [Description("行版本")]
        public int ROW_VERSION { get; set; }
    }
}
