/*
 * Maps the organization entity on top of the tree base map. It adds length limits to its text
 * columns and excludes the check-key members from the model.
 */
using NORNEZA.Infrastructure.Core;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace NORNEZA.Infrastructure.EF.Map
{
    public class FMOrganizationMap : TreeEntityBaseMap<T_FM_ORGANIZATION>
    {
        public override void Configure(EntityTypeBuilder<T_FM_ORGANIZATION> builder)
        {
            base.Configure(builder);

            builder.Property(t => t.CODE).HasMaxLength(50);
            builder.Property(t => t.TENANT_CODE).HasMaxLength(10);
            builder.Property(t => t.NAME).HasMaxLength(50);
            builder.Property(t => t.DESC).HasMaxLength(100);

            builder.Ignore(t => t.CheckKeys);
            builder.Ignore(t => t.OrgCheckKeys);
            // These two members are already ignored in EntityBaseMap, so repeating Ignore here
            // changes nothing.
            builder.Ignore(t => t.SysParams);
            builder.Ignore(t => t.Nav_SysParams);
        }

    }
}
