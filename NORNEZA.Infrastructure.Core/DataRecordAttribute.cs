/*
 * Marks a class with a DataDirection value. Several can be stacked on one class, but subclasses do
 * not inherit them.
 */
using NORNEZA.Infrastructure.Utility;
using System;

namespace NORNEZA.Infrastructure.Core
{
    /// <summary>
    /// 数据监听记录
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = false, AllowMultiple = true)]
    public sealed  class DataRecordAttribute : Attribute
    {
        public DataRecordAttribute(DataDirection direction)
        {
            Direction = direction;
        }

        public DataDirection Direction { get; set; }
    }
}
