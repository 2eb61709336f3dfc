/*
 * Runs a throwaway HTTP listener on a loopback port so tests can point client code at it. The
 * constructor picks a port, registers the prefix and starts a background loop. The loop answers
 * each request with the current Reply and overwrites the recorded headers, method, query and body,
 * so only the most recent request is visible. Dispose stops the listener, which ends the loop.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace NORNEZA.Infrastructure.Tests
{
    /// <summary>
    /// A small HTTP server on 127.0.0.1 that answers every request with one fixed reply and
    /// records the last request's headers, query and body.
    /// </summary>
    public sealed class HttpStub : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();

        public HttpStub(string reply)
        {
            Reply = reply;
            Port = FreePort();
            Url = $"http://127.0.0.1:{Port}/";
            _listener.Prefixes.Add(Url);
            _listener.Start();
            Task.Run(Loop);
        }

        public int Port { get; }
        public string Url { get; }
        public string Reply { get; set; }
        public NameValueCollection Headers { get; private set; }
        public string Method { get; private set; }
        public string Query { get; private set; }
        public string Body { get; private set; }

        public static int FreePort()
        {
            // Binding to port 0 lets the OS assign a free port, LocalEndpoint reports which one,
            // and Stop releases it so HttpListener can bind it.
            var socket = new TcpListener(IPAddress.Loopback, 0);
            socket.Start();
            var port = ((IPEndPoint)socket.LocalEndpoint).Port;
            socket.Stop();
            return port;
        }

        private async Task Loop()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                // GetContextAsync throws once Dispose stops the listener, and the catch turns that
                // into a normal end of the loop.
                try { context = await _listener.GetContextAsync(); }
                catch { return; }
                Headers = context.Request.Headers;
                Method = context.Request.HttpMethod;
                Query = context.Request.Url.Query;
                using (var reader = new StreamReader(context.Request.InputStream))
                    Body = await reader.ReadToEndAsync();
                // Reply is read per request, so setting it between calls changes later answers.
                var bytes = Encoding.UTF8.GetBytes(Reply);
                context.Response.ContentType = "application/json";
                await context.Response.OutputStream.WriteAsync(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }

        public void Dispose()
        {
            _listener.Stop();
        }
    }
}
