/*
 * Configures the code-rule serial entity with two string lengths and four composite indexes. Every
 * index begins with ORG_ID and CODE_TYPE, so lookups scoped to an organization and code type can
 * use any of them.
 */
using NORNEZA.Infrastructure.Core;

namespace NORNEZA.Infrastructure.EF.Map
{
    public class PFCodeRuleSerialMap : NORNEZAEntityBaseMap<T_PF_CODE_RULE_SERIAL>
    {
        public override void Configure(Microsoft.EntityFrameworkCore.Metadata.Builders.EntityTypeBuilder<T_PF_CODE_RULE_SERIAL> builder)
        {
            base.Configure(builder);

            builder.Property(t => t.SERIAL).HasMaxLength(50);
            builder.Property(t => t.DATE_VALUE).HasMaxLength(30);

            //build index
            builder.HasIndex(nameof(T_PF_CODE_RULE_SERIAL.ORG_ID), nameof(T_PF_CODE_RULE_SERIAL.CODE_TYPE), nameof(T_PF_CODE_RULE_SERIAL.SERIAL));
            // Column order matters. (ORG_ID, CODE_TYPE, STATUS, NUM) serves a filter on ORG_ID and
            // CODE_TYPE alone, but not a filter on STATUS alone.
            builder.HasIndex(nameof(T_PF_CODE_RULE_SERIAL.ORG_ID), nameof(T_PF_CODE_RULE_SERIAL.CODE_TYPE), nameof(T_PF_CODE_RULE_SERIAL.STATUS), nameof(T_PF_CODE_RULE_SERIAL.NUM));
            // The two DATE_VALUE indexes repeat the first two with DATE_VALUE inserted after
            // CODE_TYPE.
            builder.HasIndex(nameof(T_PF_CODE_RULE_SERIAL.ORG_ID), nameof(T_PF_CODE_RULE_SERIAL.CODE_TYPE), nameof(T_PF_CODE_RULE_SERIAL.DATE_VALUE), nameof(T_PF_CODE_RULE_SERIAL.SERIAL));
            builder.HasIndex(nameof(T_PF_CODE_RULE_SERIAL.ORG_ID), nameof(T_PF_CODE_RULE_SERIAL.CODE_TYPE), nameof(T_PF_CODE_RULE_SERIAL.DATE_VALUE), nameof(T_PF_CODE_RULE_SERIAL.STATUS), nameof(T_PF_CODE_RULE_SERIAL.NUM));
        }
    }
}
