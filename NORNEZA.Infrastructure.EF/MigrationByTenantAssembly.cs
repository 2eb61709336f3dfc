/*
 * Replaces EF Core's migration factory so migration classes can receive the current tenant's name.
 * A migration type with a constructor taking one string is built with the tenant name when the
 * context is an ITenantDbContext. Every other migration is built by the base MigrationsAssembly.
 */
using NORNEZA.Infrastructure.Api;
using System;
using System.Reflection;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Internal;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Migrations.Internal;
using Microsoft.EntityFrameworkCore.Migrations.Operations;

namespace NORNEZA.Infrastructure.EF
{
    public class MigrationByTenantAssembly : MigrationsAssembly
    {
        private readonly DbContext context;

        public MigrationByTenantAssembly(
            ICurrentDbContext currentContext,
            IDbContextOptions options,
            IMigrationsIdGenerator idGenerator,
            IDiagnosticsLogger<DbLoggerCategory.Migrations> logger)
            : base(currentContext, options, idGenerator, logger)
        {
            context = currentContext.Context;
        }

        public override Migration CreateMigration(
            TypeInfo migrationClass,
            string activeProvider)
        {
            // Checked first so both the tenant path and the base path reject a null provider.
            if (activeProvider == null)
                throw new ArgumentNullException("activeProvider argument is null");

            if (migrationClass.GetConstructor(new[] { typeof(string) }) != null && context is ITenantDbContext tenantContext)
            {
                // The name passed is null when the context has no Tenant. ActiveProvider is set by
                // hand, as the base implementation does, because this path skips
                // base.CreateMigration.
                var migration = (Migration)Activator.CreateInstance(migrationClass.AsType(), tenantContext?.Tenant?.Name);
                migration.ActiveProvider = activeProvider;
                return migration;
            }
            return base.CreateMigration(migrationClass, activeProvider);
        }
    }
}
