/*
 * Base class for EF Core contexts that keep a tenant. Tenant is get-only, so only the
 * three-argument constructor sets it. The parameterless constructor leaves it null.
 */
using System;
using Microsoft.EntityFrameworkCore;

namespace NORNEZA.Infrastructure.EF
{
    /// <summary>
    /// 租户数据上下文基类：Tenant 为创建时给定的租户
    /// </summary>
    public abstract class TenantBaseDbContext : DbContext, ITenantDbContext
    {
        protected TenantBaseDbContext()
        {
        }

        protected TenantBaseDbContext(DbContextOptions options, TenantInfo tenant, IServiceProvider serviceProvider) : base(options)
        {
            Tenant = tenant;
        }

        public TenantInfo Tenant { get; }
    }
}
