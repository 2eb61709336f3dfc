/*
 * Builds Expression<Func<T, bool>> predicates from FilterRule and FilterGroup trees and joins
 * existing predicates with And or Or. BuildGroup recurses through a group and shares one parameter
 * across all its rules, and it drops parts that yield null. BuildRule walks a dotted property path
 * and picks the comparison, with ChangeType converting the rule value to the property's type.
 * Combine merges two lambdas by rewriting the right one's parameter onto the left one's.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace NORNEZA.Infrastructure.Core
{
    /// <summary>
    /// 条件表达式扩展：And/Or 合并条件，BuildExpression 把过滤规则转换为条件表达式
    /// </summary>
    public static class ExpressionExtensions
    {
        public static Expression<Func<T, bool>> And<T>(this Expression<Func<T, bool>> left, Expression<Func<T, bool>> right)
        {
            // If either side is null, the other is returned unchanged.
            return Combine(left, right, Expression.AndAlso);
        }

        public static Expression<Func<T, bool>> Or<T>(this Expression<Func<T, bool>> left, Expression<Func<T, bool>> right)
        {
            return Combine(left, right, Expression.OrElse);
        }

        /// <summary>
        /// 单个规则的条件；字段不存在时条件恒为真
        /// </summary>
        public static Expression<Func<T, bool>> BuildExpression<T>(this FilterRule rule)
        {
            // One parameter object must serve the whole body, or the lambda would refer to an
            // unbound parameter.
            var parameter = Expression.Parameter(typeof(T), "t");
            return ToLambda<T>(BuildRule(parameter, rule), parameter);
        }

        /// <summary>
        /// 规则组的条件：IsAnd 为 true 时各规则和子组以 And 连接，否则以 Or 连接；空组条件恒为真
        /// </summary>
        public static Expression<Func<T, bool>> BuildExpression<T>(this FilterGroup group)
        {
            var parameter = Expression.Parameter(typeof(T), "t");
            return ToLambda<T>(BuildGroup(parameter, group), parameter);
        }

        public static Expression<Func<T, bool>> BuildExpression<T>(this BaseFilter filter, IUnitOfWork unitOfWork)
        {
            return filter.FilterGroup.BuildExpression<T>();
        }

        private static Expression<Func<T, bool>> ToLambda<T>(Expression body, ParameterExpression parameter)
        {
            // A null body means no usable rule, for example only unknown fields, so the predicate
            // becomes t => true.
            return Expression.Lambda<Func<T, bool>>(body ?? Expression.Constant(true), parameter);
        }

        private static Expression<Func<T, bool>> Combine<T>(Expression<Func<T, bool>> left, Expression<Func<T, bool>> right,
            Func<Expression, Expression, BinaryExpression> merge)
        {
            if (left == null)
                return right;
            if (right == null)
                return left;
            // The right lambda has its own parameter object, so without this rewrite the merged
            // body would use a parameter the lambda doesn't declare and would fail when compiled
            // or translated.
            var rightBody = new ParameterReplacer(right.Parameters[0], left.Parameters[0]).Visit(right.Body);
            return Expression.Lambda<Func<T, bool>>(merge(left.Body, rightBody), left.Parameters);
        }

        private static Expression BuildGroup(ParameterExpression parameter, FilterGroup group)
        {
            if (group == null)
                return null;
            // Rules come first, then subgroups. A null part, such as an unknown field, is dropped,
            // so with Or and rules A and unknown the result is just A.
            var parts = group.Rules.Select(t => BuildRule(parameter, t))
                .Concat(group.Groups.Select(t => BuildGroup(parameter, t)))
                .Where(t => t != null).ToList();
            if (!parts.Any())
                return null;
            // Aggregate folds from the left: a, b, c become (a && b) && c.
            return parts.Aggregate((a, b) => group.IsAnd ? Expression.AndAlso(a, b) : Expression.OrElse(a, b));
        }

        private static Expression BuildRule(ParameterExpression parameter, FilterRule rule)
        {
            if (rule == null || string.IsNullOrEmpty(rule.Field))
                return null;
            Expression member = parameter;
            // "Nav_A.FIELD" becomes t.Nav_A.FIELD. Each step tries an exact name first, then a
            // case-insensitive one, and any missing step drops the whole rule.
            foreach (var name in rule.Field.Split('.'))
            {
                var properties = member.Type.GetProperties(BindingFlags.Public | BindingFlags.Instance);
                var property = properties.FirstOrDefault(t => t.Name == name)
                    ?? properties.FirstOrDefault(t => string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase));
                if (property == null)
                    return null;
                member = Expression.Property(member, property);
            }

            switch (rule.Operate)
            {
                case FilterOperate.StartsWith:
                case FilterOperate.EndsWith:
                case FilterOperate.Contains:
                    // A non-string property is compared through ToString(). The enum name is used
                    // as the method name, so it must match the string methods StartsWith, EndsWith
                    // and Contains.
                    var text = member.Type == typeof(string) ? member : Expression.Call(member, "ToString", null);
                    return Expression.Call(text, rule.Operate.ToString(), null, Expression.Constant(LibUtils.ToString(rule.Value)));
            }

            // The constant is typed as the property type, so a nullable property is compared with
            // a value of the same nullable type.
            var value = Expression.Constant(ChangeType(rule.Value, member.Type), member.Type);
            var left = member;
            Expression right = value;
            // Strings have no < or > operator in expression trees, so ordering uses string.Compare
            // against 0. For example, GreaterThan "B" becomes string.Compare(t.Name, "B") > 0.
            if (member.Type == typeof(string) && rule.Operate != FilterOperate.Equal && rule.Operate != FilterOperate.NotEqual)
            {
                left = Expression.Call(typeof(string).GetMethod("Compare", new[] { typeof(string), typeof(string) }), member, value);
                right = Expression.Constant(0);
            }
            switch (rule.Operate)
            {
                case FilterOperate.NotEqual:
                    return Expression.NotEqual(left, right);
                case FilterOperate.LessThan:
                    return Expression.LessThan(left, right);
                case FilterOperate.LessThanOrEqual:
                    return Expression.LessThanOrEqual(left, right);
                case FilterOperate.GreaterThan:
                    return Expression.GreaterThan(left, right);
                case FilterOperate.GreaterThanOrEqual:
                    return Expression.GreaterThanOrEqual(left, right);
                // Covers Equal and any operate not listed above.
                default:
                    return Expression.Equal(left, right);
            }
        }

        /// <summary>
        /// Converts a rule value (a typed value, text, StringValues or a JSON value) to the
        /// property's type. Null, and empty text for a nullable property, give null.
        /// </summary>
        private static object ChangeType(object value, Type type)
        {
            if (value == null)
                return null;
            var target = Nullable.GetUnderlyingType(type) ?? type;
            // A value already of the target type, including a string for a string property, is
            // returned as is.
            if (target.IsInstanceOfType(value))
                return value;
            var text = value.ToString();
            // For example, "" for an int? property gives null, while "" for an int property
            // reaches Convert and throws a FormatException.
            if (text.Length == 0 && target != type)
                return null;
            // Guid is not IConvertible, so it needs its own parse.
            if (target == typeof(Guid))
                return Guid.Parse(text);
            // Matches enum names without regard to case; numeric text is accepted too.
            if (target.IsEnum)
                return Enum.Parse(target, text, true);
            // With the invariant culture, "1.5" parses the same on any server culture.
            return Convert.ChangeType(text, target, CultureInfo.InvariantCulture);
        }

        private class ParameterReplacer : ExpressionVisitor
        {
            private readonly ParameterExpression _from;
            private readonly ParameterExpression _to;

            public ParameterReplacer(ParameterExpression from, ParameterExpression to)
            {
                _from = from;
                _to = to;
            }

            protected override Expression VisitParameter(ParameterExpression node)
            {
                // Only the one parameter object is swapped; all other nodes are visited as usual.
                return node == _from ? _to : base.VisitParameter(node);
            }
        }
    }
}
