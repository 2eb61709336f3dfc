/*
 * Attaches one string, read back as FileName, to any kind of target. The empty-string default is
 * always overwritten by the constructor, so a null argument stays null.
 */
using System;
using System.Linq;

namespace NORNEZA.Infrastructure.Core
{
    [AttributeUsage(AttributeTargets.All, Inherited = true)]
    public class DataRuleFieldAttribute : Attribute
    {
        private string _fileName = "";

        public DataRuleFieldAttribute(string fileName)
        {
            this._fileName = fileName;
        }

        /// <summary>
        /// 导出关键字
        /// </summary>
        public string FileName
        {
            get
            {
                return _fileName;
            }
        }
    }
}
