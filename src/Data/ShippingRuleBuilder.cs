using FluentMigrator.Builders.Create.Table;
using MelveVo.Plugin.Shipping.ShippingRules.Domain;
using Nop.Data.Mapping.Builders;

namespace MelveVo.Plugin.Shipping.ShippingRules.Data
{
    /// <summary>
    /// Represents a shipping rule entity builder
    /// </summary>
    public partial class ShippingRuleBuilder : NopEntityBuilder<ShippingRule>
    {
        /// <summary>
        /// Apply entity configuration
        /// </summary>
        /// <param name="table">Create table expression builder</param>
        public override void MapEntity(CreateTableExpressionBuilder table)
        {
            _ = table.
                WithColumn(nameof(ShippingRule.Name)).AsString(400).NotNullable().
                WithColumn(nameof(ShippingRule.WeightFrom)).AsDecimal(18, 4).Nullable().
                WithColumn(nameof(ShippingRule.WeightTo)).AsDecimal(18, 4).Nullable();
        }
    }
}
