/*
 * Generates GUIDs whose last six bytes carry a timestamp, hashes passwords salted with the user
 * code, computes week numbers, percent-encodes every byte of a string and compares byte arrays
 * element by element.
 */
using System;
using System.Text;
using System.Security.Cryptography;

namespace NORNEZA.Infrastructure.Core
{
    public static class Util
    {
        public static Guid NewID()
        {
            byte[] b = Guid.NewGuid().ToByteArray();
            DateTime dt1900 = new DateTime(1900, 1, 1);
            DateTime dtNow = DateTime.Now;
            TimeSpan ts1 = new TimeSpan(dtNow.Ticks - dt1900.Ticks);
            TimeSpan ts2 = new TimeSpan(dtNow.Ticks - new DateTime(dtNow.Year, dtNow.Month, dtNow.Day).Ticks);

            // On little-endian machines, reversing puts the bytes in big-endian order, so the
            // copies take the low 2 bytes of the day count and the low 4 bytes of the time of day.
            // The time of day is counted in units of about 3.33 ms, so a full day is roughly 25.9
            // million units and fits.
            byte[] day = BitConverter.GetBytes(ts1.Days);
            byte[] msec = BitConverter.GetBytes((long)(ts2.TotalMilliseconds / 3.333333));
            Array.Reverse(day);
            Array.Reverse(msec);
            Array.Copy(day, day.Length - 2, b, b.Length - 6, 2);
            Array.Copy(msec, msec.Length - 4, b, b.Length - 4, 4);
            return new Guid(b);
        }

        static string passwordKeyWord = "-_-NORNEZA-_-";

        public static string EncryptPassword(string userCode, string password)
        {
            // Uppercasing the user code makes the hash the same however the code is typed.
            string sText = passwordKeyWord + userCode.ToUpper() + password;
            return HashUtil.GetMD5(sText);
        }

        public static int GetWeekOfYear(DateTime dt)
        {
            System.Globalization.GregorianCalendar gc = new System.Globalization.GregorianCalendar();
            // With FirstDay, week 1 holds January 1 and later weeks start on Monday, so if January
            // 1 is a Sunday, January 2 is week 2.
            int weekOfYear = gc.GetWeekOfYear(dt, System.Globalization.CalendarWeekRule.FirstDay, DayOfWeek.Monday);
            return weekOfYear;
        }

        public static string UrlEncode(string str)
        {
            StringBuilder sb = new StringBuilder();
            byte[] byStr = System.Text.Encoding.UTF8.GetBytes(str);
            for (int i = 0; i < byStr.Length; i++)
            {
                // Every byte is escaped in lowercase hex, even plain letters, so "A" becomes
                // "%41".
                sb.Append(@"%" + Convert.ToString(byStr[i], 16).PadLeft(2, '0'));
            }

            return (sb.ToString());
        }

        public static bool CompareArray(byte[] bt1, byte[] bt2)
        {
            int count1 = bt1.Length;
            int count2 = bt2.Length;
            if (count1 != count2)
            {
                return false;
            }
            else
            {
                for (int i = 0; i < count1; i++)
                {
                    if (bt1[i] != bt2[i])
                        return false;
                }
                return true;
            }
        }
    }
}
