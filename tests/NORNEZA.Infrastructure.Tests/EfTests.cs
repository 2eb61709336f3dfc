/*
 * Tests the EF model metadata lookups and the connection and tenant helpers against a PostgreSQL
 * connection string taken from TestSettings. The metadata test builds an EfDbContext by hand
 * through NewContext rather than through a service container. The second test feeds the connection
 * generators an in-memory configuration, so no server connection string is needed there. The
 * tenant generator is driven by a DefaultHttpContext carrying request headers.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using NORNEZA.Infrastructure.EF;
using NORNEZA.Infrastructure.EF.Configuration;
using NORNEZA.Infrastructure.EF.Infrastructure;
using Xunit;

namespace NORNEZA.Infrastructure.Tests
{
    public class EfTests
    {
        /// <summary>
        /// xUnit creates a new instance for each test method, so TestSettings.Register runs before
        /// every test in this class.
        /// </summary>
        public EfTests()
        {
            TestSettings.Register();
        }

        /// <summary>
        /// Npgsql gets the same connection string as the TenantInfo handed to the context; the
        /// third constructor argument is left null.
        /// </summary>
        public static EfDbContext NewContext(string conn = TestSettings.DefaultConn)
        {
            var options = new DbContextOptionsBuilder<EfDbContext>().UseNpgsql(conn).Options;
            return new EfDbContext(options, new TenantInfo { Conn = conn }, null);
        }

        [Fact]
        public void ModelMetadataComesFromShippedMaps()
        {
            using (var context = NewContext())
            {
                Assert.NotNull(context.Model.FindEntityType(typeof(Core.T_PF_CODE_RULE_SERIAL)));
                Assert.NotNull(context.Model.FindEntityType(typeof(Core.T_PF_PARAM)));
                // The lookup uses a lower-case name yet returns a table named in upper case, so
                // table lookup does not depend on letter case.
                var table = context.GetModelTable("t_fm_organization");
                Assert.NotNull(table);
                Assert.Equal("T_FM_ORGANIZATION", table.Name);
                var field = context.GetModelField("T_FM_ORGANIZATION", "NAME");
                Assert.Equal(typeof(string), field.FieldType);
                // A field formats as name and CLR type name joined by a colon, for example
                // NAME:String.
                Assert.Equal("NAME:String", $"{field}");
                Assert.Equal(typeof(System.Guid), context.GetModelField("T_FM_ORGANIZATION", "PARENT_ID").FieldType);
                // Single throws unless exactly one foreign key of the table has Nav_Parent as its
                // navigation name.
                var parent = context.GetModelForeignKey("T_FM_ORGANIZATION").Single(t => t.ForeignNavName == "Nav_Parent");
                Assert.Equal("PARENT_ID", parent.ForeignFieldName);
                Assert.Equal("Nav_Children", parent.MasterNavName);
                // Unknown table names give null from all three lookups rather than an exception.
                Assert.Null(context.GetModelTable("NO_SUCH_TABLE"));
                Assert.Null(context.GetModelField("NO_SUCH_TABLE", "NAME"));
                Assert.Null(context.GetModelForeignKey("NO_SUCH_TABLE"));
            }
        }

        [Fact]
        public void ConnectionGeneratorsAndResolvers()
        {
            // Keys sit under ConnectionStrings, so each named connection resolves by the part
            // after the colon.
            var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string>
            {
                ["ConnectionStrings:db_acme"] = "acme-conn",
                ["ConnectionStrings:shared"] = "shared-conn",
                ["ConnectionStrings:default"] = TestSettings.DefaultConn,
            }).Build();
            var named = new NamedConnectionGenerator(configuration);
            var acme = new TenantInfo { Name = "acme" };
            // ByDatabase joins the prefix and the tenant name: "db_" + "acme" gives "db_acme",
            // which maps to "acme-conn".
            Assert.Equal("acme-conn", named.GetConnection(new TenantOption { ConnectionType = ConnectionResolverType.ByDatabase, ConnectionPrefix = "db_" }, acme));
            // ByTenant and ByConfig both use ConnectionName as given and ignore the tenant name.
            Assert.Equal("shared-conn", named.GetConnection(new TenantOption { ConnectionType = ConnectionResolverType.ByTenant, ConnectionName = "shared" }, acme));
            Assert.Equal("shared-conn", named.GetConnection(new TenantOption { ConnectionType = ConnectionResolverType.ByConfig, ConnectionName = "shared" }, acme));
            // ByTable and BySchema return null from this generator even though ConnectionName is
            // set.
            Assert.Null(named.GetConnection(new TenantOption { ConnectionType = ConnectionResolverType.ByTable, ConnectionName = "shared" }, acme));
            Assert.Null(named.GetConnection(new TenantOption { ConnectionType = ConnectionResolverType.BySchema, ConnectionName = "shared" }, acme));
            Assert.False(named.MatchTenantKey("acme"));

            var combined = new CombindedConnectionGenerator(configuration);
            // With no tenant the combined generator falls back to the "default" connection string.
            Assert.Equal(TestSettings.DefaultConn, combined.GetConnection(null, null));
            Assert.Equal("own", combined.GetConnection(null, new TenantInfo { Conn = "own" }));
            // A tenant without its own Conn gets the default, and the generator also writes it
            // back into the tenant, as the next assertion checks.
            var empty = new TenantInfo();
            Assert.Equal(TestSettings.DefaultConn, combined.GetConnection(null, empty));
            Assert.Equal(TestSettings.DefaultConn, empty.Conn);
            Assert.True(combined.MatchTenantKey("any"));

            // The header resolver returns the tenant's Conn, or an empty string when the tenant is
            // null or has no Conn.
            Assert.Equal("own", new HttpHeaderSqlConnectionResolver(new TenantInfo { Conn = "own" }, configuration).GetConnection());
            Assert.Equal(string.Empty, new HttpHeaderSqlConnectionResolver(new TenantInfo(), configuration).GetConnection());
            Assert.Equal(string.Empty, new HttpHeaderSqlConnectionResolver(null, configuration).GetConnection());

            var tenant = new TenantInfo();
            var generator = new SimpleHeaderTenantInfoGenerator(tenant);
            // Without a TenantName header the tenant is reported as not present.
            Assert.False(generator.GenerateTenant(this, new DefaultHttpContext()).IsPresent);
            var context = new DefaultHttpContext();
            context.Request.Headers["TenantName"] = "acme";
            var generated = generator.GenerateTenant(this, context);
            // The generator fills in and returns the instance it was constructed with, not a new
            // object.
            Assert.Same(tenant, generated);
            Assert.True(generated.IsPresent);
            Assert.Equal("acme", generated.Name);
            Assert.Same(generator, generated.Generator);
            // A second header value is ignored: the name set on the first call stays "acme".
            context.Request.Headers["TenantName"] = "other";
            Assert.Equal("acme", generator.GenerateTenant(this, context).Name);
        }
    }
}
