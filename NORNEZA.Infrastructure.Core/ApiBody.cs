using System.Collections.Generic;

namespace NORNEZA.Infrastructure.Core
{
    /// <summary>
    /// 调用其他服务接口的请求内容
    /// </summary>
    public class ApiBody
    {
        /// <summary>
        /// HeadParams starts as an empty dictionary, so headers can be added without a null check.
        /// </summary>
        public ApiBody()
        {
            HeadParams = new Dictionary<string, string>();
        }

        /// <summary>
        /// 请求类型
        /// </summary>
        public SendType SendType { get; set; }
        /// <summary>
        /// 接口地址
        /// </summary>
        public string ApiUrl { get; set; }
        /// <summary>
        /// 以JSON发送的请求体
        /// </summary>
        public object SendObj { get; set; }
        /// <summary>
        /// 用户凭证，以 Token 头发送
        /// </summary>
        public string Token { get; set; }
        /// <summary>
        /// 是否解析Result：为 true 时返回结果的 Data 是JSON文本，再解析为目标类型
        /// </summary>
        public bool ResolvingResult { get; set; }
        /// <summary>
        /// head参数
        /// </summary>
        public IDictionary<string, string> HeadParams { get; set; }
        /// <summary>
        /// 查询字符串参数
        /// </summary>
        public IDictionary<string, object> Params { get; set; }
    }
}
