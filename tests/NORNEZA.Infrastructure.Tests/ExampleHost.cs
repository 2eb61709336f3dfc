using System;
using System.Net.Http;
using System.Text;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NORNEZA.Infrastructure.Api;
using NORNEZA.Infrastructure.Api.Redis;
using NORNEZA.Infrastructure.Core;
using NORNEZA.Infrastructure.EF;

namespace NORNEZA.Infrastructure.Tests
{
    /// <summary>
    /// The example back end, started once for the test run through its own Program, and small
    /// helpers to call it.
    /// </summary>
    public static class ExampleHost
    {
        private static readonly Lazy<WebApplicationFactory<Program>> _factory = new Lazy<WebApplicationFactory<Program>>(() => new WebApplicationFactory<Program>());

        public static WebApplicationFactory<Program> Factory => _factory.Value;

        public static HttpClient Client(string tenant = null, string rootOrgId = null)
        {
            var client = Factory.CreateClient();
            if (tenant != null) client.DefaultRequestHeaders.Add("Tenant", tenant);
            if (rootOrgId != null) client.DefaultRequestHeaders.Add("RootOrgId", rootOrgId);
            return client;
        }

        /// <summary>
        /// A request scope of the example's container, as a job outside HTTP would use it.
        /// </summary>
        public static IServiceScope Scope()
        {
            return Factory.Services.CreateScope();
        }

        public static ICommonService Service(this IServiceScope scope)
        {
            return scope.ServiceProvider.GetRequiredService<ICommonService>();
        }

        /// <summary>
        /// A new root organisation (its own ORG_ID), added through the service.
        /// </summary>
        public static T_FM_ORGANIZATION NewOrg(this ICommonService service, string name = "org")
        {
            var id = Guid.NewGuid();
            var org = new T_FM_ORGANIZATION { ID = id, ORG_ID = id, CODE = name, NAME = name };
            service.AddEntity(org);
            return org;
        }

        private static readonly Lazy<bool> _tenantSchema = new Lazy<bool>(() =>
        {
            using (var db = new EfDbContext(TestSettings.TenantConn))
                return db.Database.EnsureCreated();
        });

        /// <summary>
        /// A tenant whose encrypted connection (to the second database, with the schema) is
        /// stored in Redis where TenantInfoMiddleware.GetDbConn reads it.
        /// </summary>
        public static string NewTenant()
        {
            var services = Factory.Services;
            var created = _tenantSchema.Value;
            var tenant = "t" + Guid.NewGuid().ToString("N").Substring(0, 8);
            CsRedisManager.StringSet(TestSettings.TenantConnKey + tenant + "_test", TenantInfoMiddleware.EnDbConn(TestSettings.TenantConn), 600);
            return tenant;
        }

        public static JObject Post(this HttpClient client, string url, object body)
        {
            var content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
            var response = client.PostAsync(url, content).GetAwaiter().GetResult();
            return JObject.Parse(response.Content.ReadAsStringAsync().GetAwaiter().GetResult());
        }

        public static JObject Get(this HttpClient client, string url)
        {
            return JObject.Parse(client.GetStringAsync(url).GetAwaiter().GetResult());
        }
    }
}
