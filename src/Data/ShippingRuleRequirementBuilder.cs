using System.Data;
using FluentMigrator.Builders.Create.Table;
using MelveVo.Plugin.Shipping.ShippingRules.Domain;
using Nop.Data.Extensions;
using Nop.Data.Mapping.Builders;

namespace MelveVo.Plugin.Shipping.ShippingRules.Data
{
    /// <summary>
    /// Represents a shipping rule requirement entity builder
    /// </summary>
    public partial class ShippingRuleRequirementBuilder : NopEntityBuilder<ShippingRuleRequirement>
    {
        /// <summary>
        /// Apply entity configuration
        /// </summary>
        /// <param name="table">Create table expression builder</param>
        public override void MapEntity(CreateTableExpressionBuilder table)
        {
            _ = table.
               WithColumn(nameof(ShippingRuleRequirement.DeliveryDateFormatId)).AsString(25).Nullable().
               WithColumn(nameof(ShippingRuleRequirement.EstimatedDaysToDeliver)).AsString(100).Nullable().
               WithColumn(nameof(ShippingRuleRequirement.ZipPostalCodeRestriction)).AsString(20).Nullable().
               WithColumn(nameof(ShippingRuleRequirement.StoreId)).AsInt32().ForeignKey<ShippingRule>().
               WithColumn(nameof(ShippingRuleRequirement.CustomerRoleId)).AsInt32().Nullable().ForeignKey<ShippingRuleRequirement>(onDelete: Rule.None);
        }
    }
}
