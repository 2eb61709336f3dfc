/*
 * Exercises the organization API end to end, through an example host's HTTP client and through
 * scoped services and small test controllers. The areas covered are filtering, field selection,
 * includes, ordering and paging, updates, deletes, transactions, system parameters, row versions,
 * save rules and session data rules. Each test creates its own root organization with NewRoot and
 * scopes every read with OrgId set to that root, so rows from other tests and earlier runs do not
 * change the counts. Controllers built in code run through OrgController.InRequest, which supplies
 * an HttpContext bound to a service scope.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using NORNEZA.Infrastructure.Api;
using NORNEZA.Infrastructure.Core;
using NORNEZA.Test.Data;
using Xunit;

namespace NORNEZA.Infrastructure.Tests
{
    public class EntityTests
    {
        /// <summary>
        /// Route prefix for the organization controller; the action name is appended to it.
        /// </summary>
        private const string Org = "/api/Organization/";

        /// <summary>
        /// The root's ORG_ID is its own ID, and each child uses the root as both ORG_ID and
        /// PARENT_ID, so a root-scoped read returns the root plus its children. A failed add fails
        /// the test with the server's ErrorMessage.
        /// </summary>
        private static Guid NewRoot(params string[] children)
        {
            var client = ExampleHost.Client();
            var root = Guid.NewGuid();
            Assert.True((bool)client.Post(Org + "Add", new { ID = root, ORG_ID = root, CODE = "ROOT", NAME = "root" })["IsSuccessful"]);
            foreach (var code in children)
            {
                var added = client.Post(Org + "Add", new { ID = Guid.NewGuid(), ORG_ID = root, PARENT_ID = root, CODE = code, NAME = "n" + code });
                Assert.True((bool)added["IsSuccessful"], (string)added["ErrorMessage"]);
            }
            return root;
        }

        /// <summary>
        /// Returns the CODE values of the Data array in the order the server sent them.
        /// </summary>
        private static string[] Codes(JObject result) => result["Data"].Select(t => (string)t["CODE"]).ToArray();

        /// <summary>
        /// Reads every row under the root and picks the one with the given code; Single throws if
        /// the code is missing or repeated.
        /// </summary>
        private static Guid IdOf(Guid root, string code)
        {
            var rows = ExampleHost.Client().Post(Org + "Entities", new { OrgId = root });
            return (Guid)rows["Data"].Single(t => (string)t["CODE"] == code)["ID"];
        }

        [Fact]
        public void QueryByFilterSelectAndInclude()
        {
            // X3 does not match the StartsWith "Q" rule and neither does ROOT, so only Q1 and Q2
            // should come back.
            var root = NewRoot("Q1", "Q2", "X3");
            var client = ExampleHost.Client();
            var rule = new { Field = "CODE", Value = "Q", Operate = FilterOperate.StartsWith };
            var found = client.Post(Org + "Entities", new { OrgId = root, FilterGroup = new { IsAnd = true, Rules = new[] { rule } } });
            // No order is requested, so the codes are sorted before comparing.
            Assert.Equal(new[] { "Q1", "Q2" }, Codes(found).OrderBy(c => c));
            // The same rule under an unrelated OrgId returns nothing, which shows the org scope is
            // applied together with the filter.
            Assert.Empty(client.Post(Org + "Entities", new { OrgId = Guid.NewGuid(), FilterGroup = new { IsAnd = true, Rules = new[] { rule } } })["Data"]);

            // Only ID and NAME are selected, so CODE comes back null while NAME still holds values
            // such as nQ1.
            var selected = client.Post(Org + "Entities", new { OrgId = root, SelectField = new[] { "ID", "NAME" }, FilterGroup = new { IsAnd = true, Rules = new[] { rule } } });
            Assert.All(selected["Data"], t => Assert.Null((string)t["CODE"]));
            Assert.Contains("nQ1", selected["Data"].Select(t => (string)t["NAME"]));

            // Every matched row is a direct child of the root, so each included Nav_Parent carries
            // the name "root".
            var included = client.Post(Org + "Entities", new { OrgId = root, Include = new[] { "Nav_Parent" }, FilterGroup = new { IsAnd = true, Rules = new[] { rule } } });
            Assert.All(included["Data"], t => Assert.Equal("root", (string)t["Nav_Parent"]["NAME"]));
            // Four rows are counted: the root and its three children.
            Assert.Equal(4, (int)client.Post(Org + "Count", new { OrgId = root })["Data"]);

            var tree = client.Post(Org + "Tree", new { OrgId = root, SelectField = new[] { "ID", "CODE", "ORG_ID", "PARENT_ID" } });
            Assert.True((bool)tree["IsSuccessful"], (string)tree["ErrorMessage"]);
            var q1 = IdOf(root, "Q1");
            // Adds a grandchild under Q1 so that the two-level navigation path below has something
            // to reach.
            client.Post(Org + "Add", new { ID = Guid.NewGuid(), ORG_ID = root, PARENT_ID = q1, CODE = "Q1A", NAME = "nQ1A" });
            // A dotted select path loads a grandparent field: Q1A -> Q1 -> root, so the nested
            // NAME is "root".
            var grand = client.Post(Org + "Entities", new { OrgId = root, SelectField = new[] { "ID", "CODE", "Nav_Parent.Nav_Parent.NAME" }, FilterGroup = new { IsAnd = true, Rules = new[] { new { Field = "CODE", Value = "Q1A" } } } });
            Assert.Equal("root", (string)grand["Data"].Single()["Nav_Parent"]["Nav_Parent"]["NAME"]);
        }

        [Fact]
        public async Task OrderedAndPagedLists()
        {
            // The children are added out of order so that the sorting below is visible in the
            // results.
            var root = NewRoot("B", "D", "A", "C");
            var client = ExampleHost.Client();
            var desc = client.Post(Org + "OrderEntities", new { OrgId = root, Orders = new[] { new { Field = "CODE", Order = DbOrder.DESC } } });
            // CODE descending puts "ROOT" first because R sorts after D.
            Assert.Equal(new[] { "ROOT", "D", "C", "B", "A" }, Codes(desc));
            // The Sort and Order properties give the same ordering as an Orders list, here
            // ascending.
            var asc = client.Post(Org + "OrderEntities", new { OrgId = root, Sort = "CODE", Order = DbOrder.ASC });
            Assert.Equal(new[] { "A", "B", "C", "D", "ROOT" }, Codes(asc));

            // Pages start at 1: page 2 with a limit of 2 over A, B, C, D, ROOT is C and D, while
            // TotalCount still counts all five rows.
            var page = client.Post(Org + "Paged", new { OrgId = root, PageIndex = 2, Limit = 2, Sort = "CODE", Order = DbOrder.ASC });
            Assert.True((bool)page["IsSuccessful"], (string)page["ErrorMessage"]);
            Assert.Equal(new[] { "C", "D" }, Codes(page));
            Assert.Equal(5, (int)page["TotalCount"]);
            var selected = client.Post(Org + "Paged", new { OrgId = root, PageIndex = 1, Limit = 2, Sort = "CODE", Order = DbOrder.ASC, SelectField = new[] { "ID", "CODE" } });
            Assert.True((bool)selected["IsSuccessful"], (string)selected["ErrorMessage"]);
            Assert.Equal(new[] { "A", "B" }, Codes(selected));

            using (var scope = ExampleHost.Scope())
            {
                var service = scope.Service();
                // Names are "root", "nD", "nC", "nB" and "nA"; NAME descending puts "root" first
                // because r sorts after n, and the rest fall into D, C, B, A.
                var ordered = service.GetOrderEntities<T_FM_ORGANIZATION>(null, new BaseFilter(root), orderBy: o => o.Desc(t => t.NAME).ThenAsc(t => t.CODE));
                Assert.Equal(new[] { "ROOT", "D", "C", "B", "A" }, ordered.Select(t => t.CODE));
                // BasePageFilter(3, 2) asks for page 3 of size 2; over five rows that page holds
                // only the fifth row, ROOT.
                var async = await service.GetOrderPageEntitiesSync<T_FM_ORGANIZATION>(null, new BasePageFilter(3, 2) { OrgId = root }, null, 0, 0, o => o.Asc(t => t.CODE));
                Assert.Equal(5, async.TotalCount);
                Assert.Equal(new[] { "ROOT" }, async.Items.Select(t => t.CODE));
                // The filter has no paging here, and the explicit arguments 2 and 1 return B and
                // C, the two rows that follow the first in ascending order.
                var window = service.GetOrderPageEntities<T_FM_ORGANIZATION>(null, new BasePageFilter { OrgId = root }, new Dictionary<string, string>(), 2, 1, o => o.Asc(t => t.CODE));
                Assert.Equal(new[] { "B", "C" }, window.Items.Select(t => t.CODE));
                // Only ID and CODE are selected, so NAME is null and each row formats as code plus
                // a bare colon; CODE descending with 2 rows gives ROOT and D.
                var raw = ((IUnitOfWork)scope.ServiceProvider.GetRequiredService<NORNEZA.Infrastructure.EF.EfDbContext>()).GetPageEntities<T_FM_ORGANIZATION>(t => t.ORG_ID == root, new Dictionary<string, DbOrder> { ["CODE"] = DbOrder.DESC }, new[] { "ID", "CODE" }, 2, 0, null);
                Assert.Equal(new[] { "ROOT:", "D:" }, raw.Items.Select(t => t.CODE + ":" + t.NAME));
            }
            OrgController.InRequest(c =>
            {
                var paged = c.OrderPagedSync(new BasePageFilter(1, 2) { OrgId = root, Sort = "CODE", Order = DbOrder.ASC }).GetAwaiter().GetResult();
                Assert.Equal(new[] { "A", "B" }, paged.Data.Select(t => t.CODE));
                // An unknown sort field gives an unsuccessful result rather than an exception that
                // escapes the action.
                Assert.False(c.OrderPagedSync(new BasePageFilter(1, 2) { OrgId = root, Sort = "NO_SUCH_FIELD" }).GetAwaiter().GetResult().IsSuccessful);
                // With true the rows are read without change tracking, so the context's tracker
                // stays empty.
                c.GetOrderPageEntitiesSync<T_FM_ORGANIZATION>(null, new BasePageFilter(1, 2) { OrgId = root }, true).GetAwaiter().GetResult();
                Assert.Empty(((Microsoft.EntityFrameworkCore.DbContext)c.Work).ChangeTracker.Entries());
                // With false both rows of the page become tracked, and since the earlier call
                // tracked nothing the count is exactly 2.
                c.ActionOrderPageEntitiesSync<T_FM_ORGANIZATION>(o => o.Asc(t => t.CODE), null, new BasePageFilter(1, 2) { OrgId = root }, false).GetAwaiter().GetResult();
                Assert.Equal(2, ((Microsoft.EntityFrameworkCore.DbContext)c.Work).ChangeTracker.Entries().Count());
            });
        }

        [Fact]
        public void UpdatesAllNamedAndBatch()
        {
            var root = NewRoot("U1");
            var client = ExampleHost.Client();
            var id = IdOf(root, "U1");
            // Update writes every field, so both CODE and NAME change.
            Assert.True((bool)client.Post(Org + "Update", new { ID = id, ORG_ID = root, PARENT_ID = root, CODE = "U1b", NAME = "all" })["IsSuccessful"]);
            var row = client.Get(Org + "Get?id=" + id)["Data"];
            Assert.Equal("U1b:all", (string)row["CODE"] + ":" + (string)row["NAME"]);

            // With fields=NAME only NAME is written; the CODE value "ignored" in the body is not
            // stored.
            Assert.True((bool)client.Post(Org + "UpdateFields?fields=NAME", new { ID = id, ORG_ID = root, PARENT_ID = root, CODE = "ignored", NAME = "named" })["IsSuccessful"]);
            row = client.Get(Org + "Get?id=" + id)["Data"];
            Assert.Equal("U1b:named", (string)row["CODE"] + ":" + (string)row["NAME"]);

            // PARENT_ID is cast to Guid? in both elements so that the two anonymous objects share
            // one type and can form an array.
            var batch = client.Post(Org + "BatchAdd", new[] { new { ID = Guid.NewGuid(), ORG_ID = root, PARENT_ID = (Guid?)root, CODE = "BA1", NAME = "b" }, new { ID = Guid.NewGuid(), ORG_ID = root, PARENT_ID = (Guid?)root, CODE = "BA2", NAME = "b" } });
            Assert.True((bool)batch["IsSuccessful"], (string)batch["ErrorMessage"]);
            using (var scope = ExampleHost.Scope())
            {
                var service = scope.Service();
                // The rows are loaded and changed inside one scope, then written back with a batch
                // update.
                var added = service.GetEntities<T_FM_ORGANIZATION>(t => t.CODE.StartsWith("BA"), new BaseFilter(root)).ToList();
                Assert.Equal(2, added.Count);
                added.ForEach(t => t.NAME = "batch");
                service.BantchUpdateEntity(added);
            }
            // A new client read shows that the batch update was saved, and not just changed in
            // memory.
            Assert.Equal(new[] { "batch", "batch" }, ExampleHost.Client().Post(Org + "Entities", new { OrgId = root }).Value<JArray>("Data").Where(t => ((string)t["CODE"]).StartsWith("BA")).Select(t => (string)t["NAME"]));
        }

        [Fact]
        public void DeleteForms()
        {
            var root = NewRoot("D1", "D1B", "D2", "D3", "D4", "D5");
            var client = ExampleHost.Client();
            // Delete removes the row as RealDelete does (the controller's comments say so); a row
            // flagged IS_DELETED stays stored but is left out of every read.
            var d1 = IdOf(root, "D1");
            Assert.True((bool)client.Get(Org + "Delete?id=" + d1)["IsSuccessful"]);
            Assert.DoesNotContain("D1", Codes(client.Post(Org + "Entities", new { OrgId = root })));
            using (var scope = ExampleHost.Scope())
            {
                // The raw SQL query returns no row at all for the deleted ID, so the row is
                // removed rather than flagged.
                Assert.Empty(scope.Service().SqlQuery(typeof(bool), "SELECT \"IS_DELETED\" FROM \"T_FM_ORGANIZATION\" WHERE \"ID\" = {0}", null, d1).Cast<bool>());
                // Stores a row whose IS_DELETED is already true, bypassing the API.
                var flagged = Child(root, "FLAGGED");
                flagged.IS_DELETED = true;
                scope.Service().AddAndGetEntity_noneBase(flagged);
            }
            // The flagged row is stored but left out of the API read.
            Assert.DoesNotContain("FLAGGED", Codes(client.Post(Org + "Entities", new { OrgId = root })));
            var d1b = IdOf(root, "D1B");
            // Setting IS_DELETED through UpdateEntity with false does not hide the row: D1B is
            // still listed afterwards.
            using (var scope = ExampleHost.Scope())
                scope.ServiceProvider.GetRequiredService<IRepository>().UpdateEntity(new T_FM_ORGANIZATION { ID = d1b, ORG_ID = root, PARENT_ID = root, CODE = "D1B", IS_DELETED = true }, false);
            Assert.Contains("D1B", Codes(client.Post(Org + "Entities", new { OrgId = root })));
            // D1B is deleted here so that it does not appear in the list of remaining codes below.
            client.Get(Org + "Delete?id=" + d1b);

            var d2 = IdOf(root, "D2");
            // RealDelete also leaves no row behind in the table.
            Assert.True((bool)client.Get(Org + "RealDelete?id=" + d2)["IsSuccessful"]);
            using (var scope = ExampleHost.Scope())
                Assert.Empty(scope.Service().SqlQuery(typeof(bool), "SELECT \"IS_DELETED\" FROM \"T_FM_ORGANIZATION\" WHERE \"ID\" = {0}", null, d2).Cast<bool>());

            // BatchDelete takes the IDs as one comma-separated string.
            var ids = IdOf(root, "D3") + "," + IdOf(root, "D4");
            Assert.True((bool)client.Get(Org + "BatchDelete?ids=" + ids)["IsSuccessful"]);
            // Only D5 and ROOT are left: D1, D1B, D2, D3 and D4 are gone and FLAGGED stays hidden.
            Assert.Equal(new[] { "D5", "ROOT" }, Codes(client.Post(Org + "Entities", new { OrgId = root })).OrderBy(c => c));
            // One value that is not a Guid makes the whole batch call unsuccessful.
            Assert.False((bool)client.Get(Org + "BatchDelete?ids=" + Guid.NewGuid() + ",not-a-guid")["IsSuccessful"]);

            var d5 = IdOf(root, "D5");
            OrgController.InRequest(c =>
            {
                // The array form fails as soon as any element is not a Guid.
                Assert.False(c.BatchDeleteArray(new[] { d5.ToString(), "bad" }).IsSuccessful);
                var serials = new SerialController();
                // The text forms are also checked on a controller for a different entity type; a
                // null ID list fails as well.
                Assert.False(serials.BatchDeleteText(d5 + ",bad").IsSuccessful);
                Assert.False(serials.RealBatchDeleteText(null).IsSuccessful);
                // With a valid ID alone the array form succeeds, which leaves only ROOT under this
                // root.
                Assert.True(c.BatchDeleteArray(new[] { d5.ToString() }).IsSuccessful);
            });
            Assert.Equal(new[] { "ROOT" }, Codes(client.Post(Org + "Entities", new { OrgId = root })));

            // RealDelete of a parent that still has a child is refused with a message, and both
            // rows remain, so the count is 2.
            var withChild = NewRoot("CHILD");
            var refused = client.Get(Org + "RealDelete?id=" + withChild);
            Assert.False((bool)refused["IsSuccessful"]);
            Assert.False(string.IsNullOrEmpty((string)refused["ErrorMessage"]));
            Assert.Equal(2, (int)client.Post(Org + "Count", new { OrgId = withChild })["Data"]);
        }

        /// <summary>
        /// A controller of the framework's own base, called inside a request scope of the example.
        /// </summary>
        public class OrgController : NORNEZATreeApiController<T_FM_ORGANIZATION>
        {
            /// <summary>
            /// These members expose the base controller's protected helpers so that tests can call
            /// them directly.
            /// </summary>
            public JsonActionResult<bool> BatchDeleteArray(string[] ids) => WitBatchDelete(ids);
            public Task<PagedActionResult<T_FM_ORGANIZATION>> OrderPagedSync(BasePageFilter filter) => WitOrderPagedSync(null, filter);
            /// <summary>
            /// UnifiedCommit runs exec and then the result function, which returns 1 here; a throw
            /// inside exec makes the result unsuccessful.
            /// </summary>
            public JsonActionResult<int> Unified(Action exec) => UnifiedCommit(exec, () => 1);
            /// <summary>
            /// The save function calls SaveChanges on the shared unit of work, so entities added in
            /// exec are written there.
            /// </summary>
            public JsonActionResult<int> Safe(Action exec) => WitSafeExecute(exec, () => UnitOfWork.SaveChanges());
#pragma warning disable CS0618
            /// <summary>
            /// With fail true the save result is divided by zero after SaveChanges, which throws
            /// and is expected to roll back what was saved.
            /// </summary>
            public JsonActionResult<int> Commit(Action exec, bool fail) => WitCommitTransaction(exec, () => UnitOfWork.SaveChanges() / (fail ? 0 : 1));
            /// <summary>
            /// CS0618 is the compiler warning for obsolete members; it is turned off only around
            /// these calls.
            /// </summary>
            public void CommitAction(Action exec, Action commit) => WitCommitTransaction(exec, commit);
            public void CommitAction(Action commit) => WitCommitTransaction(commit);
#pragma warning restore CS0618
            /// <summary>
            /// Gives tests the controller's unit of work so they can inspect its change tracker.
            /// </summary>
            public IUnitOfWork Work => UnitOfWork;

            /// <summary>
            /// The controller is built without arguments, so it is given an HttpContext whose
            /// RequestServices is this scope's provider. The finally block clears that context even
            /// when the action throws, so it does not outlive the scope.
            /// </summary>
            public static void InRequest(Action<OrgController> action)
            {
                using (var scope = ExampleHost.Scope())
                {
                    var accessor = scope.ServiceProvider.GetRequiredService<IHttpContextAccessor>();
                    accessor.HttpContext = new DefaultHttpContext { RequestServices = scope.ServiceProvider };
                    try
                    {
                        action(new OrgController());
                    }
                    finally
                    {
                        accessor.HttpContext = null;
                    }
                }
            }
        }

        /// <summary>
        /// A second controller on another entity type, used to check the text forms of the batch
        /// deletes.
        /// </summary>
        public class SerialController : NORNEZAApiController<T_PF_CODE_RULE_SERIAL>
        {
            public JsonActionResult<bool> BatchDeleteText(string ids) => WitBatchDelete(ids);
            public JsonActionResult<bool> RealBatchDeleteText(string ids) => WitRealBatchDelete(ids);
        }

        /// <summary>
        /// The new row uses the root as both organization and parent, and its name equals its code;
        /// no ID is set here.
        /// </summary>
        private static T_FM_ORGANIZATION Child(Guid root, string code) => new T_FM_ORGANIZATION { ORG_ID = root, PARENT_ID = root, CODE = code, NAME = code };

        [Fact]
        public void TransactionsCommitTogetherOrRollBack()
        {
            var root = NewRoot();
            // Counts the codes under the root that start with the prefix, using a fresh HTTP read
            // after all the commits.
            Func<string, int> count = code => Codes(ExampleHost.Client().Post(Org + "Entities", new { OrgId = root })).Count(c => c.StartsWith(code));
            OrgController.InRequest(c =>
            {
                // Both adds in one UnifiedCommit are saved together; when exec throws, UR1 is not
                // saved.
                Assert.True(c.Unified(() => { c.AddEntityNoCommit(Child(root, "UC1")); c.AddEntityNoCommit(Child(root, "UC2")); }).IsSuccessful);
                Assert.False(c.Unified(() => { c.AddEntityNoCommit(Child(root, "UR1")); throw new InvalidOperationException("stop"); }).IsSuccessful);
            });
            OrgController.InRequest(c =>
            {
                Assert.True(c.Safe(() => c.AddEntityNoCommit(Child(root, "WS1"))).IsSuccessful);
                // The failure message carries the exception's own text.
                var failed = c.Safe(() => { c.AddEntityNoCommit(Child(root, "WR1")); throw new InvalidOperationException("stop"); });
                Assert.False(failed.IsSuccessful);
                Assert.Contains("stop", failed.ErrorMessage);
            });
            OrgController.InRequest(c =>
            {
                // CT1 is committed; with fail true the division by zero rolls back CR1.
                Assert.True(c.Commit(() => c.AddEntityNoCommit(Child(root, "CT1")), false).IsSuccessful);
                Assert.False(c.Commit(() => c.AddEntityNoCommit(Child(root, "CR1")), true).IsSuccessful);
                // Here the exception from the commit action propagates to the caller instead of
                // becoming a result, and CR2 is rolled back even though SaveChanges ran.
                Assert.Throws<CodeException>(() => c.CommitAction(() => { }, () => { c.AddEntityNoCommit(Child(root, "CR2")); c.Work.SaveChanges(); throw new CodeException("E1", "coded"); }));
                Assert.Throws<CodeException>(() => c.CommitAction(() => { c.AddEntityNoCommit(Child(root, "CR3")); c.Work.SaveChanges(); throw new CodeException("E2", "coded"); }));
            });
            // Expected totals: both UC rows, one WS row and one CT row; none of the UR, WR or CR
            // rows.
            Assert.Equal(2, count("UC"));
            Assert.Equal(0, count("UR"));
            Assert.Equal(1, count("WS"));
            Assert.Equal(0, count("WR"));
            Assert.Equal(1, count("CT"));
            Assert.Equal(0, count("CR"));

            using (var scope = ExampleHost.Scope())
            {
                var service = scope.Service();
                var work = service.UnitWork();
                // Rows written by SaveChanges inside an explicit transaction are kept only once
                // CommitTransaction runs.
                work.BeginTransaction();
                service.AddEntityNoCommit(Child(root, "TX1"));
                service.AddEntityNoCommit(Child(root, "TX2"));
                work.SaveChanges();
                work.CommitTransaction();
            }
            using (var scope = ExampleHost.Scope())
            {
                var service = scope.Service();
                var work = service.UnitWork();
                work.BeginTransaction();
                service.AddEntityNoCommit(Child(root, "RB1"));
                work.SaveChanges();
                // The rollback discards RB1 even though SaveChanges has already sent it to the
                // database.
                work.RollbackTransaction();
            }
            Assert.Equal(2, count("TX"));
            Assert.Equal(0, count("RB"));
        }

        [Fact]
        public void SysParamsRowVersionAndSaveRules()
        {
            var root = NewRoot();
            using (var scope = ExampleHost.Scope())
            {
                var service = scope.Service();
                var org = Child(root, "P1");
                // SysParams is used as a dynamic object, so Color is an arbitrary key rather than
                // a declared property.
                dynamic sysParams = org.SysParams;
                sysParams.Color = "red";
                // Saving the organization also stores one parameter row per key, linked through
                // ENTITY_ID, with the key as CODE and the value as VALUE.
                service.AddEntity(org);
                var stored = service.GetEntities_noneBase<T_PF_PARAM>(t => t.ENTITY_ID == org.ID).Single();
                Assert.Equal("Color:red", stored.CODE + ":" + stored.VALUE);
            }
            using (var scope = ExampleHost.Scope())
            {
                // Including Nav_SysParams rebuilds the dynamic SysParams from the stored rows.
                var back = scope.Service().GetEntities<T_FM_ORGANIZATION>(t => t.CODE == "P1", new BaseFilter(root) { Include = new List<string> { "Nav_SysParams" } }).Single();
                Assert.Equal("red", (string)((dynamic)back.SysParams).Color);
            }

            var serial = new { ID = Guid.NewGuid(), ORG_ID = root, CODE_TYPE = 7, SERIAL = "RV1", NUM = 1, ROW_VERSION = 0 };
            var client = ExampleHost.Client();
            Assert.True((bool)client.Post("/api/CodeRuleSerial/Add", serial)["IsSuccessful"]);
            // The first update sends the current row version 0 and succeeds; the second repeats 0,
            // which is now stale, so it fails with the expected message.
            Assert.True((bool)client.Post("/api/CodeRuleSerial/Update", new { serial.ID, serial.ORG_ID, serial.CODE_TYPE, SERIAL = "RV2", serial.NUM, ROW_VERSION = 0 })["IsSuccessful"]);
            var stale = client.Post("/api/CodeRuleSerial/Update", new { serial.ID, serial.ORG_ID, serial.CODE_TYPE, SERIAL = "RV3", serial.NUM, ROW_VERSION = 0 });
            Assert.False((bool)stale["IsSuccessful"]);
            Assert.Contains("修改", (string)stale["ErrorMessage"]);
            // The rejected update leaves the stored SERIAL at RV2.
            Assert.Equal("RV2", (string)client.Get("/api/CodeRuleSerial/Get?id=" + serial.ID)["Data"]["SERIAL"]);

            using (var scope = ExampleHost.Scope())
            {
                var service = scope.Service();
                // A random six-character code keeps runs from colliding on unique codes.
                var code = "T" + Guid.NewGuid().ToString("N").Substring(0, 6);
                // A serial row with the item's code type and this code exists before the item is
                // added; after the add its STATUS reads 2.
                service.BantchAddEntity(new[] { new T_PF_CODE_RULE_SERIAL { ORG_ID = root, CODE_TYPE = T_TEST_ITEM.CodeType, SERIAL = code, NUM = 1 } });
                var item = new T_TEST_ITEM { ORG_ID = root, CODE = code, NAME = "中国A" };
                service.AddEntity(item);
                var saved = service.GetEntity<T_TEST_ITEM>(item.ID.ToString());
                // The acronym is the name's initials, then a semicolon, then the full spelling,
                // with the Latin A kept: "zgA;zhongguoA".
                Assert.Equal("zgA;zhongguoA", saved.NAME_ACRONYM);
                Assert.Equal(2, service.GetEntities<T_PF_CODE_RULE_SERIAL>(t => t.SERIAL == code, new BaseFilter(root)).Single().STATUS);

                // A second item with the same code is rejected on save, and the message contains
                // the expected text.
                var duplicate = Assert.ThrowsAny<Exception>(() => service.AddEntity(new T_TEST_ITEM { ORG_ID = root, CODE = code, NAME = "x" }));
                Assert.Contains("编码", duplicate.Message);
                // Two rows with the same code in one batch are rejected as well.
                Assert.ThrowsAny<Exception>(() => service.BantchAddEntity(new[] { new T_TEST_ITEM { ORG_ID = root, CODE = "same" }, new T_TEST_ITEM { ORG_ID = root, CODE = "same" } }));
                service.AddEntity(new T_TEST_ITEM { ORG_ID = root, CODE = code + "b", NAME = "测试" });

                // Only NAME is updated, in its own scope; a fresh scope then reads the acronym
                // computed for the new name.
                using (var update = ExampleHost.Scope())
                    update.Service().UpdateEntity(new T_TEST_ITEM { ID = item.ID, ORG_ID = root, CODE = code, NAME = "测试" }, "NAME");
                using (var read = ExampleHost.Scope())
                    Assert.Equal("cs;ceshi", read.Service().GetEntity<T_TEST_ITEM>(item.ID.ToString()).NAME_ACRONYM);
            }
        }

        [Fact]
        public async Task RuleBoundRowsFollowTheSessionRuleAndValidation()
        {
            var root = NewRoot();
            using (var scope = ExampleHost.Scope())
            {
                // Two rows, A and B, are added for the data-rule checks below.
                scope.Service().BantchAddEntity(new[] { new T_TEST_RULED { ORG_ID = root, CODE = "A", NAME = "a" }, new T_TEST_RULED { ORG_ID = root, CODE = "B", NAME = "b" } });
                // An empty NAME is rejected, and the message names the field.
                Assert.Contains("NAME", Assert.ThrowsAny<Exception>(() => scope.Service().AddEntity(new T_TEST_RULED { ORG_ID = root, CODE = "C", NAME = "" })).Message);
            }
            // A context built from the connection string alone still checks the rule on
            // SaveChangesAsync and throws DomainException.
            using (var db = new NORNEZA.Infrastructure.EF.EfDbContext(TestSettings.DefaultConn))
            {
                db.Add(new T_TEST_RULED { ORG_ID = root, CODE = "D", NAME = "" });
                await Assert.ThrowsAsync<DomainException>(() => db.SaveChangesAsync());
            }
            OrgController.InRequest(c =>
            {
                ((SimpleSession)NORNEZA.Infrastructure.Api.AppContext.CurrentSession).DataRule = new[] { "A" };
                // With the session's DataRule set to "A", reads of these rows return only A even
                // though B also exists.
                Assert.Equal(new[] { "A" }, c.GetEntities<T_TEST_RULED>(null, new BaseFilter(root)).Select(t => t.CODE));
                // The same restriction holds with an explicit org-filter type and a narrowed field
                // selection.
                Assert.Equal(new[] { "A" }, c.GetEntities<T_TEST_RULED>(null, new BaseFilter(root, FilterOrgTypeEnum.默认) { SelectField = new List<string> { "ID", "CODE" } }).Select(t => t.CODE));
            });
        }
    }
}
