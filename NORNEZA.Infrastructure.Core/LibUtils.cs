/*
 * Converts loosely typed values, such as database fields, to strings, numbers, dates, GUIDs and
 * booleans. Null and DBNull map to a default, and that default is also returned instead of
 * throwing when conversion fails. The class also compares values as strings and rounds decimals
 * up, down or half away from zero to a given number of places.
 */
using System;

namespace NORNEZA.Infrastructure.Core
{
    public static class LibUtils
    {
        public static string ToString(object obj)
        {
            if (obj == null || obj == DBNull.Value)
                return string.Empty;
            return obj.ToString();        
        }

        public static int ToInt(this object obj)
        {
            if (obj == null || obj == DBNull.Value)
                return 0;
            try
            {
                // Conversion goes through the string form, so a value like 12.5 fails Int32
                // parsing and yields 0 rather than being truncated.
                return Convert.ToInt32(obj.ToString());
            }
            catch {
                return 0;
            }
            
        }

        public static decimal ToDecimal(object obj)
        {
            if (obj == null || obj == DBNull.Value)
                return 0;

            try
            {
                return Convert.ToDecimal(obj.ToString());
            }
            catch
            {
                return 0;
            }
        }

        public static DateTime? ToDateTime(object obj)
        {
            if (obj == null || obj == DBNull.Value)
                return null;

            try
            {
                return Convert.ToDateTime(obj.ToString());
            }
            catch
            {
                return null;
            }
        }

        public static Guid? ToGuid(object obj)
        {
            if (obj == null || obj == DBNull.Value)
                return null;

            try
            {
                return new Guid(obj.ToString());
            }
            catch
            {
                return null;
            }
        }

        public static bool ToBoolean(object obj)
        {
            if (obj == null || obj == DBNull.Value)
                return false;

            try
            {
                // Convert.ToBoolean accepts bool, numbers and the strings True/False. Anything
                // else falls to the catch, where only the fixed word below, compared
                // case-insensitively, counts as true.
                return Convert.ToBoolean(obj);
            }
            catch
            {
                string vStr = LibUtils.ToString(obj);
                if (string.Compare(vStr, "是", true) == 0)
                    return true;
                else
                    return false;
            }
        }

        public static int Compare(object objA, object objB, bool ignoreCase = true)
        {
            // A null on either side counts as equal, but DBNull is not caught here and compares as
            // an empty string.
            if (objA == null || objB == null)
                return 0;

            return string.Compare(ToString(objA), ToString(objB), ignoreCase);
        }

        /// <summary>
        /// 四舍五入时按指定的精度和小数点方式进行计算，主要用于标准工时的计算
        /// </summary>
        public static decimal Round(decimal qty, int len, LibRoundTypeEnum type)
        {
            if (type == LibRoundTypeEnum.向上进位)
            {
                //进位
                if (len != 0)
                {
                    // Worked example with len 2: 1.2301 splits into "1" and "2301", is padded to
                    // "230100" and truncated to 1.23. Because the cut-off "0100" still has a
                    // nonzero digit, 0.01 is added to give 1.24. A value whose string form has no
                    // fractional part is returned unchanged.
                    string []strQty = qty.ToString().Split(new char[]{'.'});
                    if (strQty.Length >= 2)
                    {
                        string qty6 = strQty[1].PadRight(6, '0'); //补足为6位数
                        qty = Convert.ToDecimal(strQty[0] + "." + qty6.Substring(0, len));

                        if (qty6.Substring(len).Trim('0').Length > 0)
                            qty += 1 / (decimal)Math.Pow(10.00, len);
                    }
                }
                else
                    qty = Math.Ceiling(qty);
            }
            else if (type == LibRoundTypeEnum.向下舍弃)
            {
                //舍弃
                if (len != 0)
                {
                    string[] strQty = qty.ToString().Split(new char[] { '.' });
                    if (strQty.Length >= 2)
                    {
                        string qty6 = strQty[1].PadRight(6, '0'); //补足为6位数
                        // Keeps only the first len fractional digits, so 1.2399 with len 2 becomes
                        // 1.23.
                        qty = Convert.ToDecimal(strQty[0] + "." + qty6.Substring(0, len));
                    }
                }
                else
                {
                    qty = Math.Floor(qty);
                }
            }
            else
                qty = Math.Round(qty, len, MidpointRounding.AwayFromZero);

            return qty;
        }

    }
}
