/*
 * Integration tests against a local PostgreSQL database for ICommonService's raw SQL, paging,
 * serial-code and per-connection entity methods. Each test opens an ExampleHost scope, takes the
 * service from it and works in a freshly created table or a new org, so tests do not see each
 * other's rows. Writes made through the service are often checked with a separate EfDbContext or a
 * new scope, so the assertions see what was stored. The entity ByConn calls take a connection
 * string encrypted by TenantInfoMiddleware.EnDbConn, while the raw SQL ByConn calls take the plain
 * one.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using Npgsql;
using NORNEZA.Infrastructure.Api;
using NORNEZA.Infrastructure.Core;
using NORNEZA.Infrastructure.EF;
using Xunit;

namespace NORNEZA.Infrastructure.Tests
{
    public class SqlTests
    {
        /// <summary>
        /// Every raw SQL call here targets PostgreSQL.
        /// </summary>
        private const DataBaseType Pg = DataBaseType.Postgresql;

        public class SqlRow
        {
            public int ID { get; set; }
            public string NAME { get; set; }
        }

        private static string NewTable(ICommonService service)
        {
            // The name takes the first eight hex digits of a GUID, so each call creates a new
            // two-column table that no other test touches.
            var table = "sql_job_" + Guid.NewGuid().ToString("N").Substring(0, 8);
            service.ExecuteNonQueryByConn(Pg, TestSettings.DefaultConn, CommandType.Text, $"CREATE TABLE {table} (id int, name text)", null);
            return table;
        }

        [Fact]
        public void RawSqlThroughTheUnitOfWork()
        {
            using (var scope = ExampleHost.Scope())
            {
                var service = scope.Service();
                var table = NewTable(service);
                // The doubled braces survive string interpolation as {0} and {1}, which
                // ExecuteSqlCommand fills from the trailing arguments. Each insert reports one
                // affected row.
                Assert.Equal(1, service.ExecuteSqlCommand($"INSERT INTO {table} VALUES ({{0}}, {{1}})", 1, "a"));
                Assert.Equal(1, service.ExecuteSqlCommand($"INSERT INTO {table} VALUES ({{0}}, {{1}})", 2, "b"));

                var names = new List<string>();
                // Here the parameter is a named DbParameter matched to @min. The callback runs
                // while the reader is open, so rows must be copied out inside it.
                service.ExecuteReader($"SELECT name FROM {table} WHERE id >= @min ORDER BY id", null, new DbParameter[] { new NpgsqlParameter("min", 1) }, reader =>
                {
                    while (reader.Read()) names.Add(reader.GetString(0));
                });
                Assert.Equal(new[] { "a", "b" }, names);

                // SqlQuery maps the columns onto SqlRow's properties. The trailing 0 fills {0}, so
                // id > 0 keeps both rows, and their ID and NAME concatenate to 1a and 2b.
                var rows = service.SqlQuery(typeof(SqlRow), $"SELECT id, name FROM {table} WHERE id > {{0}} ORDER BY id", null, 0).Cast<SqlRow>().ToList();
                Assert.Equal(new[] { "1a", "2b" }, rows.Select(r => r.ID + r.NAME));
                // PostgreSQL returns count(*) as bigint, hence long and 2L.
                Assert.Equal(new[] { 2L }, service.SqlQuery(typeof(long), $"SELECT count(*) FROM {table}", null).Cast<long>());

                // The UPDATE has no WHERE, so both rows change and the call reports 2.
                Assert.Equal(2, service.ExecuteNonQuery(CommandType.Text, $"UPDATE {table} SET name = @name", null, new DbParameter[] { new NpgsqlParameter("name", "z") }));
                Assert.Equal(2L, service.ExecuteScalarByConn(Pg, TestSettings.DefaultConn, CommandType.Text, $"SELECT count(*) FROM {table} WHERE name = 'z'", null));
            }
        }

        [Fact]
        public void SqlByConnectionStringAndOpenConnection()
        {
            using (var scope = ExampleHost.Scope())
            {
                var service = scope.Service();
                var table = NewTable(service);
                // Rows 1 to 8, named n1 to n8, are the data every later assertion counts from.
                for (var i = 1; i <= 8; i++)
                    service.ExecuteNonQueryByConn(Pg, TestSettings.DefaultConn, CommandType.Text, $"INSERT INTO {table} VALUES (@id, @name)",
                        new DbParameter[] { new NpgsqlParameter("id", i), new NpgsqlParameter("name", "n" + i) });

                var ids = new List<int>();
                service.ExecuteReaderByConn(Pg, TestSettings.DefaultConn, CommandType.Text, $"SELECT id FROM {table} WHERE id > @min ORDER BY id",
                    new DbParameter[] { new NpgsqlParameter("min", 6) }, reader => { while (reader.Read()) ids.Add(reader.GetInt32(0)); });
                Assert.Equal(new[] { 7, 8 }, ids);
                Assert.Equal("n3", service.ExecuteScalarByConn(Pg, TestSettings.DefaultConn, CommandType.Text, $"SELECT name FROM {table} WHERE id = 3", null));
                // GetSqlCountByConn counts the rows the given query returns, here all 8.
                Assert.Equal(8, service.GetSqlCountByConn(Pg, TestSettings.DefaultConn, CommandType.Text, $"SELECT * FROM {table}", null));

                var page = new List<int>();
                // Page numbers start at 1: page 2 of size 3 skips ids 1 to 3 and returns 4, 5 and
                // 6.
                service.ExecuteReaderPageByConn(Pg, TestSettings.DefaultConn, CommandType.Text, $"SELECT id FROM {table} ORDER BY id", null, 2, 3,
                    reader => { while (reader.Read()) page.Add(reader.GetInt32(0)); });
                Assert.Equal(new[] { 4, 5, 6 }, page);

                // One connection, opened here and passed to the calls below.
                var conn = service.InitDbConnection(Pg, TestSettings.DefaultConn);
                // The trailing false keeps the connection open after the call, as the state check
                // confirms.
                service.ExecuteNonQueryByConn(Pg, conn, CommandType.Text, $"DELETE FROM {table} WHERE id = 8", null, false);
                Assert.Equal(ConnectionState.Open, conn.State);
                Assert.Equal(7L, service.ExecuteScalarByConn(Pg, conn, CommandType.Text, $"SELECT count(*) FROM {table}", false));
                page.Clear();
                // With id 8 deleted, seven rows remain, so page 3 of size 3 holds only id 7.
                service.ExecuteReaderPageByConn(Pg, conn, CommandType.Text, $"SELECT id FROM {table} ORDER BY id", null, 3, 3,
                    reader => { while (reader.Read()) page.Add(reader.GetInt32(0)); }, false);
                Assert.Equal(new[] { 7 }, page);
                Assert.Equal(ConnectionState.Open, conn.State);
                // Without the false flag, the call closes the passed connection when it finishes.
                service.ExecuteReaderByConn(Pg, conn, CommandType.Text, $"SELECT 1", null, reader => reader.Read());
                Assert.Equal(ConnectionState.Closed, conn.State);

                // DataBaseType.SQL is rejected for paging with this exact message.
                var error = Assert.Throws<Exception>(() => service.ExecuteReaderPageByConn(DataBaseType.SQL, TestSettings.DefaultConn, CommandType.Text, "SELECT 1", null, 1, 3, reader => { }));
                Assert.Equal("不支持的数据库类型", error.Message);
                // A page size of 0 is rejected before any query runs, with its own message.
                Assert.Equal("请填写每页条数", Assert.Throws<Exception>(() => service.ExecuteReaderPageByConn(Pg, TestSettings.DefaultConn, CommandType.Text, "SELECT 1", null, 1, 0, reader => { })).Message);
            }
        }

        [Fact]
        public void RuleCodesTakeFreeSerialsInOrder()
        {
            using (var scope = ExampleHost.Scope())
            {
                var service = scope.Service();
                // A new org and a random code type from 1000 upwards keep this rule and its
                // serials apart from any other rows.
                var org = service.NewOrg("rule");
                var codeType = new Random().Next(1000, int.MaxValue);
                var today = DateTime.Now.ToString("yyyyMMdd");
                // The rule starts with IS_IGNORE_DATE false, so at first only serials whose
                // DATE_VALUE equals today's date are handed out.
                service.ExecuteNonQueryByConn(Pg, TestSettings.DefaultConn, CommandType.Text,
                    "INSERT INTO \"T_PF_CODE_RULE\" (\"CODE_TYPE\", \"ORG_ID\", \"ENABLE_STATUS\", \"IS_IGNORE_DATE\", \"TAKE_RETAIN_MIN\") VALUES (@type, @org, 0, false, 5)",
                    new DbParameter[] { new NpgsqlParameter("type", codeType), new NpgsqlParameter("org", org.ID) });
                // Serials are inserted out of order (3, 1, 2, 4) to show that codes are handed out
                // by NUM, not by insertion order. OLD has NUM 0 and a different DATE_VALUE.
                var serials = new[] { 3, 1, 2, 4 }.Select(n => new T_PF_CODE_RULE_SERIAL { ORG_ID = org.ID, CODE_TYPE = codeType, NUM = n, SERIAL = "S" + n, DATE_VALUE = today }).ToList();
                serials.Add(new T_PF_CODE_RULE_SERIAL { ORG_ID = org.ID, CODE_TYPE = codeType, NUM = 0, SERIAL = "OLD", DATE_VALUE = "19990101" });
                service.BantchAddEntity(serials);

                // The two lowest free NUMs for today are 1 and 2, so the result is their serials
                // joined with a comma.
                Assert.Equal("S1,S2", service.GetRuleCodes(new CodeRuleParam { OrgId = org.ID, CodeType = codeType, Count = 2 }));
                List<T_PF_CODE_RULE_SERIAL> taken;
                // A new scope gives a fresh context, so the check reads what was saved.
                using (var read = ExampleHost.Scope())
                    taken = read.Service().GetEntities<T_PF_CODE_RULE_SERIAL>(t => t.CODE_TYPE == codeType && t.STATUS == 1, new BaseFilter(org.ID)).OrderBy(t => t.NUM).ToList();
                Assert.Equal(new[] { "S1", "S2" }, taken.Select(t => t.SERIAL));
                // Taking a serial sets STATUS to 1, raises ROW_VERSION to 1 and fills
                // RELEASE_TIME.
                Assert.All(taken, t => Assert.Equal(1, t.ROW_VERSION));
                Assert.All(taken, t => Assert.NotNull(t.RELEASE_TIME));

                // IsUpdate false returns the next free serial without taking it; the last call
                // shows that S3 is still free.
                Assert.Equal("S3", service.GetRuleCodes(new CodeRuleParam { OrgId = org.ID, CodeType = codeType, Count = 1, IsUpdate = false }));
                // Only S3 and S4 remain for today, one short of the three asked for, so the call
                // throws with a message naming the code type.
                var shortage = Assert.Throws<Exception>(() => service.GetRuleCodes(new CodeRuleParam { OrgId = org.ID, CodeType = codeType, Count = 3 }));
                Assert.Equal("流水码[" + codeType + "]不足，请联系系统管理员", shortage.Message);

                service.ExecuteNonQueryByConn(Pg, TestSettings.DefaultConn, CommandType.Text, "UPDATE \"T_PF_CODE_RULE\" SET \"IS_IGNORE_DATE\" = true WHERE \"CODE_TYPE\" = @type",
                    new DbParameter[] { new NpgsqlParameter("type", codeType) });
                // Once dates are ignored, OLD joins the pool and comes first because its NUM is 0,
                // giving OLD, S3, S4.
                Assert.Equal("OLD,S3,S4", service.GetRuleCodes(new CodeRuleParam { OrgId = org.ID, CodeType = codeType, Count = 3 }));
            }
        }

        [Fact]
        public void EntityWritesByConnectionAndByTenant()
        {
            // NewTenant sets up a tenant whose rows the checks below find under
            // TestSettings.TenantConn.
            var tenant = ExampleHost.NewTenant();
            using (var scope = ExampleHost.Scope())
            {
                var service = scope.Service();
                // The entity ByConn calls take the connection string in its encrypted form.
                var conn = TenantInfoMiddleware.EnDbConn(TestSettings.TenantConn);
                var id = Guid.NewGuid();
                service.AddEntityByConn(new T_FM_ORGANIZATION { ID = id, ORG_ID = id, CODE = "C1", NAME = "byconn" }, conn);
                // Reads use a new EfDbContext on the plain tenant connection to see what was
                // stored.
                using (var db = new EfDbContext(TestSettings.TenantConn))
                    Assert.Equal("byconn", db.GetEntities<T_FM_ORGANIZATION>(t => t.ID == id).Single().NAME);
                // The scope's own database does not get the row, even with org rules ignored.
                Assert.Empty(service.GetEntities<T_FM_ORGANIZATION>(t => t.ID == id, new BaseFilter { IgnoreOrgRule = true }));

                // Only the listed NAME column is written: CODE stays C1 although the object
                // carries C2.
                service.UpdateEntityByConn(new T_FM_ORGANIZATION { ID = id, ORG_ID = id, CODE = "C2", NAME = "renamed" }, conn, "NAME");
                using (var db = new EfDbContext(TestSettings.TenantConn))
                {
                    var row = db.GetEntities<T_FM_ORGANIZATION>(t => t.ID == id).Single();
                    Assert.Equal("renamed", row.NAME);
                    Assert.Equal("C1", row.CODE);
                }
                service.DeleteEntityByConn<T_FM_ORGANIZATION>(id, conn);
                using (var db = new EfDbContext(TestSettings.TenantConn))
                    Assert.Empty(db.GetEntities<T_FM_ORGANIZATION>(t => t.ID == id));

                var tid = Guid.NewGuid();
                // The ByTenant calls take a tenant name instead of a connection and reach the same
                // tenant database.
                service.AddEntityByTenant(new T_FM_ORGANIZATION { ID = tid, ORG_ID = tid, CODE = "T1", NAME = "bytenant" }, tenant);
                service.UpdateEntityByTenant(new T_FM_ORGANIZATION { ID = tid, ORG_ID = tid, CODE = "T1", NAME = "tenant2" }, tenant, "NAME");
                using (var db = new EfDbContext(TestSettings.TenantConn))
                    Assert.Equal("tenant2", db.GetEntities<T_FM_ORGANIZATION>(t => t.ID == tid).Single().NAME);
                service.DeleteEntityByTenant<T_FM_ORGANIZATION>(tid, tenant);
                using (var db = new EfDbContext(TestSettings.TenantConn))
                    Assert.Empty(db.GetEntities<T_FM_ORGANIZATION>(t => t.ID == tid));
            }
        }

        [Fact]
        public void RowVersionedUpdateByConnectionSavesAndBumpsTheVersion()
        {
            using (var scope = ExampleHost.Scope())
            {
                var service = scope.Service();
                var conn = TenantInfoMiddleware.EnDbConn(TestSettings.DefaultConn);
                var org = service.NewOrg("rowversion");
                var serial = new T_PF_CODE_RULE_SERIAL { ID = Guid.NewGuid(), ORG_ID = org.ID, CODE_TYPE = 1, NUM = 1, SERIAL = "V1", DATE_VALUE = "20260101" };
                service.AddEntityByConn(serial, conn);

                // The update carries the same unset ROW_VERSION as the new row; the save succeeds
                // and raises the stored version to 1.
                service.UpdateEntityByConn(new T_PF_CODE_RULE_SERIAL { ID = serial.ID, ORG_ID = org.ID, CODE_TYPE = 1, NUM = 1, SERIAL = "V2", DATE_VALUE = "20260101" }, conn);
                using (var db = new EfDbContext(TestSettings.DefaultConn))
                {
                    var row = db.GetEntities<T_PF_CODE_RULE_SERIAL>(t => t.ID == serial.ID).Single();
                    Assert.Equal("V2", row.SERIAL);
                    Assert.Equal(1, row.ROW_VERSION);
                }
                // A second update with the same unset ROW_VERSION no longer matches the stored 1,
                // so it is refused with RowVersionException.
                Assert.Throws<RowVersionException>(() => service.UpdateEntityByConn(new T_PF_CODE_RULE_SERIAL { ID = serial.ID, ORG_ID = org.ID, SERIAL = "V3" }, conn));
            }
        }

        [Fact]
        public void DeleteByExpressionWithAnEmptyConnectionUsesTheDefaultDatabase()
        {
            using (var scope = ExampleHost.Scope())
            {
                var service = scope.Service();
                var org = service.NewOrg("emptyconn");
                // An empty connection string falls back to the default database, which the check
                // then reads.
                service.DeleteEntityByConn<T_FM_ORGANIZATION>(t => t.ID == org.ID, "");
                using (var db = new EfDbContext(TestSettings.DefaultConn))
                    Assert.Empty(db.GetEntities<T_FM_ORGANIZATION>(t => t.ID == org.ID));
            }
        }
    }
}
