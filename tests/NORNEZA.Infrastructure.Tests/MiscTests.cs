/*
 * Tests the library's smaller pieces, most of them against the example host's container. They
 * cover coded messages through the request's message manager, log4net output captured from the
 * console, the logging action filter, the work scheduler and its next-run rules, rounding, helper
 * utilities, entity cloning with dynamic parameters, and JSON output settings. Several tests
 * change process-wide state (Console.Out, the accessor's HttpContext, the static scheduler) and
 * restore or stop it in finally blocks or at the end.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Abstractions;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using NORNEZA.Infrastructure.Api;
using NORNEZA.Infrastructure.Core;
using NORNEZA.Infrastructure.Core.Extensions;
using NORNEZA.Infrastructure.Core.Refctor;
using NORNEZA.Infrastructure.EF;
using NORNEZA.Infrastructure.EF.Extensions;
using Xunit;
using AppContext = NORNEZA.Infrastructure.Api.AppContext;
using ThreadState = NORNEZA.Infrastructure.Core.ThreadState;

namespace NORNEZA.Infrastructure.Tests
{
    public class MiscTests
    {
        /// <summary>
        /// Runs the action with the console captured, as log4net's console appender writes it.
        /// </summary>
        private static string Console(Action action)
        {
            var services = ExampleHost.Factory.Services;
            // The original writer is restored in finally, so a failing action does not leave later
            // output going into this StringWriter.
            var original = System.Console.Out;
            var output = new StringWriter();
            System.Console.SetOut(output);
            try
            {
                action();
            }
            finally
            {
                System.Console.SetOut(original);
            }
            return output.ToString();
        }

        [Fact]
        public void CodedMessagesReachTheRequestManager()
        {
            using (var scope = ExampleHost.Scope())
            {
                var accessor = scope.ServiceProvider.GetRequiredService<IHttpContextAccessor>();
                // Setting a context whose RequestServices is this scope gives LibMessageUtils a
                // message manager; once it is cleared below, AddError throws "ILibMessageManager
                // is null".
                accessor.HttpContext = new DefaultHttpContext { RequestServices = scope.ServiceProvider };
                var result = new EFApiActionResult<int>();
                try
                {
                    LibMessageUtils.AddInfo("plain info");
                    LibMessageUtils.AddWarning("E0001", "名称");
                    // StoreMessage copies the collected messages into the result. Info and
                    // warnings alone leave IsError false, and code E0001 puts its argument in
                    // front of the message text.
                    LibMessageUtils.StoreMessage(result);
                    Assert.False(result.IsError);
                    Assert.Equal(new[] { "Info::plain info", "Warning:E0001:名称不能为空" }, result.Messages.Select(m => m.MessageType + ":" + m.Code + ":" + m.Message));

                    LibMessageUtils.AddError("E0001", "编码");
                    var second = new EFApiActionResult<int>();
                    // After an error has been added, a new result gets IsError true, and the error
                    // is the last of the stored messages.
                    LibMessageUtils.StoreMessage(second);
                    Assert.True(second.IsError);
                    Assert.Equal("编码不能为空", second.Messages.Last().Message);
                }
                finally
                {
                    // Cleared before leaving, so the checks after this block run with no
                    // HttpContext.
                    accessor.HttpContext = null;
                }
            }

            Assert.Equal("ILibMessageManager is null", Assert.Throws<Exception>(() => LibMessageUtils.AddError("outside")).Message);
            var outside = new EFApiActionResult<int>();
            // Without a context StoreMessage adds nothing instead of throwing.
            LibMessageUtils.StoreMessage(outside);
            Assert.Empty(outside.Messages);

            var thrown = Assert.Throws<CodeException>(() => LibMessageUtils.ThrowError("E0001", "账号"));
            Assert.Equal("E0001", thrown.Code);
            Assert.Equal("账号不能为空", thrown.Message);
            // SafeExecuteOf turns a thrown CodeException into an unsuccessful result that carries
            // its Code and message.
            var failed = new ApiTests().SafeExecuteOf(() => { LibMessageUtils.ThrowError("E0001", "密码"); return 1; });
            Assert.False(failed.IsSuccessful);
            Assert.Equal("E0001", failed.Code);
            Assert.Equal("密码不能为空", failed.ErrorMessage);
        }

        [Fact]
        public void LoggersWriteThroughLog4netConfig()
        {
            // GetLogger caches per name: the same name returns the same instance, and a different
            // name returns another.
            Assert.Same(LoggerManager.GetLogger("one"), LoggerManager.GetLogger("one"));
            Assert.NotSame(LoggerManager.GetLogger("one"), LoggerManager.GetLogger("two"));
            var output = Console(() =>
            {
                LoggerManager.GetLogger("named").Info("named line " + TestSettings.RunId);
                AppContext.Logger.Error("app line " + TestSettings.RunId);
                // Debug is below the configured level, so only the first two lines reach the
                // console; RunId ties the lines to this run.
                AppContext.Logger.Debug("below the level " + TestSettings.RunId);
            });
            Assert.Contains("INFO  named - named line " + TestSettings.RunId, output);
            Assert.Contains("ERROR Application - app line " + TestSettings.RunId, output);
            Assert.DoesNotContain("below the level", output);
        }

        public class Unserialisable
        {
            /// <summary>
            /// Throws on read, so serialising an instance fails, which drives LogAttribute's error
            /// path.
            /// </summary>
            public string Value => throw new InvalidOperationException("no");
        }

        private static string RunLogFilter(object argument, IActionResult result, out int runs)
        {
            var actionContext = new ActionContext(new DefaultHttpContext(), new RouteData(), new ActionDescriptor());
            var filters = new List<IFilterMetadata>();
            var executing = new ActionExecutingContext(actionContext, filters, new Dictionary<string, object> { ["arg"] = argument }, null);
            var count = 0;
            // The next delegate counts its calls, so the test can check that the filter runs the
            // action exactly once even when logging the arguments fails.
            var output = Console(() => new LogAttribute().OnActionExecutionAsync(executing, () =>
            {
                count++;
                return Task.FromResult(new ActionExecutedContext(actionContext, filters, null) { Result = result });
            }).GetAwaiter().GetResult());
            runs = count;
            return output;
        }

        [Fact]
        public void LogAttributeRunsTheActionOnce()
        {
            var output = RunLogFilter(new { id = 1 }, new ObjectResult(new { ok = true }), out var runs);
            Assert.Equal(1, runs);
            Assert.Contains("时序数据库开始写入数据", output);
            Assert.DoesNotContain("ERROR", output);

            output = RunLogFilter("x", new EmptyResult(), out runs);
            Assert.Equal(1, runs);
            Assert.DoesNotContain("ERROR", output);

            output = RunLogFilter(new Unserialisable(), new EmptyResult(), out runs);
            Assert.Equal(1, runs);
            // The failure to serialise the argument is logged as an ERROR whose trace names
            // LogAttribute.cs, and the action still runs once.
            Assert.Contains("ERROR", output);
            Assert.Contains("LogAttribute.cs", output);
        }

        [Fact]
        public void WorkSchedulerRunsStopsAndEnds()
        {
            var once = new ManualResetEventSlim();
            var onceCount = 0;
            var loopCount = 0;
            var looped = new ManualResetEventSlim();
            // A daily-loop rule that repeats every 1 second, so the looped work runs at least
            // twice within the wait.
            var loopRule = new NORNEZAThreadTimeRule(ThreadTimeRuleType.EveryDayLoopByTime, new NORNEZAThreadTimeRuleParam(ThreadTimeRuleLoopType.Second) { InternalTime = 1 });
            var loop = new NORNEZAThreadWork(DateTime.Now, loopRule, null, o => { if (Interlocked.Increment(ref loopCount) >= 2) looped.Set(); });
            // This work has no rule, and onceCount is still 1 at the end although the scheduler
            // keeps running.
            NORNEZAThreadPool.AddWorkThread(DateTime.Now, new NORNEZAThreadWork(DateTime.MinValue, null, "x", o => { Interlocked.Increment(ref onceCount); once.Set(); }));
            NORNEZAThreadPool.AddWorkThread(loop);
            NORNEZAThreadPool.Start(true);
            // The scheduler's private main thread is read by reflection so the test can wait for
            // it to exit after Stop().
            var thread = (Thread)typeof(NORNEZAThreadPool).GetField("_mainThread", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);

            Assert.True(once.Wait(TimeSpan.FromSeconds(30)));
            Assert.True(looped.Wait(TimeSpan.FromSeconds(30)));

            // After Stop(loop), two marker jobs run one after the other. The loop count taken
            // after the first must not change by the second, which shows the loop no longer runs
            // while other work still does.
            NORNEZAThreadPool.Stop(loop);
            var marker = new ManualResetEventSlim();
            NORNEZAThreadPool.AddWorkThread(DateTime.Now, new NORNEZAThreadWork(DateTime.Now, null, null, o => marker.Set()));
            Assert.True(marker.Wait(TimeSpan.FromSeconds(30)));
            var afterStop = loopCount;
            marker.Reset();
            NORNEZAThreadPool.AddWorkThread(DateTime.Now, new NORNEZAThreadWork(DateTime.Now, null, null, o => marker.Set()));
            Assert.True(marker.Wait(TimeSpan.FromSeconds(30)));
            Assert.Equal(afterStop, loopCount);
            Assert.Equal(1, onceCount);

            // Stop() with no argument ends the scheduler itself, and joining its main thread
            // confirms that it exits.
            NORNEZAThreadPool.Stop();
            Assert.True(thread.Join(TimeSpan.FromSeconds(30)));
        }

        /// <summary>
        /// Loop rules add InternalTime units to the start: 10:00 plus 30 seconds gives 10:00:30,
        /// and a zero-minute interval still advances one minute. A monthly step from the 31st lands
        /// on the last day of the shorter next month. Daily fixed rules with day 1 go to the next
        /// day at 08:30, and with day 0 they have no next run. The hourly fixed rule moves 10:40 to
        /// 11:05. The monthly and yearly fixed rules go to the first day of the next month or year
        /// at 08:00. A fixed-time rule keeps a start before its time and has no run after it.
        /// </summary>
        [Theory]
        [InlineData(ThreadTimeRuleType.EveryDayLoopByTime, ThreadTimeRuleLoopType.Second, 30, "2026-01-05 10:00:00", "2026-01-05 10:00:30")]
        [InlineData(ThreadTimeRuleType.EveryDayLoopByTime, ThreadTimeRuleLoopType.Minute, 15, "2026-01-05 10:00:00", "2026-01-05 10:15:00")]
        [InlineData(ThreadTimeRuleType.EveryDayLoopByTime, ThreadTimeRuleLoopType.Minute, 0, "2026-01-05 10:00:00", "2026-01-05 10:01:00")]
        [InlineData(ThreadTimeRuleType.EveryDayLoopByTime, ThreadTimeRuleLoopType.Hour, 2, "2026-01-05 10:00:00", "2026-01-05 12:00:00")]
        [InlineData(ThreadTimeRuleType.EveryDayLoopByTime, ThreadTimeRuleLoopType.Day, 3, "2026-01-05 10:00:00", "2026-01-08 10:00:00")]
        [InlineData(ThreadTimeRuleType.EveryDayLoopByTime, ThreadTimeRuleLoopType.Month, 1, "2026-01-31 10:00:00", "2026-02-28 10:00:00")]
        [InlineData(ThreadTimeRuleType.EveryDayLoopByTime, ThreadTimeRuleLoopType.Year, 1, "2026-01-05 10:00:00", "2027-01-05 10:00:00")]
        [InlineData(ThreadTimeRuleType.EveryDayFiexedTime, ThreadTimeRuleLoopType.Day, 1, "2026-01-05 10:00:00", "2026-01-06 08:30:00")]
        [InlineData(ThreadTimeRuleType.EveryDayFiexedTime, ThreadTimeRuleLoopType.Day, 0, "2026-01-05 10:00:00", null)]
        [InlineData(ThreadTimeRuleType.EveryDayFiexedTime, ThreadTimeRuleLoopType.Hour, 1, "2026-01-05 10:40:00", "2026-01-05 11:05:00")]
        [InlineData(ThreadTimeRuleType.EveryDayFiexedTime, ThreadTimeRuleLoopType.Month, 1, "2026-03-15 10:00:00", "2026-04-01 08:00:00")]
        [InlineData(ThreadTimeRuleType.EveryDayFiexedTime, ThreadTimeRuleLoopType.Year, 1, "2026-03-15 10:00:00", "2027-01-01 08:00:00")]
        [InlineData(ThreadTimeRuleType.FiexedTime, ThreadTimeRuleLoopType.Day, 0, "2026-01-05 10:00:00", "2026-01-05 10:00:00")]
        [InlineData(ThreadTimeRuleType.FiexedTime, ThreadTimeRuleLoopType.Day, 0, "2026-02-05 10:00:00", null)]
        [InlineData(ThreadTimeRuleType.Always, ThreadTimeRuleLoopType.Day, 0, "2026-01-05 10:00:00", "2026-01-05 10:00:00")]
        [InlineData(ThreadTimeRuleType.ExecuteOne, ThreadTimeRuleLoopType.Day, 0, "2026-01-05 10:00:00", null)]
        public void NextRuleTimeFollowsItsRule(ThreadTimeRuleType type, ThreadTimeRuleLoopType loop, int amount, string from, string expected)
        {
            // Fixed-time rules use amount for each field: day (or year and month) n, hour 8 for
            // days, then minute 30 for days and minute 5 for hours; the fixed time is 2026-02-01.
            var param = new NORNEZAThreadTimeRuleParam(loop)
            {
                InternalTime = amount,
                FiexedDay = loop == ThreadTimeRuleLoopType.Month ? 1 : amount,
                FiexedMonth = amount,
                FiexedYear = amount,
                FiexedHour = loop == ThreadTimeRuleLoopType.Hour ? amount : 8,
                FiexedMinute = loop == ThreadTimeRuleLoopType.Day ? 30 : loop == ThreadTimeRuleLoopType.Hour ? 5 : 0,
                FiexedTime = new DateTime(2026, 2, 1),
            };
            // time is passed by ref and moved to the next run when NextRuleTime returns true;
            // false, marked by a null expected value, means no further run.
            var time = DateTime.Parse(from);
            var next = new NORNEZAThreadTimeRule(type, param).NextRuleTime(ref time);
            Assert.Equal(expected != null, next);
            if (expected != null)
                Assert.Equal(DateTime.Parse(expected), time);
        }

        [Theory]
        [InlineData(1.231, 2, LibRoundTypeEnum.向上进位, 1.24)]
        [InlineData(1.230, 2, LibRoundTypeEnum.向上进位, 1.23)]
        [InlineData(1.2301, 2, LibRoundTypeEnum.向上进位, 1.24)]
        [InlineData(1.123456, 6, LibRoundTypeEnum.向上进位, 1.123456)]
        [InlineData(1.2, 0, LibRoundTypeEnum.向上进位, 2)]
        [InlineData(1.239, 2, LibRoundTypeEnum.向下舍弃, 1.23)]
        [InlineData(-1.5, 0, LibRoundTypeEnum.向下舍弃, -2)]
        [InlineData(1.235, 2, LibRoundTypeEnum.四舍五入, 1.24)]
        [InlineData(-2.5, 0, LibRoundTypeEnum.四舍五入, -3)]
        public void RoundFollowsItsType(double qty, int len, LibRoundTypeEnum type, double expected)
        {
            // The casts from double to decimal keep the short literals, so 1.230 stays 1.23 and is
            // not nudged up. The first type rounds toward larger values (1.2 to 2), the second
            // toward smaller ones (-1.5 to -2), and the third rounds midpoints away from zero
            // (-2.5 to -3).
            Assert.Equal((decimal)expected, LibUtils.Round((decimal)qty, len, type));
        }

        public class Described
        {
            [FuctionDesc("求和", "第一个数", "第二个数")]
            public int Sum(int a, int b) => a + b;

            [FuctionDesc("无说明")]
            public void Plain(string text) { }

            public void Undescribed() { }
        }

        public class Row
        {
            public string CODE { get; set; }
            public int NUM { get; set; }
        }

        [Fact]
        public void HelperRules()
        {
            var first = Util.NewID();
            var second = Util.NewID();
            Assert.NotEqual(first, second);
            // Consecutive ids differ but share the two bytes at index 10 and 11.
            Assert.Equal(first.ToByteArray().Skip(10).Take(2), second.ToByteArray().Skip(10).Take(2));
            // The expected value is the MD5 of a fixed prefix, the upper-cased account and the
            // password, so the account's case does not change the result.
            Assert.Equal(HashUtil.GetMD5("-_-NORNEZA-_-ADMINpass"), Util.EncryptPassword("admin", "pass"));
            Assert.Equal(Util.EncryptPassword("ADMIN", "pass"), Util.EncryptPassword("admin", "pass"));
            // A new week starts on Monday: a Sunday still counts as week 1 and the following
            // Monday as week 2.
            Assert.Equal(1, Util.GetWeekOfYear(new DateTime(2026, 1, 4)));
            Assert.Equal(2, Util.GetWeekOfYear(new DateTime(2026, 1, 5)));
            // Each UTF-8 byte is escaped in lowercase hex, letters included, so one three-byte
            // character gives three escapes.
            Assert.Equal("%61%09%e4%b8%ad", Util.UrlEncode("a\t中"));
            Assert.True(Util.CompareArray(new byte[] { 1, 2 }, new byte[] { 1, 2 }));
            Assert.False(Util.CompareArray(new byte[] { 1, 2 }, new byte[] { 1, 3 }));
            Assert.False(Util.CompareArray(new byte[] { 1 }, new byte[] { 1, 2 }));

            Assert.Equal(typeof(T_FM_ORGANIZATION), ReflectHelper.FindTypeInCurrentDomain("NORNEZA.Infrastructure.Core.T_FM_ORGANIZATION"));
            // The extension form accepts a bare type name as well as a full one, and an unknown
            // name gives null.
            Assert.Equal(typeof(T_PF_PARAM), "T_PF_PARAM".FindTypeInCurrentDomain());
            Assert.Null("NoSuchTypeAnywhere".FindTypeInCurrentDomain());
            var methods = ReflectHelper.GetClassMethodAttr(typeof(Described));
            // Only methods carrying FuctionDesc are returned, so Undescribed is left out.
            Assert.Equal(new[] { "Plain", "Sum" }, methods.Select(m => m.FuncName).OrderBy(n => n));
            var sum = methods.Single(m => m.FuncName == "Sum");
            Assert.Equal("求和", sum.AttrName);
            Assert.Equal(new[] { "a:Int32:第一个数", "b:Int32:第二个数" }, sum.Parmaters.Select(p => p.ParmaterName + ":" + p.ParmaterType + ":" + p.ParmaterAttr));
            // A parameter that has no description in the attribute gets a null ParmaterAttr.
            Assert.Null(methods.Single(m => m.FuncName == "Plain").Parmaters.Single().ParmaterAttr);

            var rows = new[] { new Row { CODE = "b", NUM = 1 }, new Row { CODE = "a", NUM = 2 }, new Row { CODE = "c", NUM = 3 } }.AsQueryable();
            Assert.Equal("abc", string.Concat(rows.OrderByName("CODE").Select(r => r.CODE)));
            // OrderByName sorts by the named property, descending when the flag is true; an
            // unknown name throws once the query runs.
            Assert.Equal("cab", string.Concat(rows.OrderByName("NUM", true).Select(r => r.CODE)));
            Assert.ThrowsAny<Exception>(() => rows.OrderByName("NOPE").ToList());
            // The projection copies only the listed properties into new rows, so NUM keeps its
            // default 0.
            var selected = rows.Select(IQueryableSelectorExtension.CreateSelecter<Row, Row>(new List<string> { "CODE" })).ToList();
            Assert.Equal(new[] { "b:0", "a:0", "c:0" }, selected.Select(r => r.CODE + ":" + r.NUM));

            Assert.Equal("a", AcronymHelper.NumToChar(1));
            Assert.Equal("z", AcronymHelper.NumToChar(26));
            // A number outside 1 to 26 returns a message string instead of throwing.
            Assert.Equal("数字不在转换范围内", AcronymHelper.NumToChar(27));
            Assert.Equal("3", AcronymHelper.CharToNum('c'));
            // CharToNum ignores case and returns the letter's position as a string.
            Assert.Equal("26", AcronymHelper.CharToNum('Z'));
        }

        public class PlainEntity : EntityBase
        {
        }

        [Fact]
        public void EntitiesCloneDescribeAndHoldParams()
        {
            var org = new T_FM_ORGANIZATION { CODE = "C1", NAME = "名称" };
            // Clone gives a separate object with the same ID, and changing the copy's NAME leaves
            // the original alone.
            var copy = (T_FM_ORGANIZATION)org.Clone();
            Assert.NotSame(org, copy);
            Assert.Equal(org.ID, copy.ID);
            copy.NAME = "other";
            Assert.Equal("名称", org.NAME);
            // ToString writes each property as a "NAME":value line without quoting the value, and
            // a null property has nothing after the colon.
            var text = ((MesEntityBase)org).ToString();
            Assert.StartsWith("{", text);
            Assert.Contains("\"CODE\":C1", text);
            Assert.Contains("\"DESC\":" + Environment.NewLine, text);
            var plain = new PlainEntity();
            Assert.Contains("\"ID\":" + plain.ID + Environment.NewLine, ((EntityBase)plain).ToString());

            // Setting a dynamic member trims the value and adds a row to Nav_SysParams under the
            // name as first written. Lookups ignore case, and a missing name reads as null.
            dynamic sysParams = org.SysParams;
            sysParams.Color = "  red ";
            Assert.Equal("red", (string)sysParams.Color);
            Assert.Equal("red", (string)sysParams.COLOR);
            Assert.Null((string)sysParams.Missing);
            var param = org.Nav_SysParams.Single();
            Assert.Equal("Color", param.CODE);
            Assert.Equal(org.ID, param.ENTITY_ID);
            // Assigning null through a differently cased name clears VALUE on the existing row
            // instead of adding a second row.
            sysParams.color = null;
            Assert.Null(org.Nav_SysParams.Single().VALUE);
            Assert.Equal(new[] { "Color" }, ((ParamDynamicDictionary)org.SysParams).GetDynamicMemberNames());
            Assert.Throws<Exception>(() => new ParamDynamicDictionary(null, org));
        }

        public class Nulls
        {
            public int? N { get; set; }
            public Guid? G { get; set; }
            public DateTime? D { get; set; }
        }

        [Fact]
        public void JsonOutputWritesZeroAndNulls()
        {
            var settings = ExampleHost.Factory.Services.GetRequiredService<IOptions<MvcNewtonsoftJsonOptions>>().Value.SerializerSettings;
            // The host's serializer settings write a null int? as 0 but keep a null Guid? or
            // DateTime? as null, and the HTTP body of a fresh organisation likewise shows null
            // PARENT_ID and FORM_ID.
            Assert.Equal("{\"N\":0,\"G\":null,\"D\":null}", JsonConvert.SerializeObject(new Nulls(), settings));
            var id = Guid.NewGuid();
            ExampleHost.Client().Post("/api/Organization/Add", new { ID = id, ORG_ID = id, CODE = "J", NAME = "json" });
            var body = ExampleHost.Client().GetStringAsync("/api/Organization/Get?id=" + id).GetAwaiter().GetResult();
            Assert.Contains("\"PARENT_ID\":null", body);
            Assert.Contains("\"FORM_ID\":null", body);
        }
    }
}
