/*
 * Numbers WebSocket client kinds 0 to 2, with 默认 set apart at 99.
 */
namespace NORNEZA.Infrastructure.Api
{
    public enum WebSocketClientTypeEnum
    {
        WEB后台 = 0,
        客户端 = 1,
        APP = 2,
        默认 = 99,
    }
}
