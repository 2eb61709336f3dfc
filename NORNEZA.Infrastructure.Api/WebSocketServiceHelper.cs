/*
 * Runs a Fleck WebSocket server and keeps a static list of its open connections, each wrapped in a
 * WebSocketClientInfo. InitService wires the socket events: opening a connection adds a client,
 * and closing it removes the client. A message with the login type code fills in the client's
 * user, tenant and connection string before the caller's onMessage handler runs. SendToAll and
 * SendToUser copy the matching clients from the list under its lock and then send outside it.
 * GetDbConn resolves a tenant's connection string from a Redis cache, a remote API or the default
 * setting.
 */
using NORNEZA.Infrastructure.Api.Redis;
using NORNEZA.Infrastructure.Core;
using Fleck;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;

namespace NORNEZA.Infrastructure.Api
{
    /// <summary>
    /// websocket服务帮助类
    /// </summary>
    public static class WebSocketServiceHelper
    {
        /// <summary>
        /// Backing list for every open connection; it is created on first access through ClintInfos
        /// and serves as the lock object around reads and writes.
        /// </summary>
        private static List<WebSocketClientInfo> _clientInfos;
        public static List<WebSocketClientInfo> ClintInfos
        {
            get
            {
                if (_clientInfos == null)
                    _clientInfos = new List<WebSocketClientInfo>();

                return _clientInfos;
            }
        }

        /// <summary>
        /// 用户Id
        /// </summary>
        public static List<Guid> UserIds
        {
            // Lists only connections that have logged in, without removing duplicates. For
            // example, clients with user ids A, A and none give [A, A].
            get
            {
                lock (ClintInfos)
                    return (from t in ClintInfos where t.UserId.HasValue select t.UserId.Value).ToList();
            }
        }
        public static void InitService(int port, Func<WebSocketClientInfo, WebSocketResponseInfo> onOpen, Func<WebSocketClientInfo, WebSocketRequestInfo, WebSocketResponseInfo> onMessage, Action<Guid, WebSocketClientInfo> onClose)
        {
            FleckLog.Level = LogLevel.Debug;
            var allSockets = ClintInfos;
            var server = new WebSocketServer("ws://0.0.0.0:" + (port == 0 ? 8181 : port));
            server.Start(socket =>
            {
                socket.OnOpen = () =>
                {
                    // The client is added before onOpen runs, so the handler already sees it in
                    // the list; its user stays null until a login message arrives.
                    var clientInfo = new WebSocketClientInfo();
                    clientInfo.WebSocketConnection = socket;
                    // The list is shared with the send methods, so every use of it holds its lock.
                    lock (allSockets)
                        allSockets.Add(clientInfo);

                    if (onOpen != null)
                    {
                        var resInfo = onOpen(clientInfo);
                        // A null response sends nothing; otherwise the response is serialized to
                        // JSON and sent only to this socket.
                        if (resInfo != null)
                            socket.Send(JsonConvert.SerializeObject(resInfo));
                    }

                };
                socket.OnClose = () =>
                {

                    WebSocketClientInfo clientInfo;
                    lock (allSockets)
                    {
                        // Matched by reference to the Fleck connection; a socket with no entry
                        // yields null and is ignored.
                        clientInfo = allSockets.FirstOrDefault(t => t.WebSocketConnection == socket);
                        if (clientInfo != null)
                            allSockets.Remove(clientInfo);
                    }

                    // onClose receives a user id, so it is called only for connections that logged
                    // in; anonymous ones leave without a callback.
                    if (onClose != null && clientInfo != null && clientInfo.UserId != null)
                        onClose(clientInfo.UserId.Value, clientInfo);


                };

                socket.OnMessage = message =>
                {
                    WebSocketClientInfo clientInfo;
                    lock (allSockets)
                        clientInfo = allSockets.FirstOrDefault(t => t.WebSocketConnection == socket);
                    if (clientInfo != null)
                    {
                        try
                        {
                            // Bad JSON, a failing connection lookup or an exception from onMessage
                            // is caught below and only written to the console, and the connection
                            // stays open.
                            var requestInfo = JsonConvert.DeserializeObject<WebSocketRequestInfo>(message);
                            if (requestInfo != null)
                            {
                                // Case-insensitive, so "p0001" also counts. Data holds a JSON
                                // string nested inside the outer message, which is why it is
                                // deserialized a second time.
                                if (string.Compare(requestInfo.TypeCode, "P0001", true) == 0)
                                {
                                    if (!string.IsNullOrEmpty(requestInfo.Data))
                                    {
                                        var requestLoginInfo = JsonConvert.DeserializeObject<WebSocketRequestLoginInfo>(requestInfo.Data);
                                        if (requestLoginInfo != null)
                                        {
                                            clientInfo.Tenant = requestLoginInfo.Tenant;
                                            // A second login on the same connection overwrites
                                            // these values, so later SendToUser calls reach it
                                            // under the new user.
                                            clientInfo.UserId = requestLoginInfo.UserId;
                                            // Resolved from the tenant name, which can mean a
                                            // Redis read or an HTTP call before any reply is sent.
                                            clientInfo.DbConn = GetDbConn(clientInfo.Tenant);
                                            clientInfo.UserName = requestLoginInfo.UserName;
                                            // Plain cast, so a number outside the enum's defined
                                            // values is stored as is.
                                            clientInfo.ClientType = (WebSocketClientTypeEnum)requestLoginInfo.ClientType;

                                        }

                                    }
                                }

                                // Every parsed message reaches onMessage, login included, and by
                                // then the handler sees the client already updated.
                                if (onMessage != null)
                                {
                                    var resInfo = onMessage(clientInfo, requestInfo);
                                    if (resInfo != null)
                                        socket.Send(JsonConvert.SerializeObject(resInfo));
                                }
                            }


                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine(ex.Message);
                        }


                    }


                };
            });
        }

        /// <summary>
        /// 发送到所有人
        /// </summary>
        /// <param name="responseInfo"></param>
        public static void SendToAll(WebSocketResponseInfo responseInfo)
        {
            SendToAll(responseInfo, null);
        }

        /// <summary>
        /// 发送到所有人
        /// </summary>
        /// <param name="responseInfo"></param>
        /// <param name="checkClientInfoFunc"></param>
        public static void SendToAll(WebSocketResponseInfo responseInfo, Func<WebSocketClientInfo, bool> checkClientInfoFunc = null)
        {
            // A single response is wrapped in a one-item list and passed to the list overload.
            if (responseInfo == null)
                return;

            List<WebSocketResponseInfo> resInfos = new List<WebSocketResponseInfo>();
            resInfos.Add(responseInfo);

            SendToAll(resInfos, checkClientInfoFunc);
        }

        /// <summary>
        /// 发送到所有人
        /// </summary>
        /// <param name="responseInfos"></param>
        public static void SendToAll(List<WebSocketResponseInfo> responseInfos)
        {
            SendToAll(responseInfos, null);
        }

        /// <summary>
        /// 发送到所有人
        /// </summary>
        /// <param name="responseInfos"></param>
        /// <param name="checkClientInfoFunc"></param>
        public static void SendToAll(List<WebSocketResponseInfo> responseInfos, Func<WebSocketClientInfo, bool> checkClientInfoFunc = null)
        {
            // Nothing is sent when there are no responses or no connected clients.
            if (responseInfos == null || !responseInfos.Any() || !ClintInfos.Any())
                return;

            List<WebSocketClientInfo> clients;
            lock (ClintInfos)
                clients = ClintInfos.ToList();
            clients.ForEach(t =>
            {
                // A null filter sends to every client; a false result skips that client.
                if (checkClientInfoFunc != null)
                {
                    if (!checkClientInfoFunc(t))
                        return;

                }

                if (t.WebSocketConnection != null)
                {
                    // Each response is sent as its own frame, so 3 clients and 2 responses make 6
                    // sends.
                    responseInfos.ForEach(t1 =>
                    {
                        t.WebSocketConnection.Send(JsonConvert.SerializeObject(t1));

                    });
                }
            });
        }

        /// <summary>
        /// 发送给用户
        /// </summary>
        /// <param name="userId"></param>
        /// <param name="responseInfo"></param>
        public static void SendToUser(Guid userId, WebSocketResponseInfo responseInfo)
        {
            if (responseInfo == null)
                return;

            // Copied into a user-addressed response, so the JSON sent also carries the UserId
            // field.
            List<WebSocketResponseUserInfo> resInfos = new List<WebSocketResponseUserInfo>();

            WebSocketResponseUserInfo resInfo = new WebSocketResponseUserInfo();
            resInfo.UserId = userId;
            resInfo.Data = responseInfo.Data;
            resInfo.TypeCode = responseInfo.TypeCode;

            resInfos.Add(resInfo);

            SendToUser(resInfos);
        }

        /// <summary>
        /// 发送给用户
        /// </summary>
        /// <param name="responseUseInfos"></param>
        public static void SendToUser(List<WebSocketResponseUserInfo> responseUseInfos)
        {
            if (responseUseInfos == null || !responseUseInfos.Any())
                return;

            responseUseInfos.ForEach(t =>
            {
                // Entries without a user id are skipped. An entry with a user id goes to every
                // connection logged in as that user, so a user on two connections receives it
                // twice.
                if (t.UserId.HasValue)
                {
                    List<WebSocketClientInfo> allSockets;
                    lock (ClintInfos)
                        allSockets = ClintInfos.Where(t1 => t1.UserId == t.UserId && t1.WebSocketConnection != null).ToList();
                    allSockets.ForEach(t1 =>
                    {

                        t1.WebSocketConnection.Send(JsonConvert.SerializeObject(t));

                    });

                }
            });

        }
        public static string GetDbConn(string tenantName)
        {
            // Key for AES decryption; a built-in value is used when the setting is empty.
            var connDataKey = ConfigurationManager.AppSettings["ConnDataKey"];
            if (string.IsNullOrEmpty(connDataKey))
                connDataKey = "<CONN_DATA_KEY>"; //补全建立密钥

            // The TenantConnKey setting followed by the tenant name: "conn_" and "t1" give
            // "conn_t1". If the setting is missing, the key is just the tenant name.
            var tenantConnKey = ConfigurationManager.AppSettings["TenantConnKey"] + tenantName;
            if (CsRedisManager.KeyExists(tenantConnKey))//先从缓存redis中查询租户连接
            {
                var connStr = CsRedisManager.StringGet(tenantConnKey);

                // A cached literal "null" marks a tenant with no connection and returns null; any
                // other value is decrypted with the key.
                return connStr == "null" ? null : EncryptHelper.AesDecrypt(connStr, connDataKey);
            }
            else
            {
                //再从apt的api中查询租户连接
                var connApiUrl = ConfigurationManager.AppSettings["ConnApiUrl"];
                if (!string.IsNullOrEmpty(connApiUrl))
                {
                    // On a cache miss, the configured API is queried with "code" and the tenant
                    // name, and its reply is decrypted the same way.
                    var connStr = WebUtils.Get(connApiUrl, "code", tenantName, "", "");
                    return EncryptHelper.AesDecrypt(connStr, connDataKey);
                }
                else //默认连接
                {
                    // Without an API URL, the default connection string is returned as stored,
                    // without decryption.
                    return ConfigurationManager.ConnectionStrings["default"];
                }

            }

        }

    }

    /// <summary>
    /// websocket客户端info
    /// </summary>
    public class WebSocketClientInfo
    {
        /// <summary>
        /// OnClose and OnMessage find this entry by comparing against this connection.
        /// </summary>
        public IWebSocketConnection WebSocketConnection { get; set; }

        /// <summary>
        /// 用户Id
        /// </summary>
        public Guid? UserId { get; set; }

        /// <summary>
        /// 用户名
        /// </summary>
        public string UserName { get; set; }

        /// <summary>
        /// Tenant name from the login message; GetDbConn uses it to fill DbConn.
        /// </summary>
        public string Tenant { get; set; }

        /// <summary>
        /// 数据库连接
        /// </summary>
        public string DbConn { get; set; }

        /// <summary>
        /// 当前机构
        /// </summary>
        public Guid? OrgId { get; set; }

        public WebSocketClientTypeEnum ClientType { get; set; }
    }

    /// <summary>
    /// webSocket请求类型
    /// </summary>
    public class WebSocketRequestInfo
    {
        /// <summary>
        /// Newtonsoft.Json calls this constructor, so a message without TypeCode keeps this
        /// default.
        /// </summary>
        public WebSocketRequestInfo()
        {
            this.TypeCode = "U0000";
        }

        /// <summary>
        /// 类型
        /// </summary>
        public string TypeCode { get; set; }

        public string Tenant { get; set; }

        /// <summary>
        /// 数据
        /// </summary>
        public string Data { get; set; }
    }

    /// <summary>
    /// webSocket响应类型
    /// </summary>
    public class WebSocketResponseInfo
    {
        /// <summary>
        /// A response keeps this default type code unless the caller sets one.
        /// </summary>
        public WebSocketResponseInfo()
        {
            this.TypeCode = "U0000";
        }

        /// <summary>
        /// 类型
        /// </summary>
        public string TypeCode { get; set; }

        /// <summary>
        /// 数据
        /// </summary>
        public object Data { get; set; }
    }

    /// <summary>
    /// Used by SendToUser: UserId selects the target connections and is serialized along with the
    /// response.
    /// </summary>
    public class WebSocketResponseUserInfo : WebSocketResponseInfo
    {
        public Guid? UserId { get; set; }
    }

    /// <summary>
    /// Shape of the Data string in a login message; InitService copies its user id, name, tenant
    /// and client type onto the connection.
    /// </summary>
    public class WebSocketRequestLoginInfo
    {
        /// <summary>
        /// 用户Id
        /// </summary>
        public Guid? UserId { get; set; }

        /// <summary>
        /// 用户名
        /// </summary>
        public string UserName { get; set; }

        /// <summary>
        /// 租户
        /// </summary>
        public string Tenant { get; set; }

        /// <summary>
        /// 数据库连接
        /// </summary>
        public string DbConn { get; set; }


        /// <summary>
        /// 当前机构
        /// </summary>
        public Guid? OrgId { get; set; }



        public int ClientType { get; set; }
    }
}
