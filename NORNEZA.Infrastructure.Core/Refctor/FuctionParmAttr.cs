using System;
using System.Collections.Generic;

namespace NORNEZA.Infrastructure.Core.Refctor
{
    /// <summary>
    /// Describes a method marked with FuctionDescAttribute; ID is left unset by ReflectHelper.
    /// </summary>
    public class FuctionAttrDesc
    {
        public Guid ID { get; set; }
        /// <summary>
        /// 函数名称
        /// </summary>
        public string FuncName { get; set; }
        /// <summary>
        /// 函数属性描述
        /// </summary>
        public string AttrName { get; set; }

        /// <summary>
        /// 参数
        /// </summary>
        public List<ParmaterModel> Parmaters { get; set; }
    }


    /// <summary>
    /// One parameter of a described method; ParmaterAttr stays null when the attribute gives fewer
    /// descriptions.
    /// </summary>
    public class ParmaterModel
    {
        public Guid ID { get; set; }
        /// <summary>
        /// 参数名
        /// </summary>
        public string ParmaterName { get; set; }
        /// <summary>
        /// 参数类型
        /// </summary>
        public string ParmaterType { get; set; }
        /// <summary>
        /// 参数Attr
        /// </summary>
        public string ParmaterAttr { get; set; }
    }
}
