namespace NORNEZA.Infrastructure.Api
{
    /// <summary>
    /// 微信Token
    /// </summary>
    public class WeixinToken
    {
    }
}
