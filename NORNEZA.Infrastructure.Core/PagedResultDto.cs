using System.Linq;

namespace NORNEZA.Infrastructure.Core
{
    /// <summary>
    /// Entity Framework实现的分页数据
    /// </summary>
    public class PagedResultDto<T> where T : class
    {
        /// <summary>
        /// 默认构造函数
        /// </summary>
        public PagedResultDto()
        {
        }

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="totalCount"></param>
        /// <param name="items"></param>
        public PagedResultDto(int totalCount, IQueryable<T> items)
        {
            // Takes an IQueryable but keeps it as an IEnumerable. It is not run here.
            TotalCount = totalCount;
            Items = items;
        }

        /// <summary>
        /// 总数
        /// </summary>
        public int TotalCount { get; set; }

        /// <summary>
        /// 数据集
        /// </summary>
        public System.Collections.Generic.IEnumerable<T> Items { get; set; }
    }
}
