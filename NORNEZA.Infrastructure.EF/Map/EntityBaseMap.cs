/*
 * Supplies the shared EF Core mapping for entities deriving from EntityBase<TKey>: the key, audit
 * and flow columns, a required organization foreign key, and members kept out of the model.
 * Derived maps call base.Configure first and then add their own settings.
 */
using NORNEZA.Infrastructure.Core;

using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Microsoft.Extensions.Configuration;

namespace NORNEZA.Infrastructure.EF.Map
{
    /// <summary>
    /// 实体映射基类
    /// </summary>
    public abstract class EntityBaseMap<T, TKey> : IEntityTypeConfiguration<T>
        where T : EntityBase<TKey>
    {
        public virtual void Configure(EntityTypeBuilder<T> builder)
        {
            builder.HasKey(t => t.ID);
            builder.Property(t => t.ORG_ID).IsRequired();
            builder.Property(t => t.ENTITY_ORG_TPYE);
            builder.Property(t => t.IS_DELETED);
            builder.Property(t => t.CREATER_ID);
            builder.Property(t => t.CREATE_TIME);
            builder.Property(t => t.FLOW_STATUS);
            builder.Property(t => t.MODIFIER_ID);
            builder.Property(t => t.MODIFY_TIME);
            builder.Property(t => t.FLOW_SEND_STATUS);
            builder.Property(t => t.FLOW_ID);

            // Each entity points to one organization, and the organization has no inverse
            // collection. Restrict makes deleting an organization fail while rows still reference
            // it, rather than cascading.
            builder.HasOne(t => t.Nav_Org).WithMany().HasForeignKey(t => t.ORG_ID).OnDelete(DeleteBehavior.Restrict);

            // Ignored members are left out of the model, so no columns are created for them.
            builder.Ignore(t => t.SysParams);
            builder.Ignore(t => t.Nav_SysParams);
            builder.Ignore(t => t.DbConn);
            builder.Ignore(t => t.TaskID);
        }
    }
}
