/*
 * Collects API messages in a list, then copies them into an EFApiActionResult and marks that
 * result as an error when any of its messages has the Error type. Every Add overload takes a lock
 * on the list while appending.
 */
using System.Collections.Generic;
using System.Linq;

namespace NORNEZA.Infrastructure.Core
{
    public class LibMessageManager : ILibMessageManager
    {
        private readonly List<EFApiActionMessage> _messages = new List<EFApiActionMessage>();
        public void AddMessage(EFMessageType type, string message)
        {
            // This overload records the message with an empty code rather than a null one.
            AddMessage(type, string.Empty, message);
        }

        public void AddMessage(EFMessageType type, string code, string message)
        {
            lock (_messages)
            {
                _messages.Add(new EFApiActionMessage { Code = code, MessageType = type, Message = message });
            }
        }

        public void AddMessage(EFApiActionMessage message)
        {
            lock (_messages)
            {
                _messages.Add(message);
            }
        }

        /// <summary>
        /// 存储provider缓存的消息
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="ret"></param>
        public void StoreMessage<T>(EFApiActionResult<T> ret)
        {
            if (ret == null)
                return;

            // When no messages have been collected, ret is left untouched, including its IsError
            // flag.
            if (_messages == null || !_messages.Any())
                return;

            // The collected messages are appended, not moved, so calling StoreMessage twice adds
            // the same messages to the result again.
            ret.Messages.AddRange(_messages);
            // The check covers the whole list after appending, so an Error message already in ret
            // also sets IsError, but only when this manager had messages to add.
            if (ret.Messages.Any(t => t.MessageType == EFMessageType.Error))
                ret.IsError = true;
        }
    }
}
