/*
 * Reads member values through Newtonsoft's ExpressionValueProvider. When a read returns null, it
 * substitutes a zero default chosen by the member's type after GetUnNullableType. Only decimal,
 * int, byte, bool and double receive a substitute; every other type stays null.
 * JsonContractResolver installs this provider for all members.
 */
using Newtonsoft.Json.Serialization;
using System;
using System.Linq.Expressions;
using System.Reflection;

namespace NORNEZA.Infrastructure.Core
{
    public class JsonExpressionValueProvider : ExpressionValueProvider, IValueProvider
    {
        private readonly MemberInfo _memberInfo;

        public JsonExpressionValueProvider(MemberInfo memberInfo) : base(memberInfo)
        {
            _memberInfo = memberInfo;
        }

        /// <summary>
        /// Returns a boxed zero of exactly the requested type, such as 0M for decimal or (byte)0
        /// for byte, so the boxed value matches the member type. Any other type yields null. The
        /// method is virtual, so more types can be added in a subclass.
        /// </summary>
        protected virtual object GetValueByType(System.Type type)
        {
            object result = null;
            if (type == typeof(decimal))
                result = 0M;
            else if (type == typeof(int))
                result = 0;
            else if (type == typeof(byte))
                result = (byte)0;
            else if (type == typeof(bool))
                result = false;
            else if (type == typeof(double))
                result = 0.0;
            return result;
        }

        /// <summary>
        /// Hides the base GetValue with new instead of overriding it. Because the class lists
        /// IValueProvider again in its declaration, calls made through the interface are mapped to
        /// this method.
        /// </summary>
        public new object GetValue(object target)
        {
            object value = base.GetValue(target);
            if (value == null)
            {
                System.Type type = null;
                PropertyInfo propertyinfo = _memberInfo as PropertyInfo;
                // A PropertyInfo and a FieldInfo cannot both match, so at most one of these two
                // branches sets the type.
                if (propertyinfo != null) { type = propertyinfo.PropertyType.GetUnNullableType(); }

                FieldInfo fieldinfo = _memberInfo as FieldInfo;
                if (fieldinfo != null) { type = fieldinfo.FieldType.GetUnNullableType(); }

                // For member kinds other than property or field, type stays null and the null
                // value is returned unchanged.
                if (type != null)
                    value = this.GetValueByType(type);
            }
            return value;
        }
    }
}
