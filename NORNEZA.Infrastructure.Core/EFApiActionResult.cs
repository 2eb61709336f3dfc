using Microsoft.AspNetCore.Mvc;
using System.Collections.Generic;

namespace NORNEZA.Infrastructure.Core
{
    /// <summary>
    /// api action 返回结果
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public class EFApiActionResult<T>
    {
        /// <summary>
        /// Messages starts as an empty list, so AddRange calls on it never hit null.
        /// </summary>
        public EFApiActionResult()
        {
            Messages = new List<EFApiActionMessage>();
        }
        /// <summary>
        /// 是否错误
        /// </summary>
        public bool IsError { get; set; }
        /// <summary>
        /// 数据
        /// </summary>
        public T Data { get; set; }
        /// <summary>
        /// 消息列表
        /// </summary>
        public List<EFApiActionMessage> Messages { get; set; }

    }
}
