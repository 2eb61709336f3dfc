/*
 * Builds a projection expression tree from a list of property names. Each name is read from a
 * TSource parameter and assigned to the property of the same name on a new TResult, which gives a
 * lambda usable in a query Select. The second helper walks a dotted property path one segment at a
 * time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace NORNEZA.Infrastructure.EF.Extensions
{
    public class IQueryableSelectorExtension
    {

        /// <summary>
        /// Example: columns ["NAME","CODE"] yields rec =&gt; new TResult { NAME = rec.NAME, CODE =
        /// rec.CODE }. An empty list yields new TResult() with no bindings. Any name missing on
        /// either type throws when the expression is built.
        /// </summary>
        public static Expression<Func<TSource, TResult>> CreateSelecter<TSource, TResult>(List<string> columns)
        {
            //先创建个参数表达式
            var param = Expression.Parameter(typeof(TSource), "rec");

            // Expression.New(Type) requires TResult to have a parameterless constructor.
            NewExpression newExpression = Expression.New(typeof(TResult));

            List<MemberBinding> memberBindings = new List<MemberBinding>();
            foreach (var column in columns)
            {
                var propertyInfo = typeof(TResult).GetProperty(column);

                MemberExpression memberExpression = Expression.Property(param, typeof(TSource).GetProperty(column));
                memberBindings.Add(Expression.Bind(propertyInfo, memberExpression));
            }

            Expression memberInitExpression = Expression.MemberInit(newExpression, memberBindings.ToArray());

            return Expression.Lambda<Func<TSource, TResult>>(memberInitExpression, param);
        }

        private static MemberAssignment GetPropertyLambdaExpression(ParameterExpression param, string field)
        {
            var segments = field.Split('.');
            Expression property = param;
            var propertyType = param.Type;

            // Segments with no matching property are skipped, so the walk continues from the last
            // matched property type.
            foreach (var pty in segments)
            {
                var propertyInfo = propertyType.GetProperty(pty);
                if (propertyInfo != null)
                {
                    propertyType = propertyInfo.PropertyType;
                    property = System.Linq.Expressions.Expression.MakeMemberAccess(property, propertyInfo);
                }              
            }

            return null;
        }
    }
}
