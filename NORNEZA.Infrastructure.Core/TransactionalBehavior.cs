using Microsoft.EntityFrameworkCore;

namespace NORNEZA.Infrastructure.Core
{
    /// <summary>
    /// 事物
    /// </summary>
    public enum TransactionalBehavior
    {
        /// <summary>
        /// Do not ensure a transaction.
        /// </summary>
        DoNotEnsureTransaction = 0,
        /// <summary>
        /// Ensure a transaction.
        /// </summary>
        EnsureTransaction
    }
}
