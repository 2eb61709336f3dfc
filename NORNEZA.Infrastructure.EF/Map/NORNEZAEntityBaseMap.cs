/*
 * Narrows the base map to Guid-keyed entities deriving from MesEntityBase. It re-registers the two
 * timestamp properties after the common configuration.
 */
using NORNEZA.Infrastructure.Core;
using System;

using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Microsoft.Extensions.Configuration;

namespace NORNEZA.Infrastructure.EF.Map
{
    /// <summary>
    /// PVC实体映射基类
    /// </summary>
    public abstract class NORNEZAEntityBaseMap<T> : EntityBaseMap<T, Guid>
        where T : MesEntityBase
    {
        public override void Configure(EntityTypeBuilder<T> builder)
        {
            base.Configure(builder);
            // Both properties are already mapped in EntityBaseMap, so calling Property again only
            // fetches their existing configuration.
            builder.Property(t => t.CREATE_TIME);
            builder.Property(t => t.MODIFY_TIME);
        }
    }
}
