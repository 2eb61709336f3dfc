/*
 * Runs the action on every item in order, enumerating the source at once; a null source throws as
 * soon as the loop starts.
 */
using System;
using System.Collections.Generic;

namespace NORNEZA.Infrastructure.Core
{
    public static class LinqExtensions
    {
        public static void ForEach<T>(this IEnumerable<T> source, Action<T> action)
        {
            foreach (var item in source)
            {
                action(item);
            }
        }
    }
}
