namespace NORNEZA.Infrastructure.Core
{
    /// <summary>
    /// 发送请求类型
    /// </summary>
    public enum SendType
    {
        /// <summary>
        /// GET请求
        /// </summary>
        Get = 0,
        /// <summary>
        /// POST请求
        /// </summary>
        Post = 1,
        /// <summary>
        /// PUT请求
        /// </summary>
        Put = 2,
        /// <summary>
        /// DELETE请求
        /// </summary>
        Delete = 3
    }
}
