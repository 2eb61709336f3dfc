/*
 * End-to-end tests of how a request's tenant, root org and Redis caching decide where entities are
 * read and written. Requests go through ExampleHost clients, optionally for a tenant or a root
 * org, and results are checked directly in the default or tenant PostgreSQL database.
 * TenantInfoMiddleware resolves a tenant to a connection string, and EnDbConn and DesDbConn
 * convert connection strings to and from their encrypted form. Tests that change the process-wide
 * ConfigurationManager restore it in finally blocks, because later tests share those settings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.Extensions.DependencyInjection;
using NORNEZA.Infrastructure.Api;
using NORNEZA.Infrastructure.Api.Redis;
using NORNEZA.Infrastructure.Core;
using NORNEZA.Infrastructure.EF;
using Xunit;

namespace NORNEZA.Infrastructure.Tests
{
    public class TenancyTests
    {
        /// <summary>
        /// Request body for an organization that is its own org: ID and ORG_ID are the same GUID,
        /// and CODE and NAME both take the given name.
        /// </summary>
        private static object Org(Guid id, string name) => new { ID = id, ORG_ID = id, CODE = name, NAME = name };

        /// <summary>
        /// Checks a database directly through a new context, outside the host and its tenant
        /// routing.
        /// </summary>
        private static bool InDb(string conn, Guid id)
        {
            using (var db = new EfDbContext(conn))
                return db.GetEntities<T_FM_ORGANIZATION>(t => t.ID == id).Any();
        }

        [Fact]
        public void TenantHeaderChoosesTheDatabase()
        {
            var tenant = ExampleHost.NewTenant();
            var plain = Guid.NewGuid();
            // Without a tenant the row must land only in the default database; with the tenant it
            // lands only in the tenant database.
            Assert.True((bool)ExampleHost.Client().Post("/api/Organization/Add", Org(plain, "plain"))["IsSuccessful"]);
            var inTenant = Guid.NewGuid();
            Assert.True((bool)ExampleHost.Client(tenant).Post("/api/Organization/Add", Org(inTenant, "tenant"))["IsSuccessful"]);

            Assert.True(InDb(TestSettings.DefaultConn, plain));
            Assert.False(InDb(TestSettings.TenantConn, plain));
            Assert.True(InDb(TestSettings.TenantConn, inTenant));
            Assert.False(InDb(TestSettings.DefaultConn, inTenant));
            Assert.Equal("tenant", (string)ExampleHost.Client(tenant).Get("/api/Organization/Get?id=" + inTenant)["Data"]["NAME"]);
        }

        [Fact]
        public void TenantConnectionFromConnApiWhenRedisHasNone()
        {
            var tenant = "api" + Guid.NewGuid().ToString("N").Substring(0, 8);
            // The stub serves the encrypted tenant connection string and records the query it was
            // called with, read back as api.Query.
            using (var api = new HttpStub(TenantInfoMiddleware.EnDbConn(TestSettings.TenantConn)))
            {
                ExampleHost.Client();
                ConfigurationManager.AppSettings["ConnApiUrl"] = api.Url;
                try
                {
                    Assert.Equal(TestSettings.TenantConn, TenantInfoMiddleware.GetDbConn(tenant));
                    // The lookup sends the tenant code, the ConnDataKey and the TenantConnKey as
                    // query parameters.
                    Assert.Equal($"?code={tenant}&deskey={TestSettings.ConnDataKey}&tenantKey={TestSettings.TenantConnKey}", api.Query);
                    var id = Guid.NewGuid();
                    Assert.True((bool)ExampleHost.Client(tenant).Post("/api/Organization/Add", Org(id, "api"))["IsSuccessful"]);
                    Assert.True(InDb(TestSettings.TenantConn, id));
                }
                finally
                {
                    // Cleared in finally because the setting is process-wide.
                    ConfigurationManager.AppSettings["ConnApiUrl"] = null;
                }
            }
            // With ConnApiUrl cleared, the same tenant resolves to the default connection.
            Assert.Equal(TestSettings.DefaultConn, TenantInfoMiddleware.GetDbConn(tenant));
            var cipher = TenantInfoMiddleware.EnDbConn(TestSettings.TenantConn);
            Assert.Equal(TestSettings.TenantConn, TenantInfoMiddleware.DesDbConn(cipher));
            // Without ConnDataKey, encryption fails; the key is then restored for later tests.
            ConfigurationManager.AppSettings["ConnDataKey"] = null;
            try
            {
                Assert.ThrowsAny<Exception>(() => TenantInfoMiddleware.EnDbConn(TestSettings.TenantConn));
            }
            finally
            {
                ConfigurationManager.AppSettings["ConnDataKey"] = TestSettings.ConnDataKey;
            }
        }

        /// <summary>
        /// Its constructor takes a tenant, which the tenant-aware migrations assembly fills from
        /// the current request.
        /// </summary>
        public class TenantMigration : Migration
        {
            public TenantMigration(string tenant) { Tenant = tenant; }
            public string Tenant { get; }
            protected override void Up(MigrationBuilder migrationBuilder) { }
        }

        /// <summary>
        /// Parameterless; the same assembly must still create it.
        /// </summary>
        public class PlainMigration : Migration
        {
            protected override void Up(MigrationBuilder migrationBuilder) { }
        }

        [Fact]
        public async System.Threading.Tasks.Task MigrationsGetTheRequestTenant()
        {
            var tenant = ExampleHost.NewTenant();
            using (var scope = ExampleHost.Scope())
            {
                // A DefaultHttpContext that uses the scope's services and carries a Tenant header
                // lets the middleware run outside the web host. Its next delegate does nothing.
                var request = new Microsoft.AspNetCore.Http.DefaultHttpContext { RequestServices = scope.ServiceProvider };
                request.Request.Headers["Tenant"] = tenant;
                await new TenantInfoMiddleware(c => System.Threading.Tasks.Task.CompletedTask).InvokeAsync(request);
                // After the middleware runs, the EfDbContext resolved from the same scope holds
                // the tenant's connection string.
                var context = scope.ServiceProvider.GetRequiredService<EfDbContext>();
                Assert.Equal(TestSettings.TenantConn, context.ConnectionString);
                var assembly = context.GetService<IMigrationsAssembly>();
                Assert.IsType<MigrationByTenantAssembly>(assembly);
                // CreateMigration passes the request's tenant into TenantMigration's constructor
                // and sets ActiveProvider from its second argument.
                var migration = Assert.IsType<TenantMigration>(assembly.CreateMigration(typeof(TenantMigration).GetTypeInfo(), "Npgsql.EntityFrameworkCore.PostgreSQL"));
                Assert.Equal(tenant, migration.Tenant);
                Assert.Equal("Npgsql.EntityFrameworkCore.PostgreSQL", migration.ActiveProvider);
                Assert.IsType<PlainMigration>(assembly.CreateMigration(typeof(PlainMigration).GetTypeInfo(), "Npgsql.EntityFrameworkCore.PostgreSQL"));
            }
        }

        [Fact]
        public void RootOrgHeaderScopesOneRequest()
        {
            var a = Guid.NewGuid();
            var b = Guid.NewGuid();
            var client = ExampleHost.Client();
            client.Post("/api/Organization/Add", Org(a, "A"));
            client.Post("/api/Organization/Add", Org(b, "B"));

            // With root org a on the request, asking for org b returns only a, so the root org
            // takes precedence over OrgId for that request.
            var scoped = ExampleHost.Client(rootOrgId: a.ToString()).Post("/api/Organization/Entities", new { OrgId = b });
            Assert.Equal(new[] { a }, scoped["Data"].Select(t => (Guid)t["ID"]));
            // A later request without it gets b, so the override does not carry over to the next
            // request.
            var next = client.Post("/api/Organization/Entities", new { OrgId = b });
            Assert.Equal(new[] { b }, next["Data"].Select(t => (Guid)t["ID"]));
            // With no OrgId in the body, nothing is returned.
            Assert.Empty(client.Post("/api/Organization/Entities", new { })["Data"]);
        }

        [Fact]
        public void RedisCachedEntities()
        {
            var client = ExampleHost.Client();
            // Turns on the cache paths for this test; the finally block turns them off again.
            ConfigurationManager.RedisStrings["IsRedis"] = "true";
            try
            {
                var id = Guid.NewGuid();
                // Entity cache key: the class name in braces, then the entity ID and the ORG_ID,
                // both equal to id here.
                var key = "{T_FM_ORGANIZATION}_" + id + "_" + id;
                var added = client.Post("/api/Organization/Add", Org(id, "cached"));
                Assert.True((bool)added["IsSuccessful"], (string)added["ErrorMessage"]);
                // Adding through the API caches the entity; updating removes the key instead of
                // rewriting it.
                Assert.Equal("cached", CsRedisManager.StringGet<T_FM_ORGANIZATION>(key).NAME);
                client.Post("/api/Organization/Update", Org(id, "changed"));
                Assert.False(CsRedisManager.KeyExists(key));

                using (var scope = ExampleHost.Scope())
                {
                    var service = scope.Service();
                    CsRedisManager.StringSet(key, new T_FM_ORGANIZATION { ID = id, ORG_ID = id, NAME = "from-redis" });
                    // A cached value wins over the database: the value planted in Redis is
                    // returned. Once the key is deleted, the database value is read and cached
                    // again, and a string id works too.
                    Assert.Equal("from-redis", service.GetEntityByRedis<T_FM_ORGANIZATION>(id, id).NAME);
                    CsRedisManager.KeyDelete(key);
                    Assert.Equal("changed", service.GetEntityByRedis<T_FM_ORGANIZATION>(id.ToString(), id).NAME);
                    Assert.True(CsRedisManager.KeyExists(key));

                    var listKey = "sort_T_FM_ORGANIZATION_" + id;
                    // The list read caches its result under sort_T_FM_ORGANIZATION_ plus the org
                    // and records that key in the org's list-key hash.
                    Assert.Equal(new[] { id }, service.GetEntitiesByRedis<T_FM_ORGANIZATION>(new BaseFilter(id)).Select(t => t.ID));
                    Assert.True(CsRedisManager.KeyExists(listKey));
                    Assert.Equal(listKey, CsRedisManager.GetListKey(id, "T_FM_ORGANIZATION"));
                    // After the cached list is replaced, the filtered reads match against it: they
                    // find listed and nothing for other.
                    CsRedisManager.StringSet(listKey, new[] { new T_FM_ORGANIZATION { ID = id, ORG_ID = id, NAME = "listed" } });
                    Assert.Equal("listed", service.GetEntitiesByRedis<T_FM_ORGANIZATION>(t => t.NAME == "listed", new BaseFilter(id)).Single().NAME);
                    Assert.Empty(service.GetEntitiesByRedis<T_FM_ORGANIZATION>(t => t.NAME == "other", new BaseFilter(id)));
                    var page = service.GetOrderPageByRedis<T_FM_ORGANIZATION>(null, new BasePageFilter(1, 10) { OrgId = id });
                    Assert.Equal(1, page.TotalCount);
                    Assert.Null(service.GetEntitiesTableByRedis<T_FM_ORGANIZATION>(null, new BaseFilter(id), "Nav_Parent", "Nav_Children").Single().Nav_Parent);

                    var other = Guid.NewGuid();
                    var otherKey = "{T_FM_ORGANIZATION}_" + other + "_" + other;
                    client.Post("/api/Organization/Add", Org(other, "saved"));
                    Assert.True(CsRedisManager.KeyExists(otherKey));
                    // Saving an entity flagged IS_DELETED through the repository removes its cache
                    // key.
                    scope.ServiceProvider.GetRequiredService<IRepository>().SaveEntities(new[] { new T_FM_ORGANIZATION { ID = other, ORG_ID = other, CODE = "saved", NAME = "saved", IS_DELETED = true } });
                    Assert.False(CsRedisManager.KeyExists(otherKey));
                }

                // Deleting through the API removes both the entity key and the list-key entry.
                client.Get("/api/Organization/Delete?id=" + id);
                Assert.False(CsRedisManager.KeyExists(key));
                Assert.False(CsRedisManager.ExistsListKeys(id, "T_FM_ORGANIZATION"));
            }
            finally
            {
                ConfigurationManager.RedisStrings["IsRedis"] = "false";
            }
        }

        [Fact]
        public void MultipleDbReadsTheTenantListFromRedis()
        {
            var tenant = ExampleHost.NewTenant();
            // This key holds the encrypted connection strings of every database a multi-database
            // query should read.
            var key = TestSettings.TenantConnKey + "_All_test";
            var id = Guid.NewGuid();
            using (var scope = ExampleHost.Scope())
            {
                scope.Service().AddEntityByTenant(new T_FM_ORGANIZATION { ID = id, ORG_ID = id, CODE = "M", NAME = "multi" }, tenant);
                CsRedisManager.StringSet(key, new List<string> { TenantInfoMiddleware.EnDbConn(TestSettings.DefaultConn), TenantInfoMiddleware.EnDbConn(TestSettings.TenantConn) });
                try
                {
                    // IsMultipleDb reads each listed database. The row that exists only in the
                    // tenant database reports that database, encrypted, in DbConn.
                    var found = scope.Service().GetEntities<T_FM_ORGANIZATION>(t => t.ID == id, new BaseFilter(id) { IsMultipleDb = true }).Single();
                    Assert.Equal(TestSettings.TenantConn, TenantInfoMiddleware.DesDbConn(found.DbConn));

                    // A page after the first takes the two-pass read; its rows still name their database.
                    var both = Guid.NewGuid();
                    scope.Service().AddEntity(new T_FM_ORGANIZATION { ID = both, ORG_ID = both, CODE = "B1", NAME = "both" });
                    scope.Service().AddEntityByTenant(new T_FM_ORGANIZATION { ID = both, ORG_ID = both, CODE = "B2", NAME = "both" }, tenant);
                    // Sorted by CODE ascending with one row per page, B1 from the default database
                    // fills page 1 and B2 from the tenant fills page 2. The total counts both.
                    var second = scope.Service().GetOrderPageEntities<T_FM_ORGANIZATION>(null, new BasePageFilter(2, 1) { OrgId = both, IsMultipleDb = true, Sort = "CODE", Order = DbOrder.ASC });
                    Assert.Equal(2, second.TotalCount);
                    Assert.Equal(TestSettings.TenantConn, TenantInfoMiddleware.DesDbConn(second.Items.Single().DbConn));
                }
                finally
                {
                    CsRedisManager.KeyDelete(key);
                }
                // With the list gone, the tenant database is no longer read, so the row is not
                // found.
                Assert.Empty(scope.Service().GetEntities<T_FM_ORGANIZATION>(t => t.ID == id, new BaseFilter(id) { IsMultipleDb = true }));
            }
        }
    }
}
