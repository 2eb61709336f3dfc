/*
 * Exception type that carries only a message.
 */
using System;

namespace NORNEZA.Infrastructure.Core
{
    /// <summary>
    /// 领域异常：数据保存等业务规则失败时抛出
    /// </summary>
    public class DomainException : Exception
    {
        public DomainException(string message) : base(message) { }
    }
}
