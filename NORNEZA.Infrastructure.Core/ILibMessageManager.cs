/*
 * Message collection contract: AddMessage takes type and text, type, code and text, or a built
 * message; StoreMessage takes a generic action result.
 */
namespace NORNEZA.Infrastructure.Core
{
    /// <summary>
    /// 函数库消息管理
    /// </summary>
    public interface ILibMessageManager
    {
        void AddMessage(EFMessageType type, string message);

        void AddMessage(EFMessageType type, string code, string message);

        void AddMessage(EFApiActionMessage message);

        void StoreMessage<T>(EFApiActionResult<T> ret);
    }
}
