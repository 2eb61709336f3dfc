/*
 * Wraps a query and replaces it with each sort call, returning itself so calls can chain. Asc and
 * Desc start a new primary ordering. ThenAsc and ThenDesc extend it, so they must follow one of
 * those. For example, Asc(t => t.A).ThenDesc(t => t.B) sorts by A, then by B descending.
 */
using System;
using System.Linq;
using System.Linq.Expressions;

namespace NORNEZA.Infrastructure.Core
{
    /// <summary>
    /// IOrderable 的实现：在 Queryable 上依次叠加排序
    /// </summary>
    public class Orderable<T> : IOrderable<T>
    {
        private IQueryable<T> _queryable;

        public Orderable(IQueryable<T> queryable)
        {
            _queryable = queryable;
        }

        public IQueryable<T> Queryable
        {
            get { return _queryable; }
        }

        public IOrderable<T> Asc<TKey>(Expression<Func<T, TKey>> keySelector)
        {
            _queryable = _queryable.OrderBy(keySelector);
            return this;
        }

        public IOrderable<T> ThenAsc<TKey>(Expression<Func<T, TKey>> keySelector)
        {
            // The cast expects the query built by an earlier Asc or Desc.
            _queryable = ((IOrderedQueryable<T>)_queryable).ThenBy(keySelector);
            return this;
        }

        public IOrderable<T> Desc<TKey>(Expression<Func<T, TKey>> keySelector)
        {
            _queryable = _queryable.OrderByDescending(keySelector);
            return this;
        }

        public IOrderable<T> ThenDesc<TKey>(Expression<Func<T, TKey>> keySelector)
        {
            _queryable = ((IOrderedQueryable<T>)_queryable).ThenByDescending(keySelector);
            return this;
        }
    }
}
