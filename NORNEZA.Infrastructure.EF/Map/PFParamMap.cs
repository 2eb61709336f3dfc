/*
 * Maps the parameter entity directly rather than through the entity base maps. None of the shared
 * base columns or relations are configured here.
 */
using NORNEZA.Infrastructure.Core;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Microsoft.EntityFrameworkCore;

namespace NORNEZA.Infrastructure.EF.Map
{
    public class PFParamMap : IEntityTypeConfiguration<T_PF_PARAM>
    {
        public void Configure(EntityTypeBuilder<T_PF_PARAM> builder)
        {
            builder.HasKey(t => t.ID);
            builder.Property(t => t.CODE).HasMaxLength(60);
            builder.Property(t => t.VALUE).HasMaxLength(600);
            builder.Property(t => t.CREATE_TIME);

            // VIR_IS_DELETED gets no column.
            builder.Ignore(t => t.VIR_IS_DELETED);
        }
    }
}
