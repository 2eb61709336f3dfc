// Stand-in for the Fleck WebSocket server, which no package registry here serves. It holds only
// what WebSocketServiceHelper uses, and is a working WebSocket server on HttpListener and
// System.Net.WebSockets: text frames reach OnMessage, and Send writes text frames.
using System;
using System.IO;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Fleck
{
    /// <summary>
    /// Only the port of the location is used; unlike Fleck, which binds to the IP address given as
    /// the location's host, this stub listens on every address.
    /// </summary>
    public enum LogLevel
    {
        Debug,
        Info,
        Warn,
        Error
    }

    public static class FleckLog
    {
        public static LogLevel Level { get; set; } = LogLevel.Info;
    }

    public interface IWebSocketConnection
    {
        Action OnOpen { get; set; }
        Action OnClose { get; set; }
        Action<string> OnMessage { get; set; }
        Task Send(string message);
    }

    /// <summary>
    /// Listens on the port of a "ws://host:port" location, on every address.
    /// </summary>
    public class WebSocketServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();

        public WebSocketServer(string location)
        {
            var uri = new Uri(location);
            _listener.Prefixes.Add($"http://*:{uri.Port}/");
        }

        public void Start(Action<IWebSocketConnection> config)
        {
            _listener.Start();
            Task.Run(async () =>
            {
                while (_listener.IsListening)
                {
                    HttpListenerContext context;
                    try { context = await _listener.GetContextAsync(); }
                    catch (Exception) { return; }
                    _ = Accept(context, config);
                }
            });
        }

        private static async Task Accept(HttpListenerContext context, Action<IWebSocketConnection> config)
        {
            if (!context.Request.IsWebSocketRequest)
            {
                context.Response.StatusCode = 400;
                context.Response.Close();
                return;
            }
            var socket = (await context.AcceptWebSocketAsync(null)).WebSocket;
            var connection = new WebSocketConnection(socket);
            config(connection);
            await connection.Run();
        }

        public void Dispose()
        {
            _listener.Close();
        }
    }

    internal class WebSocketConnection : IWebSocketConnection
    {
        private readonly WebSocket _socket;
        private readonly SemaphoreSlim _sendLock = new SemaphoreSlim(1, 1);

        public WebSocketConnection(WebSocket socket)
        {
            _socket = socket;
            OnOpen = () => { };
            OnClose = () => { };
            OnMessage = message => { };
        }

        public Action OnOpen { get; set; }
        public Action OnClose { get; set; }
        public Action<string> OnMessage { get; set; }

        public async Task Send(string message)
        {
            await _sendLock.WaitAsync();
            try
            {
                if (_socket.State == WebSocketState.Open)
                    await _socket.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(message)), WebSocketMessageType.Text, true, CancellationToken.None);
            }
            catch (WebSocketException)
            {
            }
            finally
            {
                _sendLock.Release();
            }
        }

        public async Task Run()
        {
            OnOpen();
            var buffer = new byte[8192];
            try
            {
                while (_socket.State == WebSocketState.Open)
                {
                    using (var message = new MemoryStream())
                    {
                        WebSocketReceiveResult result;
                        do
                        {
                            result = await _socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                            message.Write(buffer, 0, result.Count);
                        } while (!result.EndOfMessage);

                        if (result.MessageType == WebSocketMessageType.Close)
                        {
                            await _socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
                            break;
                        }
                        // Binary frames are dropped here, whereas Fleck passes them to the
                        // connection's OnBinary handler.
                        if (result.MessageType == WebSocketMessageType.Text)
                            OnMessage(Encoding.UTF8.GetString(message.ToArray()));
                    }
                }
            }
            catch (WebSocketException)
            {
            }
            finally
            {
                OnClose();
            }
        }
    }
}
