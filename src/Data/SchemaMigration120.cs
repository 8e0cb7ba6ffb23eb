using FluentMigrator;
using Nop.Data.Migrations;

namespace MelveVo.Plugin.Shipping.ShippingRules.Data;

/// <summary>
/// Represents a shipping rules schema migration for 1.20
/// </summary>
[NopMigration("2025/07/18 12:45:14:2415842", "MelveVo.ShippingRules 120 schema", MigrationProcessType.Update)]
public class SchemaMigration120 : MigrationBase
{
    public override void Up()
    {
        //add new fields "OrderSubTotalFrom" and "OrderSubTotalTo" to the ShippingRule table
        if (!Schema.Table("ShippingRule").Column("OrderSubTotalFrom").Exists())
            Alter.Table("ShippingRule").AddColumn("OrderSubTotalFrom").AsDecimal(18, 2).Nullable();

        if (!Schema.Table("ShippingRule").Column("OrderSubTotalTo").Exists())
            Alter.Table("ShippingRule").AddColumn("OrderSubTotalTo").AsDecimal(18, 2).Nullable();
    }

    /// <summary>
    /// Collect the DOWN migration expressions
    /// </summary>
    public override void Down()
    {
    }
}
