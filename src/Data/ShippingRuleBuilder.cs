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
                WithColumn(nameof(ShippingRule.ScheduleFromLocal)).AsString(2000).Nullable().
                WithColumn(nameof(ShippingRule.ScheduleToLocal)).AsString(2000).Nullable().
                WithColumn(nameof(ShippingRule.CurrentWeekDaysUtc)).AsString(2000).Nullable().
                WithColumn(nameof(ShippingRule.CalendarUtc)).AsString(1000).Nullable().
                WithColumn(nameof(ShippingRule.Exceptions)).AsString(15).Nullable().
                WithColumn(nameof(ShippingRule.WeightFrom)).AsDecimal(18, 4).Nullable().
                WithColumn(nameof(ShippingRule.WeightTo)).AsDecimal(18, 4).Nullable().
                WithColumn(nameof(ShippingRule.PriceFrom)).AsDecimal(18, 4).Nullable().
                WithColumn(nameof(ShippingRule.PriceTo)).AsDecimal(18, 4).Nullable().
                WithColumn(nameof(ShippingRule.DimensionLength)).AsDecimal(18, 4).Nullable().
                WithColumn(nameof(ShippingRule.DimensionWidth)).AsDecimal(18, 4).Nullable().
                WithColumn(nameof(ShippingRule.DimensionHeight)).AsDecimal(18, 4).Nullable().
                WithColumn(nameof(ShippingRule.DimensionTotal)).AsDecimal(18, 4).Nullable().
                WithColumn(nameof(ShippingRule.ItemWeightFrom)).AsDecimal(18, 4).Nullable().
                WithColumn(nameof(ShippingRule.ItemWeightTo)).AsDecimal(18, 4).Nullable().
                WithColumn(nameof(ShippingRule.ItemDimensionLength)).AsDecimal(18, 4).Nullable().
                WithColumn(nameof(ShippingRule.ItemDimensionWidth)).AsDecimal(18, 4).Nullable().
                WithColumn(nameof(ShippingRule.ItemDimensionHeight)).AsDecimal(18, 4).Nullable().
                WithColumn(nameof(ShippingRule.ItemDimensionTotal)).AsDecimal(18, 4).Nullable().
                WithColumn(nameof(ShippingRule.ItemQuantityFrom)).AsDecimal(18, 4).Nullable().
                WithColumn(nameof(ShippingRule.ItemQuantityTo)).AsDecimal(18, 4).Nullable().
                WithColumn(nameof(ShippingRule.ExceptCategoryIds)).AsString(500).Nullable().
                WithColumn(nameof(ShippingRule.RestrictedCountryIds)).AsString(500).Nullable();
        }
    }
}
