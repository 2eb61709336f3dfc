/*
 * Routes error, warning and info messages to the ILibMessageManager resolved from the current
 * request's services, or throws them as CodeException. Overloads taking a code turn it into text
 * through GetMessage, which fetches a format from LibMessageFormatManager and fills its
 * placeholders with the arguments. Overloads taking plain text pass an empty code. Adding a
 * message outside a request throws, while StoreMessage quietly does nothing there.
 */
using System;
using System.Net.Http;
using Microsoft.AspNetCore.Http;
using NORNEZA.Infrastructure.Core;


namespace NORNEZA.Infrastructure.Api
{
    public static class LibMessageUtils
    {
        #region Message
        public static void AddError(string message)
        {

            AddMessage(EFMessageType.Error, string.Empty, message);
        }

        /// <summary>
        /// A single string argument binds to AddError(string message), not here, so AddError("E01")
        /// records E01 as literal text with an empty code; a code reaches this overload only with
        /// at least one extra argument.
        /// </summary>
        public static void AddError(string code,params object[] objs)
        {
            AddMessage(EFMessageType.Error, code, GetMessage(code, objs));
        }

        public static void AddWarning(string message)
        {
            AddMessage(EFMessageType.Warning, string.Empty, message);
        }

        public static void AddWarning( string code, params object[] objs)
        {
            AddMessage(EFMessageType.Warning, code,GetMessage(code, objs));
        }

        public static void AddInfo(string message)
        {
            AddMessage(EFMessageType.Info, string.Empty, message);
        }
        public static void AddInfo(string code, params object[] objs)
        {
            AddMessage(EFMessageType.Info, code, GetMessage(code, objs));
        }


        public static string GetMessage(string code, params object[] objs)
        {
            string msgFormat = LibMessageFormatManager.Instance.GetMessageFormat(code,"");
            // string.Format throws FormatException when the format names more placeholders than
            // there are arguments, for example {0} {1} with one argument.
            return string.Format(msgFormat, objs);
        }
        #endregion

        #region IProMessageManager

        #region Message
        public static void AddMessage(EFMessageType type, string message)
        {
            LibMessageUtils.AddMessage(type, string.Empty, message);
        }

        public static void ThrowError(string code, params object[] objs)
        {
            var msg = GetMessage(code, objs);
            throw new CodeException(code, msg);
        }

        public static void AddMessage(EFMessageType type, string code, string message)
        {
            var messageManager = GetMessageManager();
            // Null here covers three cases: no request context, no registered manager, or a
            // failure while resolving it. GetMessageManager hides which one happened.
            if (messageManager == null)
                throw new Exception("ILibMessageManager is null");
            messageManager.AddMessage(type, code, message);

        }

        public static void AddMessage(EFApiActionMessage message)
        {

            var messageManager = GetMessageManager();
            if (messageManager == null)
                throw new Exception("ILibMessageManager is null");
            messageManager.AddMessage(message);
        }
        public static void StoreMessage<T>(EFApiActionResult<T> ret)
        {

            var messageManager = GetMessageManager();
            if (messageManager == null)
                return;
            messageManager.StoreMessage<T>(ret);
        }

        private static ILibMessageManager GetMessageManager()
        {
            ILibMessageManager messageManager = null;
            // Any exception from reading the context or resolving the service is swallowed, so
            // callers only ever see a null manager.
            try
            {
                if (HttpContext.Current != null && HttpContext.Current.RequestServices != null)
                    messageManager = (ILibMessageManager)HttpContext.Current.RequestServices.GetService(typeof(ILibMessageManager));
            }
            catch
            {
            }

            return messageManager;
        }
        #endregion

        #endregion
    }
}
