using FluentMigrator.Builders.Create.Table;
using MelveVo.Plugin.Shipping.ShippingRules.Domain;
using Nop.Data.Extensions;
using Nop.Data.Mapping.Builders;

namespace MelveVo.Plugin.Shipping.ShippingRules.Data
{
    /// <summary>
    /// Represents a shipping rule coupon code entity builder
    /// </summary>
    public partial class ShippingRuleCouponCodeBuilder : NopEntityBuilder<ShippingRuleCouponCode>
    {
        /// <summary>
        /// Apply entity configuration
        /// </summary>
        /// <param name="table">Create table expression builder</param>
        public override void MapEntity(CreateTableExpressionBuilder table)
        {
            _ = table.
               WithColumn(nameof(ShippingRuleCouponCode.CouponCode)).AsString(100).NotNullable().
               WithColumn(nameof(ShippingRuleCouponCode.ShippingRuleId)).AsInt32().ForeignKey<ShippingRule>();
        }
    }
}
