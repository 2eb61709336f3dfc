/*
 * One filter condition: a property path, a value and an operator. ExpressionExtensions converts
 * the value to the property's type when it builds the predicate. Operate is Equal unless the
 * three-argument constructor or the setter changes it.
 */
namespace NORNEZA.Infrastructure.Core
{
    /// <summary>
    /// 过滤规则：字段（可为 "Nav_A.FIELD" 形式的路径）、值和操作符，操作符默认为等于
    /// </summary>
    public class FilterRule
    {
        public FilterRule()
        {
            Operate = FilterOperate.Equal;
        }

        public FilterRule(string field, object value) : this(field, value, FilterOperate.Equal)
        {
        }

        public FilterRule(string field, object value, FilterOperate operate)
        {
            Field = field;
            Value = value;
            Operate = operate;
        }

        public string Field { get; set; }

        public object Value { get; set; }

        public FilterOperate Operate { get; set; }
    }
}
