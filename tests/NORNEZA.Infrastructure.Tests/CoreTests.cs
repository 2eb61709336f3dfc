/*
 * Checks the core query helpers against in-memory data. FilterRule, FilterGroup and BaseFilter
 * build LINQ predicates over an IQueryable of Row, and SetQueryableOrder and Orderable sort it.
 * WebUtils calls go to a local HttpStub whose canned reply and recorded request are inspected. A
 * message XML file is loaded through InitUtils, and the hash and conversion helpers are checked on
 * edge inputs. Rows builds a fresh list on every call, so a test can add rows without affecting
 * any other test.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using NORNEZA.Infrastructure.Core;
using NORNEZA.Infrastructure.Core.Utils;
using Xunit;

namespace NORNEZA.Infrastructure.Tests
{
    public class CoreTests
    {
        /// <summary>
        /// The upper-case property names match the field names used in rules. Nav_Parent gives a
        /// nested property for dotted paths, and the nullable ORG_ID lets rules compare against a
        /// Guid or null.
        /// </summary>
        public class Row
        {
            public int ID { get; set; }
            public string NAME { get; set; }
            public int NUM { get; set; }
            public Guid? ORG_ID { get; set; }
            public Row Nav_Parent { get; set; }
        }

        /// <summary>
        /// Created once per test run, so the Guid in row 1 and the filter values in the conversion
        /// test are the same.
        /// </summary>
        private static readonly Guid Org = Guid.NewGuid();

        /// <summary>
        /// The root row is not in the list. Row 3's parent is named "other", so a rule on
        /// Nav_Parent.NAME equal to root matches only rows 1 and 2.
        /// </summary>
        private static List<Row> Rows()
        {
            var root = new Row { ID = 0, NAME = "root", NUM = 0 };
            return new List<Row>
            {
                new Row { ID = 1, NAME = "alpha", NUM = 10, ORG_ID = Org, Nav_Parent = root },
                new Row { ID = 2, NAME = "beta", NUM = 20, Nav_Parent = root },
                new Row { ID = 3, NAME = "gamma", NUM = 30, Nav_Parent = new Row { NAME = "other" } },
            };
        }

        /// <summary>
        /// Builds the rule's predicate for Row, applies it to the three rows and returns the
        /// matching IDs in list order.
        /// </summary>
        private static int[] Apply(FilterRule rule)
        {
            return Rows().AsQueryable().Where(rule.BuildExpression<Row>()).Select(t => t.ID).ToArray();
        }

        /// <summary>
        /// The value is passed as a string and is expected to be converted to the field's type.
        /// "num" expects a case-insensitive field match, and an unknown field is expected to add no
        /// condition, so all three rows pass. For NAME at least beta, alpha fails while beta and
        /// gamma pass.
        /// </summary>
        [Theory]
        [InlineData("NUM", "20", FilterOperate.Equal, new[] { 2 })]
        [InlineData("NUM", "20", FilterOperate.NotEqual, new[] { 1, 3 })]
        [InlineData("NUM", "20", FilterOperate.LessThan, new[] { 1 })]
        [InlineData("NUM", "20", FilterOperate.LessThanOrEqual, new[] { 1, 2 })]
        [InlineData("NUM", "20", FilterOperate.GreaterThan, new[] { 3 })]
        [InlineData("NUM", "20", FilterOperate.GreaterThanOrEqual, new[] { 2, 3 })]
        [InlineData("NAME", "beta", FilterOperate.GreaterThanOrEqual, new[] { 2, 3 })]
        [InlineData("NAME", "al", FilterOperate.StartsWith, new[] { 1 })]
        [InlineData("NAME", "ta", FilterOperate.EndsWith, new[] { 2 })]
        [InlineData("NAME", "mm", FilterOperate.Contains, new[] { 3 })]
        [InlineData("num", "30", FilterOperate.Equal, new[] { 3 })]
        [InlineData("Nav_Parent.NAME", "root", FilterOperate.Equal, new[] { 1, 2 })]
        [InlineData("NO_SUCH_FIELD", "x", FilterOperate.Equal, new[] { 1, 2, 3 })]
        public void FilterRuleBuildsPredicateForEachOperator(string field, string value, FilterOperate op, int[] expected)
        {
            Assert.Equal(expected, Apply(new FilterRule(field, value, op)));
        }

        [Fact]
        public void FilterRuleConvertsGuidAndNullValues()
        {
            // The Guid is matched whether it is given as a string or as a Guid.
            Assert.Equal(new[] { 1 }, Apply(new FilterRule("ORG_ID", Org.ToString())));
            Assert.Equal(new[] { 1 }, Apply(new FilterRule("ORG_ID", Org)));
            // A null value matches rows whose ORG_ID is null, which are rows 2 and 3.
            Assert.Equal(new[] { 2, 3 }, Apply(new FilterRule("ORG_ID", null)));
        }

        [Fact]
        public void FilterGroupsCombineWithAndOr()
        {
            // The root group is expected to combine with AND: NUM over 10 and (NAME beta or
            // gamma). Row 1 fails on NUM, which leaves rows 2 and 3.
            var filter = new BaseFilter();
            filter.FilterGroup.Rules.Add(new FilterRule("NUM", 10, FilterOperate.GreaterThan));
            var or = new FilterGroup(false);
            or.Rules.Add(new FilterRule("NAME", "beta"));
            or.Rules.Add(new FilterRule("NAME", "gamma"));
            filter.FilterGroup.Groups.Add(or);
            var and = Rows().AsQueryable().Where(filter.BuildExpression<Row>(null)).Select(t => t.ID).ToArray();
            Assert.Equal(new[] { 2, 3 }, and);

            // With OR at the root and the rule changed to NUM equal to 10, row 1 matches the rule
            // and rows 2 and 3 match the nested group, so all rows pass.
            filter.FilterGroup.IsAnd = false;
            filter.FilterGroup.Rules.Clear();
            filter.FilterGroup.Rules.Add(new FilterRule("NUM", 10));
            Assert.Equal(new[] { 1, 2, 3 }, Rows().AsQueryable().Where(filter.FilterGroup.BuildExpression<Row>()).Select(t => t.ID).ToArray());
            // An empty group is expected to build a predicate that keeps every row.
            Assert.Equal(3, Rows().AsQueryable().Where(new FilterGroup().BuildExpression<Row>()).Count());

            // And and Or join two lambdas with different parameter names. NUM over 10 and under 30
            // keeps only row 2, while NUM over 10 or equal to 10 keeps all three.
            System.Linq.Expressions.Expression<Func<Row, bool>> a = x => x.NUM > 10;
            Assert.Equal(new[] { 2 }, Rows().AsQueryable().Where(a.And(y => y.NUM < 30)).Select(t => t.ID).ToArray());
            Assert.Equal(new[] { 1, 2, 3 }, Rows().AsQueryable().Where(a.Or(y => y.NUM == 10)).Select(t => t.ID).ToArray());
        }

        [Fact]
        public void OrderingByFieldDirectionAndThenBy()
        {
            var rows = Rows();
            rows.Add(new Row { ID = 4, NAME = "alpha", NUM = 5 });
            // Row 4 (alpha, 5) is added first. Descending by NUM gives 30, 20, 10, 5, that is IDs
            // 3, 2, 1, 4. The description of DbOrder.DESC is expected to be a direction string
            // that SetQueryableOrder accepts.
            var desc = rows.AsQueryable().SetQueryableOrder("NUM", DbOrder.DESC.GetDescription(), false);
            Assert.Equal(new[] { 3, 2, 1, 4 }, desc.Select(t => t.ID).ToArray());
            // A third argument of true is expected to add a then-by. The two alpha rows sort by
            // NUM descending, 1 (10) before 4 (5), followed by beta and gamma.
            var byName = rows.AsQueryable().SetQueryableOrder("NAME", "ASC", false).SetQueryableOrder("NUM", "desc", true);
            Assert.Equal(new[] { 1, 4, 2, 3 }, byName.Select(t => t.ID).ToArray());

            // Ascending by NAME then NUM puts row 4 (5) before row 1 (10). The descending calls on
            // the same object give gamma, beta, then alpha with NUM descending, that is 3, 2, 1,
            // 4.
            var orderable = new Orderable<Row>(rows.AsQueryable());
            orderable.Asc(t => t.NAME).ThenAsc(t => t.NUM);
            Assert.Equal(new[] { 4, 1, 2, 3 }, orderable.Queryable.Select(t => t.ID).ToArray());
            orderable.Desc(t => t.NAME).ThenDesc(t => t.NUM);
            Assert.Equal(new[] { 3, 2, 1, 4 }, orderable.Queryable.Select(t => t.ID).ToArray());
        }

        [Fact]
        public void WebUtilsSendsThroughApiHelper()
        {
            // The stub answers every request with its Reply text and records the method, headers,
            // body and query of the last request.
            using (var server = new HttpStub("{\"IsSuccessful\":true,\"Data\":{\"ID\":7,\"NAME\":\"x\"},\"TotalCount\":1}"))
            {
                // Get is expected to POST a filter on field ID and to send the token and tenant as
                // headers.
                var row = WebUtils.Get<Row>(server.Url + "Get", "7", "tok", "t1");
                Assert.Equal(7, row.ID);
                Assert.Equal("POST", server.Method);
                Assert.Equal("tok", server.Headers["Token"]);
                Assert.Equal("t1", server.Headers["Tenant"]);
                Assert.Contains("\"Field\":\"ID\"", server.Body);

                server.Reply = "{\"IsSuccessful\":true,\"Data\":[{\"ID\":1},{\"ID\":2}],\"TotalCount\":42}";
                int total = 0;
                // TotalCount from the reply comes back through the ref argument. No tenant is
                // given, so no Tenant header is expected.
                var list = WebUtils.List<Row>(server.Url + "List", new BaseFilter(), ref total, "tok");
                Assert.Equal(new[] { 1, 2 }, list.Select(t => t.ID).ToArray());
                Assert.Equal(42, total);
                Assert.Null(server.Headers["Tenant"]);

                // Delete is expected to use GET with the id escaped in the query string, a space
                // becoming %20.
                Assert.True(WebUtils.Delete(server.Url + "Delete", "a b", "tok"));
                Assert.Equal("GET", server.Method);
                Assert.Equal("?id=a%20b", server.Query);

                // On a reply with IsSuccessful false, Save returns false and hands the server's
                // error message back through msg, and Get returns null.
                server.Reply = "{\"IsSuccessful\":false,\"ErrorMessage\":\"denied\"}";
                string msg = null;
                Assert.False(WebUtils.Save(server.Url + "Save", new Row(), "tok", ref msg));
                Assert.Equal("denied", msg);
                Assert.Null(WebUtils.Get<Row>(server.Url + "Get", "tok"));

                // Data here is a JSON string holding an object; ExecuteByResolving is expected to
                // parse that inner string into a Row with ID 9.
                server.Reply = "{\"IsSuccessful\":true,\"Data\":\"{\\\"ID\\\":9}\"}";
                Assert.Equal(9, WebUtils.ExecuteByResolving<Row>(server.Url + "Run", new { }, "tok").ID);
            }
        }

        [Fact]
        public void MessageFormatsLoadFromMessageXml()
        {
            // The file must exist in the base directory before InitUtils.Init, which is expected
            // to load it. A message without a name is expected to be skipped.
            var file = Path.Combine(AppContext.BaseDirectory, "MessageCoreTest.xml");
            File.WriteAllText(file, "<messages><message name=\"T001\"><item lang=\"zh\">错误{0}</item><item lang=\"\">error {0}</item></message><message><item>skipped</item></message></messages>");
            try
            {
                InitUtils.Init();
                // Lookups by name and language are expected to ignore case. "en" has no item of
                // its own, so it falls back to the item whose lang is empty.
                Assert.Equal("错误{0}", LibMessageFormatManager.Instance.GetMessageFormat("t001", "ZH"));
                Assert.Equal("error {0}", LibMessageFormatManager.Instance.GetMessageFormat("T001", "en"));
                // An unknown message name is expected to throw exactly Exception, not a subtype.
                Assert.Throws<Exception>(() => LibMessageFormatManager.Instance.GetMessageFormat("T404", "zh"));
            }
            finally
            {
                File.Delete(file);
            }
        }

        [Fact]
        public void HashUtilAndLibUtilsRules()
        {
            // The MD5 of "abc" is the standard test value, expected in upper-case hex. rand_string
            // is expected to give upper-case hex by default, and only digits with
            // RandomTypeEnum.Number.
            Assert.Equal("900150983CD24FB0D6963F7D28E17F72", HashUtil.GetMD5("abc"));
            var hex = HashUtil.rand_string(32);
            Assert.Equal(32, hex.Length);
            Assert.True(hex.All(c => "0123456789ABCDEF".Contains(c)));
            Assert.True(HashUtil.rand_string(20, RandomTypeEnum.Number).All(char.IsDigit));

            // The conversion helpers are expected to return a default on null or unparsable input:
            // 0, an empty string, null, or 0m.
            Assert.Equal(0, LibUtils.ToInt(null));
            Assert.Equal(0, "x".ToInt());
            Assert.Equal(12, "12".ToInt());
            Assert.Equal(string.Empty, LibUtils.ToString(DBNull.Value));
            Assert.True(LibUtils.ToBoolean("是"));
            Assert.False(LibUtils.ToBoolean("否"));
            Assert.Null(LibUtils.ToGuid("bad"));
            Assert.Null(LibUtils.ToDateTime("bad"));
            Assert.Equal(0m, LibUtils.ToDecimal("bad"));
            // Compare is expected to give 0 both when one side is null and for strings that differ
            // only in case.
            Assert.Equal(0, LibUtils.Compare(null, "a"));
            Assert.Equal(0, LibUtils.Compare("ABC", "abc"));
        }
    }
}
