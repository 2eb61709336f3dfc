/*
 * Builds a tree of filter conditions, where each group holds an IsAnd flag, its own Rules and
 * nested child Groups. The parameterless constructor creates an AND group, and both constructors
 * start with empty collections.
 */
using System.Collections.Generic;

namespace NORNEZA.Infrastructure.Core
{
    /// <summary>
    /// 过滤规则组
    /// </summary>
    public class FilterGroup
    {
        public FilterGroup() : this(true)
        {
        }

        public FilterGroup(bool isAnd)
        {
            IsAnd = isAnd;
            Rules = new List<FilterRule>();
            Groups = new List<FilterGroup>();
        }

        public bool IsAnd { get; set; }

        public ICollection<FilterRule> Rules { get; set; }

        public ICollection<FilterGroup> Groups { get; set; }
    }
}
