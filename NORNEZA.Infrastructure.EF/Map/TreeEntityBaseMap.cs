/*
 * Adds the self-referencing parent and children relationship for tree entities whose type
 * parameter is the entity itself.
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
    public abstract class TreeEntityBaseMap<T> : NORNEZATreeEntityBaseMap<T>
        where T : TreeEntityBase<T>
    {
        public override void Configure(EntityTypeBuilder<T> builder)
        {
            base.Configure(builder);

            // PARENT_ID links each node to its parent. Restrict makes deleting a node that still
            // has children fail instead of cascading.
            builder.HasOne(t => t.Nav_Parent).WithMany(t => t.Nav_Children).HasForeignKey(t => t.PARENT_ID).OnDelete(DeleteBehavior.Restrict);
        }
    }
}
