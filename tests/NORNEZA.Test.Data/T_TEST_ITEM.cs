/*
 * Declares two test entities and their EF Core mappings: T_TEST_ITEM tags CODE with uniqueness and
 * code-rule attributes and ties NAME to NAME_ACRONYM, while T_TEST_RULED is marked at class level
 * on CODE and requires NAME. Each map runs the base configuration before setting column lengths.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NORNEZA.Infrastructure.Core;
using NORNEZA.Infrastructure.EF.Map;

namespace NORNEZA.Test.Data
{
    /// <summary>
    /// An entity carrying the Core save-rule attributes, as an application declares one.
    /// </summary>
    [Description("测试资料")]
    public class T_TEST_ITEM : MesEntityBase
    {
        /// <summary>
        /// The CodeRule attribute on CODE takes this constant, so tests can refer to the same
        /// number without repeating it.
        /// </summary>
        public const int CodeType = 424242;

        [CUnique("编码")]
        [CodeRule(CodeType)]
        public string CODE { get; set; }

        /// <summary>
        /// nameof keeps this argument matched to the NAME_ACRONYM property if that property is
        /// renamed.
        /// </summary>
        [AcronymField(nameof(NAME_ACRONYM))]
        public string NAME { get; set; }

        public string NAME_ACRONYM { get; set; }
    }

    public class TestItemMap : NORNEZAEntityBaseMap<T_TEST_ITEM>
    {
        public override void Configure(EntityTypeBuilder<T_TEST_ITEM> builder)
        {
            // Calling the base first means the length limits below are applied afterwards and win
            // over any setting it makes for the same properties.
            base.Configure(builder);
            builder.Property(t => t.CODE).HasMaxLength(50);
            builder.Property(t => t.NAME).HasMaxLength(50);
            builder.Property(t => t.NAME_ACRONYM).HasMaxLength(200);
        }
    }

    /// <summary>
    /// An entity whose rows the session's data rule limits by CODE, with a required NAME.
    /// </summary>
    [DataRuleField("CODE")]
    public class T_TEST_RULED : MesEntityBase
    {
        public string CODE { get; set; }

        /// <summary>
        /// EF Core maps a [Required] string to a non-nullable column.
        /// </summary>
        [Required]
        public string NAME { get; set; }
    }

    public class TestRuledMap : NORNEZAEntityBaseMap<T_TEST_RULED>
    {
        public override void Configure(EntityTypeBuilder<T_TEST_RULED> builder)
        {
            // Same order as TestItemMap: base configuration, then lengths.
            base.Configure(builder);
            builder.Property(t => t.CODE).HasMaxLength(50);
            builder.Property(t => t.NAME).HasMaxLength(50);
        }
    }
}
