using System;
using System.Net.Http;
using System.Text;
using Microsoft.AspNetCore.Mvc.Testing;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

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
