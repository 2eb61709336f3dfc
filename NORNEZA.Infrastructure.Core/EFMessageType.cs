namespace NORNEZA.Infrastructure.Core
{
    /// <summary>
    /// 操作消息
    /// </summary>
    public enum EFMessageType
    {

        /// <summary>
        /// 异常消息
        /// </summary>
        Error,
        /// <summary>
        /// 警告消息
        /// </summary>
        Warning,
        /// <summary>
        /// 提示消息
        /// </summary>
        Info,
    }
}
