/*
 * Extends the Guid entity map for tree entities by adding the node text, parent reference and leaf
 * flag.
 */
using NORNEZA.Infrastructure.Core;

using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Microsoft.Extensions.Configuration;

namespace NORNEZA.Infrastructure.EF.Map
{
    /// <summary>
    /// PVC树型实体映射基类
    /// </summary>
    public abstract class NORNEZATreeEntityBaseMap<T> : NORNEZAEntityBaseMap<T>
        where T : MesTreeEntityBase
    {
        public override void Configure(EntityTypeBuilder<T> builder)
        {
            base.Configure(builder);

            builder.Property(t => t.TEXT).HasMaxLength(50);
            // PARENT_ID is mapped as a plain column here. Its self-referencing relationship is
            // added in TreeEntityBaseMap.
            builder.Property(t => t.PARENT_ID);
            builder.Property(t => t.IS_LEAF);
        }
    }
}
