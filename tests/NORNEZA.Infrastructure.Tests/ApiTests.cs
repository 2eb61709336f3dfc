/*
 * Exercises the API layer against live resources. A WebSocket service is driven by two
 * ClientWebSocket clients on a free local port. Configuration is read from registered test
 * settings and from a JSON file. Further tests cover an async-flow department context, AES
 * encryption, and the protected result wrappers and query-string filter of BaseApiController,
 * reached through a nested subclass. Tests that change registered configuration or environment
 * variables restore them in finally blocks, and the constructor re-registers the default settings
 * before every test.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using NORNEZA.Infrastructure.Api;
using NORNEZA.Infrastructure.Api.Redis;
using NORNEZA.Infrastructure.Core;
using Xunit;

namespace NORNEZA.Infrastructure.Tests
{
    public class ApiTests
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so this resets the registered settings to
        /// their defaults before each one runs.
        /// </summary>
        public ApiTests()
        {
            TestSettings.Register();
        }

        /// <summary>
        /// Returns the text of a single ReceiveAsync call, so each expected reply must fit in one
        /// 8192-byte read. The ten-second token makes a missing reply fail the test instead of
        /// hanging it.
        /// </summary>
        private static async Task<string> Receive(ClientWebSocket socket)
        {
            var buffer = new byte[8192];
            using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10)))
            {
                var result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), cts.Token);
                return Encoding.UTF8.GetString(buffer, 0, result.Count);
            }
        }

        /// <summary>
        /// Serializes the message to JSON and sends it as one final text frame.
        /// </summary>
        private static Task Send(ClientWebSocket socket, object message)
        {
            var bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(message));
            return socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, CancellationToken.None);
        }

        /// <summary>
        /// Builds a P0001 request whose Data is the login info serialized to a JSON string inside
        /// the outer JSON. The user name is "u" plus the first four hex digits of the id, so an id
        /// starting 1a2b gives "u1a2b".
        /// </summary>
        private static object Login(Guid userId, string tenant)
        {
            var login = new WebSocketRequestLoginInfo { UserId = userId, UserName = "u" + userId.ToString("N").Substring(0, 4), Tenant = tenant, ClientType = 1 };
            return new WebSocketRequestInfo { TypeCode = "P0001", Data = JsonConvert.SerializeObject(login) };
        }

        [Fact]
        public async Task WebSocketServiceLogsInSendsAndCloses()
        {
            // The tenant name carries the run id so that keys from other runs cannot match. The
            // encrypted tenant connection string is stored under the tenant key with an expiry of
            // 60.
            var stored = "stored" + TestSettings.RunId;
            CsRedisManager.StringSet(TestSettings.TenantConnKey + stored, EncryptHelper.AesEncrypt(TestSettings.TenantConn, TestSettings.ConnDataKey), 60);
            // Lets the close callback, which runs on a server thread, hand the closed user's id
            // back to the test. TrySetResult does not throw if the callback fires more than once.
            var closed = new TaskCompletionSource<Guid>();
            var port = HttpStub.FreePort();
            // The open handler answers OPEN, and every message is answered with ECHO carrying the
            // sender's user name.
            WebSocketServiceHelper.InitService(port,
                client => new WebSocketResponseInfo { TypeCode = "OPEN" },
                (client, request) => new WebSocketResponseInfo { TypeCode = "ECHO", Data = client.UserName },
                (userId, client) => closed.TrySetResult(userId));

            var user1 = Guid.NewGuid();
            var user2 = Guid.NewGuid();
            using (var ws1 = new ClientWebSocket())
            using (var ws2 = new ClientWebSocket())
            {
                // Each client waits for OPEN before going on, which shows the server has accepted
                // that connection before a login is sent on it.
                await ws1.ConnectAsync(new Uri($"ws://127.0.0.1:{port}/"), CancellationToken.None);
                Assert.Contains("OPEN", await Receive(ws1));
                await ws2.ConnectAsync(new Uri($"ws://127.0.0.1:{port}/"), CancellationToken.None);
                Assert.Contains("OPEN", await Receive(ws2));

                // Waiting for ECHO after each login shows the server has processed it before the
                // client list is inspected.
                await Send(ws1, Login(user1, stored));
                Assert.Contains("ECHO", await Receive(ws1));
                await Send(ws2, Login(user2, "missing" + TestSettings.RunId));
                Assert.Contains("ECHO", await Receive(ws2));

                // Single fails if user1 is missing or listed twice. The asserts expect the stored
                // tenant's connection string to come back decrypted, and a tenant with no stored
                // key to get the default connection string.
                var client1 = WebSocketServiceHelper.ClintInfos.Single(t => t.UserId == user1);
                Assert.Equal(stored, client1.Tenant);
                Assert.Equal("u" + user1.ToString("N").Substring(0, 4), client1.UserName);
                Assert.Equal(WebSocketClientTypeEnum.客户端, client1.ClientType);
                Assert.Equal(TestSettings.TenantConn, client1.DbConn);
                Assert.Equal(TestSettings.DefaultConn, WebSocketServiceHelper.ClintInfos.Single(t => t.UserId == user2).DbConn);

                // ws2 must see ONLY2 before ALL, so sends to one connection keep their order. ws1
                // receives only the broadcast.
                WebSocketServiceHelper.SendToUser(user2, new WebSocketResponseInfo { TypeCode = "ONLY2" });
                WebSocketServiceHelper.SendToAll(new WebSocketResponseInfo { TypeCode = "ALL" });
                Assert.Contains("ALL", await Receive(ws1));
                Assert.Contains("ONLY2", await Receive(ws2));
                Assert.Contains("ALL", await Receive(ws2));

                // Closing ws1 should fire the close callback with user1 within ten seconds and
                // remove user1 from the helper's user ids.
                await ws1.CloseAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
                Assert.Equal(user1, await closed.Task.WaitAsync(TimeSpan.FromSeconds(10)));
                Assert.DoesNotContain(user1, WebSocketServiceHelper.UserIds);
            }
        }

        [Fact]
        public void ConfigurationManagerReadsSectionsAndRedisFile()
        {
            // Values returns the default settings as a dictionary. The Redis and Influx keys are
            // added to it and registered, and the finally block re-registers the defaults.
            var values = TestSettings.Values();
            values["RedisConfig:IsRedis"] = "true";
            values["InflexdbConfig:SrcTagDbName"] = "tags";
            values["InflexdbConfig:AppOnline"] = "online";
            try
            {
                TestSettings.Register(values);
                Assert.Equal("postgresql", ConfigurationManager.AppSettings["DataBaseType"]);
                Assert.Equal(TestSettings.DefaultConn, ConfigurationManager.ConnectionStrings["default"]);
                Assert.True(ConfigurationManager.IsRedis);
                Assert.Equal("127.0.0.1:6379", ConfigurationManager.RedisOption.RedisConnectionString);
                Assert.Equal("norneza:", RedisConfig.SysCustomKey);
                Assert.Equal("tags", InfluxDbHelper.SrcTagDbName);
                Assert.Equal("online", InfluxDbHelper.AppOnline);
                // The dosage database name is never set here, so the test expects an empty string
                // rather than null.
                Assert.Equal("", InfluxDbHelper.DosageDbName);
            }
            finally
            {
                TestSettings.Register();
            }
            // After the defaults are re-registered, IsRedis is false again, so Register replaces
            // earlier values rather than merging with them.
            Assert.False(ConfigurationManager.IsRedis);

            // The file is written to the base directory because AddRedisFile is given only a
            // relative name, which is expected to resolve there.
            var file = Path.Combine(System.AppContext.BaseDirectory, "redis-test.json");
            File.WriteAllText(file, "{\"RedisConfig\":{\"RedisConnectionString\":\"127.0.0.1:6380\"}}");
            try
            {
                var config = new ConfigurationBuilder().AddRedisFile("redis-test.json").Build();
                Assert.Equal("127.0.0.1:6380", config["RedisConfig:RedisConnectionString"]);
            }
            finally
            {
                File.Delete(file);
            }
        }

        [Fact]
        public void ConfigurationSectionExtensionPrefersEnvironment()
        {
            // Wraps the configuration returned by Register; the test expects both the key and the
            // path to be "AppSettings".
            var section = new ConfigurationSectionExtension("AppSettings", TestSettings.Register());
            Assert.Equal("AppSettings:AppSettings", section.Key + ":" + section.Path);
            var name = "Env";
            // Without an environment variable the registered value "test" is returned; an
            // environment variable of the same name takes precedence over it.
            Assert.Equal("test", section[name]);
            Environment.SetEnvironmentVariable(name, "fromenv");
            try
            {
                Assert.Equal("fromenv", section[name]);
            }
            finally
            {
                // Setting the variable to null removes it from the process, so later tests see the
                // configured value again.
                Environment.SetEnvironmentVariable(name, null);
            }
        }

        [Fact]
        public async Task DepartmentIsKeptPerRequestFlow()
        {
            var first = Guid.NewGuid();
            var second = Guid.NewGuid();
            // The two semaphores force the order: flow one sets first and signals, a separate flow
            // sets second, and only then does flow one read its value back.
            var set = new SemaphoreSlim(0);
            var other = new SemaphoreSlim(0);
            var one = Task.Run(async () =>
            {
                NORNEZA.Infrastructure.Api.AppContext.DepartmentID = first;
                set.Release();
                await other.WaitAsync();
                return NORNEZA.Infrastructure.Api.AppContext.DepartmentID;
            });
            await set.WaitAsync();
            await Task.Run(() => NORNEZA.Infrastructure.Api.AppContext.DepartmentID = second);
            other.Release();
            // Flow one still sees first, so the test expects each async flow to keep its own
            // department id rather than share one static value.
            Assert.Equal(first, await one);
        }

        [Fact]
        public void EncryptHelperRoundTrips()
        {
            var cipher = EncryptHelper.AesEncrypt(TestSettings.TenantConn, TestSettings.ConnDataKey);
            Assert.NotEqual(TestSettings.TenantConn, cipher);
            Assert.Equal(TestSettings.TenantConn, EncryptHelper.AesDecrypt(cipher, TestSettings.ConnDataKey));
            // ThrowsAny accepts any exception type for decryption with the wrong key.
            Assert.ThrowsAny<Exception>(() => EncryptHelper.AesDecrypt(cipher, "AnotherKey123456"));
        }

        /// <summary>
        /// Exposes the protected helpers of BaseApiController as public methods so the tests can
        /// call them directly.
        /// </summary>
        private class TestController : BaseApiController
        {
            public JsonActionResult<T> Run<T>(Func<T> action, int retryTime = 0) => SafeExecute(action, retryTime);
            public JsonActionResult<int> RunJson(Action<JsonActionResult<int>> action) => SafeJsonExecute(action);
            public PagedActionResult<int> RunPaged(Action<PagedActionResult<int>> action) => SafeGetPagedData(action);
            public Expression<Func<T, bool>> Query<T>() => GetExpressionFromQueryString<T>();
        }

        public JsonActionResult<T> SafeExecuteOf<T>(Func<T> action) => new TestController().Run(action);

        [Fact]
        public void SafeExecuteMapsExceptionsToResults()
        {
            var controller = new TestController();
            var ok = controller.Run(() => 5);
            Assert.True(ok.IsSuccessful);
            Assert.Equal(5, ok.Data);

            // The expected message joins the outer message and the innermost exception's message
            // with ",报错明细:"; the middle message is left out.
            var coded = controller.Run<int>(() => throw new CodeException("E01", "outer", new Exception("middle", new Exception("innermost"))));
            Assert.False(coded.IsSuccessful);
            Assert.Equal("E01", coded.Code);
            Assert.Equal("outer,报错明细:innermost", coded.ErrorMessage);

            // With the default retryTime of 0, the failing action runs exactly once.
            var calls = 0;
            var failed = controller.Run<int>(() => { calls++; throw new Exception("transient failure"); });
            Assert.False(failed.IsSuccessful);
            Assert.Equal(1, calls);
            Assert.Contains("transient failure", failed.ErrorMessage);

            var json = controller.RunJson(r => throw new CodeException("E02", "json"));
            Assert.Equal("E02", json.Code);
            Assert.False(json.IsSuccessful);
            // A plain exception in the paged wrapper is expected to give IsSuccessful false with
            // its message kept.
            var paged = controller.RunPaged(r => throw new InvalidOperationException("paged"));
            Assert.False(paged.IsSuccessful);
            Assert.Contains("paged", paged.ErrorMessage);
            // An action that completes normally, here setting TotalCount to 3, gives a successful
            // paged result.
            Assert.True(controller.RunPaged(r => r.TotalCount = 3).IsSuccessful);
        }

        [Fact]
        public void GetExpressionFromQueryStringBuildsRules()
        {
            var controller = new TestController();
            var context = new DefaultHttpContext();
            controller.ControllerContext = new ControllerContext { HttpContext = context };
            // Reuses the Row type from CoreTests so that the rule expression has NAME and ID
            // properties.
            var rows = new[] { new CoreTests.Row { ID = 1, NAME = "alpha" }, new CoreTests.Row { ID = 2, NAME = "beta" } }.AsQueryable();

            // The $format key is expected to be ignored, leaving only NAME equal to beta, which
            // matches row 2.
            context.Request.QueryString = new QueryString("?NAME=beta&$format=json");
            Assert.Equal(new[] { 2 }, rows.Where(controller.Query<CoreTests.Row>()).Select(t => t.ID).ToArray());
            // With no keys besides $-prefixed ones, no rule is built and the method returns null.
            context.Request.QueryString = new QueryString("?$format=json");
            Assert.Null(controller.Query<CoreTests.Row>());
        }
    }
}
