/*
 * Reads the caller's source file name and line number from a stack trace that skips the helper's
 * own frame. Without debug symbols the line is 0 and the file name is null.
 */
using System.Diagnostics;

namespace NORNEZA.Infrastructure.Core
{
  public static class LogHelper
    {
        /// <summary>
        /// 获取当前错误行数
        /// </summary>
        public static int GetLineNum()
        {
            var st = new StackTrace(1, true);//当前堆栈信息
            return st.GetFrame(0).GetFileLineNumber();
        }
        /// <summary>
        /// 获取 完整文件路径
        /// </summary>
        public static string GetCurSourceFileName()
        {
            var st = new StackTrace(1, true);//当前堆栈信息
            return st.GetFrame(0).GetFileName();
        }
    }
}
