using System.ComponentModel;

namespace NORNEZA.Infrastructure.Core
{
    /// <summary>
    /// 随机码类型
    /// </summary>
    public enum RandomTypeEnum
    {
        /// <summary>
        /// 字母
        /// </summary>
        [Description("字母")]
        Alphabet,
        /// <summary>
        /// 数字
        /// </summary>
        [Description("数字")]
        Number,
        /// <summary>
        /// 大写字母
        /// </summary>
        [Description("大写字母")]
        Uppercase,
        /// <summary>
        /// 小写字母
        /// </summary>
        [Description("小写字母")]
        Lowercase,
        /// <summary>
        /// 十六进制字母
        /// </summary>
        [Description("十六进制字母")]
        Hex,
        /// <summary>
        /// 混合
        /// </summary>
        [Description("混合")]
        Mix
    }
}
