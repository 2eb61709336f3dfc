/*
 * Stores a list of integer rule types and a state-check flag for a property, both fixed by the
 * constructor. The params-only constructor sets the flag to true.
 */
using System;

namespace NORNEZA.Infrastructure.Core
{
    /// <summary>
    /// 必须标记到实体属性
    /// </summary>
    [AttributeUsage(AttributeTargets.Property, Inherited = true)]
    public class CodeRuleAttribute : Attribute
    {
        /// <summary>
        /// 构造函数 默认按有效数据编码规则验证
        /// </summary>
        public CodeRuleAttribute(params int[] codeRuleTypes)
            : this(true, codeRuleTypes)
        {
        }

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="isCheckState">依据数据状态 验证</param>
        /// <param name="codeRuleTypes">对标记属性实体类进行的编码规则验证类型</param>
        public CodeRuleAttribute(bool isCheckState, params int[] codeRuleTypes)
        {
            this._isCheckState = isCheckState;
            // The array reference is kept as passed, not copied. With no params arguments it is an
            // empty array, and an explicit null stays null.
            this._codeRuleTypes = codeRuleTypes;
        }

        /// <summary>
        /// 编码规则验证类型
        /// </summary>
        public int[] CodeRuleTypes
        {
            get { return _codeRuleTypes; }
        }

        /// <summary>
        /// 依据数据状态 验证？
        /// </summary>
        public bool IsCheckState
        {
            get { return _isCheckState; }
        }

        private int[] _codeRuleTypes = null;
        private bool _isCheckState = true;
    }
}
