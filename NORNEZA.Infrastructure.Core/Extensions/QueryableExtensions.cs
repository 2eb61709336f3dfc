using System.Collections.Concurrent;
using System.Linq;
using System.Linq.Expressions;

namespace NORNEZA.Infrastructure.Core.Extensions
{
    public static class QueryableExtensions
    {
        /// <summary>
        /// Sorts by a property named in text. An empty name or one that does not match a property
        /// of T throws.
        /// </summary>
        public static IQueryable<T> OrderByName<T>(this IQueryable<T> queryable, string propertyName, bool desc = false)
        {
            return QueryableHelper<T>.OrderBy(queryable, propertyName, desc);
        }

        private static class QueryableHelper<T>
        {
            /// <summary>
            /// Built lambdas are cached per T and keyed by the property name, so each name is
            /// reflected only once per entity type. Concurrent first calls may build the same
            /// lambda twice; the dictionary stays consistent.
            /// </summary>
            private static ConcurrentDictionary<string, LambdaExpression> cache = new ConcurrentDictionary<string, LambdaExpression>();
            public static IQueryable<T> OrderBy(IQueryable<T> queryable, string propertyName, bool desc)
            {
                // Held as dynamic so that Queryable.OrderBy binds at runtime to the property's
                // real type. A typed overload would need TKey to be known at compile time.
                dynamic keySelector = GetLambdaExpression(propertyName);
                return desc
                    ? Queryable.OrderByDescending(queryable, keySelector)
                    : Queryable.OrderBy(queryable, keySelector);
            }

            static LambdaExpression GetLambdaExpression(string propertyName)
            {
                if (cache.ContainsKey(propertyName))
                    return cache[propertyName];
                //<T, TProperty>((T p) => p.{propertyName})
                ParameterExpression parameterExpression = Expression.Parameter(typeof(T));
                // Expression.Property throws ArgumentException when T has no property of this
                // name, so unknown sort fields fail here before anything is cached.
                var propertyOrFieldExpression = Expression.Property(parameterExpression, propertyName);
                LambdaExpression lambdaExpression = Expression.Lambda(propertyOrFieldExpression, parameterExpression);
                cache[propertyName] = lambdaExpression;
                return lambdaExpression;
            }
        }
    }
}
