using FluentMigrator;
using Nop.Data.Extensions;
using Nop.Data.Migrations;

namespace MelveVo.Plugin.Shipping.ShippingRules.Data;

/// <summary>
/// Represents a shipping rules schema migration
/// </summary>
[NopMigration("2020/06/30 22:27:23:6155432", "MelveVo.ShippingRules base schema", MigrationProcessType.Installation)]
public class SchemaMigration : Migration
{
    /// <summary>
    /// Collect the UP migration expressions
    /// </summary>
    public override void Up()
    {
        //we should remove the previous tables because they are not compatible with the new ones
        RemoveTables();

        //actualize DB schema
        Create.TableFor<Domain.ShippingRule>();
        Create.TableFor<Domain.ShippingRuleProduct>();
        Create.TableFor<Domain.ShippingRuleCouponCode>();
        Create.TableFor<Domain.ShippingRuleRequirement>();
    }

    /// <summary>
    /// Collects the DOWN migration expressions
    /// </summary>
    public override void Down()
    {
        //remove unused data and entities
        RemoveTables();
    }

    /// <summary>
    /// Remove unused tables
    /// </summary>
    private void RemoveTables()
    {
        //ShippingRuleProduct
        if (Schema.Table("ShippingRule_Product_Mapping").Column("Id").Exists())
            Delete.Table("ShippingRule_Product_Mapping");

        //ShippingRuleCouponCode
        if (Schema.Table("ShippingRule_CouponCode_Mapping").Column("Id").Exists())
            Delete.Table("ShippingRule_CouponCode_Mapping");

        //ShippingRuleRequirement
        if (Schema.Table("ShippingRule_Requirement").Column("Id").Exists())
            Delete.Table("ShippingRule_Requirement");

        //ShippingRule
        if (Schema.Table("ShippingRule").Column("Id").Exists())
            Delete.Table("ShippingRule");
    }
}
