namespace NORNEZA.Infrastructure.Core
{
    /// <summary>
    /// Each member carries an OperateCode text code. Codes and numbers must stay unique, because
    /// filters may be matched by either one.
    /// </summary>
    public enum FilterOperate
    {
        /// <summary>
        /// 等于
        /// </summary>
        [OperateCode("equal")]
        Equal = 1,
        /// <summary>
        /// 不等于
        /// </summary>
        [OperateCode("notequal")]
        NotEqual = 2,
        /// <summary>
        /// 小于
        /// </summary>
        [OperateCode("less")]
        LessThan = 3,
        /// <summary>
        /// 小于等于
        /// </summary>
        [OperateCode("lessorequal")]
        LessThanOrEqual = 4,
        /// <summary>
        /// 大于
        /// </summary>
        [OperateCode("greater")]
        GreaterThan = 5,
        /// <summary>
        /// 大于等于
        /// </summary>
        [OperateCode("greaterorequal")]
        GreaterThanOrEqual = 6,
        /// <summary>
        /// 左包含
        /// </summary>
        [OperateCode("startwith")]
        StartsWith = 7,
        /// <summary>
        /// 右包含
        /// </summary>
        [OperateCode("endwith")]
        EndsWith = 8,
        /// <summary>
        /// 包含
        /// </summary>
        [OperateCode("contains")]
        Contains = 9
    }
}
