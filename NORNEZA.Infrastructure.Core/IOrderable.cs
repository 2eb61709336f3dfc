/*
 * Chainable sort builder: Asc, ThenAsc, Desc and ThenDesc each take a key-selector expression and
 * return the builder; Queryable exposes an IQueryable<T>.
 */
using System;
using System.Linq.Expressions;

namespace NORNEZA.Infrastructure.Core
{
    /// <summary>
    /// EF排序类
    /// </summary>
    public interface IOrderable<T>
    {
        IOrderable<T> Asc<TKey>(Expression<Func<T, TKey>> keySelector);

        IOrderable<T> ThenAsc<TKey>(Expression<Func<T, TKey>> keySelector);

        IOrderable<T> Desc<TKey>(Expression<Func<T, TKey>> keySelector);

        IOrderable<T> ThenDesc<TKey>(Expression<Func<T, TKey>> keySelector);

        System.Linq.IQueryable<T> Queryable { get; }
    }
}
