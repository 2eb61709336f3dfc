/*
 * Defines three rounding modes, valued 0, 1 and 2 in declaration order.
 */
using System.Security.Cryptography;

namespace NORNEZA.Infrastructure.Core
{
    /// <summary>
    /// 舍入方式枚举
    /// </summary>
    public enum LibRoundTypeEnum
    {
        四舍五入,

        向上进位,

        向下舍弃
    }
}
