/*
 * Starts the example service. It loads redis.json and registers the configuration with the static
 * ConfigurationManager before anything reads it; RedisConfig, for one, reads RedisOption from it
 * on first use. It then sets up Autofac, per-request services and an EF Core context whose
 * connection comes from IConnectionResolver in each scope. After the build it registers the static
 * HttpContext, creates the database and runs the SQL script, and then adds the tenant middleware
 * and the controllers.
 */
using System.IO;
using System.Reflection;
using Autofac;
using Autofac.Extensions.DependencyInjection;
using log4net;
using log4net.Config;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using NORNEZA.Infrastructure.Api;
using NORNEZA.Infrastructure.Core;
using NORNEZA.Infrastructure.Core.Utils;
using NORNEZA.Infrastructure.EF;
using NORNEZA.Infrastructure.EF.Infrastructure;
using ConfigurationManager = NORNEZA.Infrastructure.Api.ConfigurationManager;
using HttpContext = NORNEZA.Infrastructure.Api.HttpContext;

// The example back end: the host's part of starting the framework, and nothing more.
var builder = WebApplication.CreateBuilder(args);
// Added before Register so the Redis settings are part of the registered configuration.
builder.Configuration.AddRedisFile("redis.json");
ConfigurationManager.Register(builder.Configuration);
InitUtils.Init();
// Loads log4net settings from log4net.config beside the executable.
XmlConfigurator.Configure(LogManager.GetRepository(Assembly.GetEntryAssembly()), new FileInfo(Path.Combine(System.AppContext.BaseDirectory, "log4net.config")));

builder.Host.UseServiceProviderFactory(new AutofacServiceProviderFactory());
// DefaultAutofacModuleRegister registers implementation classes found through the IDependInject
// marker.
builder.Host.ConfigureContainer<ContainerBuilder>((context, container) => container.RegisterModule<DefaultAutofacModuleRegister>());

builder.Services.AddHttpContextAccessor();
builder.Services.AddScoped<ISessionProvider, SimpleSession>();
// Scoped, so each request gets its own TenantInfo.
builder.Services.AddScoped<TenantInfo>();
builder.Services.AddScoped<IConnectionResolver, HttpHeaderSqlConnectionResolver>();
builder.Services.AddScoped<ILibMessageManager, LibMessageManager>();
// The options lambda runs for each context created, so each scope resolves its own connection; an
// empty one falls back to the "default" connection string.
builder.Services.AddDbContext<EfDbContext>((services, options) =>
{
    var conn = services.GetRequiredService<IConnectionResolver>().GetConnection();
    options.UseNpgsql(string.IsNullOrEmpty(conn) ? ConfigurationManager.ConnectionStrings["default"] : conn)
        .ReplaceService<IMigrationsAssembly, MigrationByTenantAssembly>();
});
builder.Services.AddControllers().AddNewtonsoftJson(options =>
{
    options.SerializerSettings.ContractResolver = new JsonContractResolver();
    // Skips back-references, such as a tree child pointing to its parent, instead of throwing on a
    // reference loop.
    options.SerializerSettings.ReferenceLoopHandling = ReferenceLoopHandling.Ignore;
});

var app = builder.Build();
// HttpContext is the framework alias here; the accessor is available only from the built provider.
HttpContext.Register(app.Services.GetRequiredService<IHttpContextAccessor>());
// EfDbContext is scoped, so resolving it at startup needs a scope.
using (var scope = app.Services.CreateScope())
{
    var db = scope.ServiceProvider.GetRequiredService<EfDbContext>();
    // Creates the database and tables only if they don't exist yet; it applies no migrations.
    db.Database.EnsureCreated();
    // The script runs on every start.
    db.Database.ExecuteSqlRaw(File.ReadAllText(Path.Combine(System.AppContext.BaseDirectory, "Sql", "T_PF_CODE_RULE.postgresql.sql")));
}

// Added before MapControllers, so it comes ahead of the controller endpoints in the pipeline.
app.UseTenantDb();
app.MapControllers();
app.Run();

public partial class Program
{
}
