namespace NORNEZA.Infrastructure.Core
{
    /// <summary>
    /// api action 返回消息
    /// </summary>
    public class EFApiActionMessage
    {
        /// <summary>
        /// 消息编码
        /// </summary>
        public string Code { get; set; }
        /// <summary>
        /// 消息类型
        /// </summary>
        public EFMessageType MessageType { get; set; }
        /// <summary>
        /// 消息内容
        /// </summary>
        public string Message { get; set; }
    }
}
