/*
 * Pairs a property name with its runtime type in a plain settable record.
 */
using System;

namespace NORNEZA.Infrastructure.EF
{
    public class DbsetProperty
    {
        public Type PropertyType { set; get; }

        public string PropertyName { set; get; }
    }
}
