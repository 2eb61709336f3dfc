/*
 * Result envelope for one page of items. Data holds the page, TotalCount the overall count, and
 * DynamicData any untyped payload. IsSuccessful starts as true. The four-argument constructor sets
 * data, count, flag and error text together, defaulting to success with an empty error message.
 */
using System.Collections.Generic;

namespace NORNEZA.Infrastructure.Core
{
    /// <summary>
    /// 分页数据结果集
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public class PagedActionResult<T>
    {
        private bool _isSuccessful = true;
        public bool IsSuccessful { get => _isSuccessful; set => _isSuccessful = value; }
        public IEnumerable<T> Data { get; set; }
        public object DynamicData { get; set; }
        public int TotalCount { get; set; }

        public string ErrorMessage { get; set; }
        public EFMessageType MessageType { get; set; }
        public string Code { get; set; }

        /// <summary>
        /// Callers pass the full match count as totalCount, separately from the items in data, so a
        /// client can work out the number of pages.
        /// </summary>
        public PagedActionResult(IEnumerable<T> data, int totalCount, bool result = true, string errMsg = "")
        {
            Data = data;
            TotalCount = totalCount;
            IsSuccessful = result;
            ErrorMessage = errMsg;
        }

        public PagedActionResult()
        {
        }
    }
}
