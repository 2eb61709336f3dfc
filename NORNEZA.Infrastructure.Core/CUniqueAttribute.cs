/*
 * Carries three settings for a property: a display text, an organisation-check flag and an
 * empty-string-check flag. All three are fixed at construction and exposed read-only, and every
 * shorter constructor chains down to the three-argument one.
 */
using System;

namespace NORNEZA.Infrastructure.Core
{
    /// <summary>
    /// 必须标记到实体属性
    /// </summary>
    [AttributeUsage(AttributeTargets.Property, Inherited = true)]
    public class CUniqueAttribute : Attribute
    {
        /// <summary>
        /// displayName 字段显示文本
        /// </summary>
        public string DisplayName
        {
            get { return _displayName; }
        }
        /// <summary>
        /// isCheckOrg 是否检查部门
        /// </summary>
        public bool IsCheckOrg
        {
            get { return _isCheckOrg; }
        }

        /// <summary>
        /// isCheckEmpty 是否检查空字符串
        /// </summary>
        public bool IsCheckEmpty
        {
            get { return _isCheckEmpty; }
        }

        /// <summary>
        /// The chain runs () → ("") → ("", false) → ("", false, true), so the text is empty, the
        /// org check is off and the empty check is on.
        /// </summary>
        public CUniqueAttribute()
            : this(string.Empty)
        { }

        /// <summary>
        /// Only the org flag is given, so the display text is empty and empty-string checking stays
        /// true.
        /// </summary>
        public CUniqueAttribute(bool isCheckOrg)
            : this(string.Empty, isCheckOrg)
        { }

        public CUniqueAttribute(string displayName)
            : this(displayName,false)
        { }

        public CUniqueAttribute(string displayName, bool isCheckOrg)
            : this(displayName, isCheckOrg, true)
        { }

        private string _displayName = string.Empty;
        private bool _isCheckOrg = false;
        private bool _isCheckEmpty = true;
        public CUniqueAttribute(string displayName, bool isCheckOrg, bool isCheckEmpty)
        {
            this._displayName = displayName;
            this._isCheckOrg = isCheckOrg;
            this._isCheckEmpty = isCheckEmpty;
        }
    }
}
