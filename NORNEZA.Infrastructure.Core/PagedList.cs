/*
 * A List holding one page of items, with the page number, page size and total count copied from
 * the constructor. TotalCount is taken as given, not counted from the list; page 2 of size 10 with
 * a total of 25 holds 10 items.
 */
using System.Collections.Generic;

namespace NORNEZA.Infrastructure.Core
{
    /// <summary>
    /// 分页列表：一页数据及其页码、每页条数和总条数
    /// </summary>
    public class PagedList<T> : List<T>
    {
        public PagedList(List<T> list, int pageIndex, int pageSize, int totalCount) : base(list)
        {
            PageIndex = pageIndex;
            PageSize = pageSize;
            TotalCount = totalCount;
        }

        public int PageIndex { get; }

        public int PageSize { get; }

        public int TotalCount { get; }
    }
}
