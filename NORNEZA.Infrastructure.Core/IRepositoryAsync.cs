/*
 * Declares an asynchronous repository for EntityBase<TKey> entities covering add, delete, update,
 * key or predicate lookup, count and existence checks, each returning a Task. The in modifier on
 * TKey is allowed because TKey appears only as a parameter type.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Threading.Tasks;

namespace NORNEZA.Infrastructure.Core
{
    public interface IRepositoryAsync<TEntity, in TKey> where TEntity : EntityBase<TKey>
    {
        Task<int> AddAsync(TEntity entity);

        Task<int> AddAsync(IEnumerable<TEntity> entities);

        Task<int> DeleteAsync(TEntity entity);

        Task<int> DeleteAsync(TKey key);

        Task<int> DeleteAsync(Expression<Func<TEntity, bool>> predicate);

        Task<int> DeleteAsync(IEnumerable<TEntity> entities);

        Task<int> UpdateAsync(TEntity entity);

        Task<int> UpdateAsync(IEnumerable<TEntity> entities);

        Task<int> UpdateAsync(
            Expression<Func<TEntity, bool>> predicate,
            Expression<Func<TEntity, TEntity>> updateExpression);

        Task<TEntity> GetByKeyAsync(TKey key);

        Task<TEntity> GetAsync(Expression<Func<TEntity, bool>> predicate);

        Task<int> CountAsync();

        /// <summary>
        /// CountAsync() binds to the parameterless overload; this one is reached only with an
        /// argument.
        /// </summary>
        Task<int> CountAsync(Expression<Func<TEntity, bool>> predicate = null);

        Task<bool> ExistsAsync(Expression<Func<TEntity, bool>> predicate);
    }
}
