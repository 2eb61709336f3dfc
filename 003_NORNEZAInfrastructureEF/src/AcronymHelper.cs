using NORNEZA.Infrastructure.Core;
using System;
using System.Text;

namespace NORNEZA.Infrastructure.EF
{
    /// <summary>
    /// 拼音字母助手
    /// </summary>
    public static class AcronymHelper
    {
        public static string ConvertToAllSpell(string strChinese)
        {
            try
            {
                if (strChinese.Length > 0)
                {
                    StringBuilder str = new StringBuilder();
                    for (int i = 0; i < strChinese.Length; i++)
                    {
                        char chr = strChinese[i];
                        str.Append(GetSpell(chr));
                    }
                    return str.ToString();
                }
            }
            catch (Exception exc)
            {
                LoggerManager.GetLogger().Info("全拼转化出错！" + exc.Message);
            }
            return string.Empty;
        }
        public static string ConvertToFirstSpell(string strChinese)
        {
            try
            {
                if (strChinese.Length > 0)
                {
                    StringBuilder str = new StringBuilder();
                    for (int i = 0; i < strChinese.Length; i++)
                    {
                        char chr = strChinese[i];
                        str.Append(GetSpell(chr)[0]);
                    }
                    return str.ToString();
                }
            }
            catch (Exception exc)
            {
                LoggerManager.GetLogger().Info("首字母转化出错！" + exc.Message);
            }
            return string.Empty;
        }
        private static string GetSpell(char chr)
        {
            return "";
        }
        /// <summary>
        /// 将数字转换为字母
        /// </summary>
        /// <param name="number">1-26</param>
        /// <returns></returns>
        public static string NumToChar(int number)
        {
            number += 64;
            if (65 <= number && number <= 90)
            {
                System.Text.ASCIIEncoding asciiEncoding = new System.Text.ASCIIEncoding();
                byte[] byteArray = new byte[] { (byte)number };
                return asciiEncoding.GetString(byteArray).ToLower();

            }
            else
            {
                return "数字不在转换范围内";
            }
        }

        public static string CharToNum(char chr)
        {
            byte[] array = new byte[1];
            array = System.Text.Encoding.ASCII.GetBytes(chr.ToString().ToUpper());
            int i = (int)(array[0] - 64); //A的ASCII值是65,作差

            return Convert.ToString(i);
        }



    }
}
